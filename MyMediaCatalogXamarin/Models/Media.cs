/*
 * Editable view of one media record: the constructor copies a database row in, and
 * ToDatabaseRecord copies the fields back out. Several properties derive or load values on demand.
 * Url falls back to an Amazon product link built from the ASIN, ImageBytes fetches the image from
 * the database on first read, and Picture caches an ImageSource over those bytes. MediaType folds
 * free text into one of five categories, and DownloadImageIfAvailable fills ImageBytes from
 * ImageHyperlink when no image is held yet.
 */
using System;
using System.Linq;
using System.IO;
using MyMediaCatalogXamarin.Backend;
using MyMediaCatalogXamarin.ViewModels;
using Xamarin.Forms;
using System.Threading.Tasks;

namespace MyMediaCatalogXamarin.Models
{
    public class Media
    {
        /// <summary>
        /// New items get MediaId -1, which keeps the lazy ImageBytes loader from querying the
        /// database.
        /// </summary>
        public Media() {
            this.MediaId = -1;
            this.DisplayName = "New Item";
        }
        /// <summary>
        /// Url, MediaType and ImageBytes are assigned through their setters, so the URL comparison,
        /// type normalisation and HasImage update all run during the copy.
        /// </summary>
        public Media(CollectionKeeperProDatabase.Media dbMedia, int? catalogId)
        {
            this.CatalogId = catalogId;
            this.MediaId = dbMedia.media_id;
            this.DisplayName = dbMedia.display_name;
            this.Title = dbMedia.title;
            this.Author = dbMedia.author;
            this.Artist = dbMedia.artist;
            this.Starring = dbMedia.starring;
            this.Platform = dbMedia.platform;
            this.ReleaseDate = dbMedia.release_date;
            this.Genre = dbMedia.genre;
            this.Url = dbMedia.url;
            this.Notes = dbMedia.notes;
            this.DateAcquired = dbMedia.date_acquired;
            this.AcquiredStatus = dbMedia.acquired_status;
            this.OnLoan = dbMedia.on_loan;
            this.OnLoanToFrom = dbMedia.on_loan_to_from;
            this.Consumed = dbMedia.consumed;
            this.ConsumedDate = dbMedia.consumed_date;
            this.Barcode = dbMedia.barcode;
            this.AmazonAsin = dbMedia.asin;
            this.CustomField1 = dbMedia.custom_field_1;
            this.CustomField2 = dbMedia.custom_field_2;
            this.CustomField3 = dbMedia.custom_field_3;
            this.MediaType = dbMedia.media_type;
            this.ImageHyperlink = dbMedia.image_hyperlink;
            this.ImageBytes = dbMedia.image;
        }

