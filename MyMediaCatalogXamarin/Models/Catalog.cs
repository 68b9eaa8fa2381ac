/*
 * Describes one catalog for display, with a pluralised item count and a cover image. The image
 * comes from stored bytes or, failing that, from keywords in the catalog name.
 */
using System.IO;
using MyMediaCatalogXamarin.Backend;
using Xamarin.Forms;

namespace MyMediaCatalogXamarin.Models
{
    public class Catalog
    {
        public string CatalogName { get; set; }
        public int? CatalogId { get; set; }
        public int TotalItems { get; set; }

        /// <summary>
        /// Adds "s" except for exactly one: 1 gives "1 item", while 0 gives "0 items".
        /// </summary>
        public string Subtitle => string.Format("{0} item{1}", TotalItems, TotalItems == 1 ? string.Empty : "s");
        public byte[] ImageBytes { get; set; }
        public ImageSource Image
        {
            get
            {
                if (ImageBytes != null)
                {
                    // The factory opens a new MemoryStream over ImageBytes each time the image is
                    // loaded.
                    return ImageSource.FromStream(() => new MemoryStream(ImageBytes));
                }
                // Keyword groups are tried in order and the first match wins, so "Game Music CDs"
                // gets the game image; a name matching no group gets the logo.
                if (this.CatalogName.ContainsAnyCaseInsensitive("Game", "Xbox", "Nintendo", "Playstation", "Sega"))
                {
                    return ImageSource.FromFile("CatalogImage_Tetris.png");
                }
                if (this.CatalogName.ContainsAnyCaseInsensitive("Movie", "DVD", "Blu-Ray", "Blu Ray", "Laserdisc", "Video"))
                {
                    return ImageSource.FromFile("CatalogImage_Film.jpg");
                }
                if (this.CatalogName.ContainsAnyCaseInsensitive("Music", "CD", "Record", "Vinyl", "Audio"))
                {
                    return ImageSource.FromFile("CatalogImage_Record.jpg");
                }
                if (this.CatalogName.ContainsAnyCaseInsensitive("Book", "Manual"))
                {
                    return ImageSource.FromFile("CatalogImage_TwoBooks.jpg");
                }
                return ImageSource.FromFile("CatalogImage_Logo.png");
            }
        }
    }
}