        public int? CatalogId { get; set; }
        public int? MediaId { get; set; }
        public string DisplayName { get; set; }
        public string Title { get; set; }
        public string Author { get; set; }
        public string Artist { get; set; }
        public string Starring { get; set; }
        public string Platform { get; set; }
        public string ReleaseDate { get; set; }
        public string Genre { get; set; }
        public string Notes { get; set; }
        public string DateAcquired { get; set; }
        public string AcquiredStatus { get; set; }
        public bool OnLoan { get; set; }
        public string OnLoanToFrom { get; set; }
        public bool Consumed { get; set; }
        public string ConsumedDate { get; set; }
        public string Barcode { get; set; }
        public string AmazonAsin { get; set; }
        public string CustomField1 { get; set; }
        public string CustomField2 { get; set; }
        public string CustomField3 { get; set; }
        /// <summary>
        /// Holds only an explicitly set link: the setter drops a value equal to the current ASIN
        /// link, so writing back the shown fallback leaves _url unchanged.
        /// </summary>
        string _url;
        public string Url
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(_url))
                {
                    return _url;
                }
                return AmazonUrlFromAsin;
            }
            set
            {
                if (value != AmazonUrlFromAsin)
                {
                    _url = value;
                }
            }
        }
        /// <summary>
        /// Null until ImageBytes is assigned or loaded; true only for a non-empty array.
        /// </summary>
        public bool? HasImage { get; set; }
        public string ImageHyperlink { get; set; }

        byte[] _imageBytes;
        public byte[] ImageBytes
        {
            get
            {
                // Loads lazily only for a saved item (MediaId above 0) that holds no bytes yet,
                // blocking on the async query through RunSync. Any exception is swallowed and a
                // null result stays null, so the next read queries again.
                if (_imageBytes == null && MediaId.HasValue && MediaId > 0)
                {
                    try
                    {
                        using (var db = new CollectionKeeperProDatabase())
                        {
                            _imageBytes = AsyncHelpers.RunSync<byte[]>(() => db.GetImageForMediaAsync(MediaId.Value));
                        }
                        HasImage = _imageBytes?.Any() ?? false;
                    }
                    catch (Exception)
                    {

                    }
                }
                return _imageBytes;
            }
            set
            {
                _imageBytes = value;
                HasImage = _imageBytes?.Any() ?? false;
            }
        }

        Xamarin.Forms.ImageSource _picture;
        public Xamarin.Forms.ImageSource Picture
        {
            get
            {
                if (_picture == null)
                {
                    // Cached once it is non-null; while there are no bytes it stays null and is
                    // rebuilt on the next read. The stream factory reads ImageBytes each time it
                    // is opened.
                    _picture = ImageBytes != null && ImageBytes.Length > 0 ? ImageSource.FromStream(() => new MemoryStream(ImageBytes)) : null;
                }
                return _picture;
            }
        }
        string AmazonUrlFromAsin => !string.IsNullOrWhiteSpace(AmazonAsin) ? "https://www.amazon.com/dp/" + AmazonAsin.TrimAfter(',') + "/" : null;

        string _mediaType = "Other";
        public string MediaType
        {
            get
            {
                return _mediaType;
            }
            set
            {
                // Null is ignored, so the previous type is kept (initially "Other").
                if (value != null)
                {
                    // The five canonical names are kept only on an exact, case-sensitive match;
                    // anything else is upper-cased and tested against keyword groups in order. For
                    // example, "Music DVD" becomes Video because the DVD test comes first,
                    // "audiobook" becomes Audio before the Book test, and "video" becomes Video
                    // through the upper-case comparison. Unmatched text becomes Other.
                    if (value == "Video" || value == "Audio" || value == "Book" || value == "Game" || value == "Other")
                    {
                        _mediaType = value;
                    }
                    else
                    {
                        string type = value.ToUpper();
                        if (type.Contains("DVD") || type.Contains("VHS") || type.Contains("BLU") || type == "Video".ToUpper())
                        {
                            _mediaType = "Video";
                        }
                        else if (type.Contains("MUSIC") || type.Contains("Audio".ToUpper()))
                        {
                            _mediaType = "Audio";
                        }
                        else if (type.Contains("Book".ToUpper()) || type.Contains("LITERATURE"))
                        {
                            _mediaType = "Book";
                        }
                        else if (type.Contains("Game".ToUpper()) || type.Contains("NINTENDO") || type.Contains("PLAYSTATION") || type.Contains("XBOX"))
                        {
                            _mediaType = "Game";
                        }
                        else
                        {
                            _mediaType = "Other";
                        }
                    }
                }
            }
        }

        public CollectionKeeperProDatabase.Media ToDatabaseRecord()
        {
            CollectionKeeperProDatabase.Media m = new CollectionKeeperProDatabase.Media();
            m.media_id = MediaId;
            m.display_name = DisplayName;
            m.title = Title;
            m.author = Author;
            m.artist = Artist;
            m.starring = Starring;
            m.platform = Platform;
            m.release_date = ReleaseDate;
            m.genre = Genre;
            m.notes = Notes;
            m.date_acquired = DateAcquired;
            m.acquired_status = AcquiredStatus;
            m.on_loan = OnLoan;
            m.on_loan_to_from = OnLoanToFrom;
            m.consumed = Consumed;
            m.consumed_date = ConsumedDate;
            m.barcode = Barcode;
            m.asin = AmazonAsin;
            // Writes _url rather than Url, so the fallback Amazon link is not saved as the item's
            // link.
            m.url = _url;
            m.custom_field_1 = CustomField1;
            m.custom_field_2 = CustomField2;
            m.custom_field_3 = CustomField3;
            m.media_type = MediaType;
            // image stays unset unless HasImage is true, so an item whose bytes were never loaded,
            // or were empty, writes no image.
            if (HasImage == true)
            {
                m.image = ImageBytes;
            }
            return m;
        }

        public string AuthorArtistStarringPlatformForList
        {
            get
            {
                // Picks the field shown under the name according to type: starring for Video,
                // artist for Audio, author for Book, platform for Game, and empty for Other.
                switch (this.MediaType)
                {
                    case "Video":
                        return this.Starring;
                    case "Audio":
                        return this.Artist;
                    case "Book":
                        return this.Author;
                    case "Game":
                        return this.Platform;
                    default:
                        return string.Empty;
                }
            }
        }

        public async Task DownloadImageIfAvailable()
        {
            if (HasImage != true && !string.IsNullOrWhiteSpace(ImageHyperlink))
            {
                if (ImageHyperlink.StartsWith("//"))
                {
                    ImageHyperlink = "https:" + ImageHyperlink;
                }
                var bytes = await HttpHelpers.GetByteArray(ImageHyperlink);
                // The downloaded bytes go through the IPhotoUtilities implementation resolved by
                // DependencyService, and assigning the result through ImageBytes updates HasImage.
                var resizedBytes = await DependencyService.Get<IPhotoUtilities>().ResizePhoto(bytes);
                ImageBytes = resizedBytes;
            }
        }
    }
}
