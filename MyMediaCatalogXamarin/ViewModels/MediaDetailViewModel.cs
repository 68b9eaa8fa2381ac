/*
 * Holds the media item being edited, the catalog it was opened from and whether it is new. It also
 * offers a fixed list of media type options shared by every instance. Choosing an option writes
 * its name into the item's MediaType. Each option's flags say which credit and lookup fields apply
 * to that type, and its label names the consumed state, such as Watched or Read.
 */
using System.Collections.Generic;

using MyMediaCatalogXamarin.Backend;
using MyMediaCatalogXamarin.Models;

namespace MyMediaCatalogXamarin.ViewModels
{
    public class MediaDetailViewModel : BaseViewModel
    {
        private MediaTypeOption _selectedMediaType;

        /// <summary>
        /// The first choice is a single space rather than a status word.
        /// </summary>
        private static readonly string[] acquiredStatuses = new[] { " ", "New", "Used" };

        public MyMediaCatalogXamarin.Models.Media Item { get; set; }
        public int? ReferrerCatalogId { get; private set; }
        public bool IsNewItem { get; private set; }
        /// <summary>
        /// This is true when Item is null or when HasImage is false or null.
        /// </summary>
        public bool ImageNotAvailable { get => !(Item?.HasImage == true); }
        public MediaTypeOption SelectedMediaType
        {
            get => _selectedMediaType;
            set
            {
                // The != here compares references, because MediaTypeOption overrides Equals but
                // not the operator. Options taken from MediaTypes are the same shared instances,
                // so choosing the current one again does nothing.
                if(_selectedMediaType != value)
                {
                    _selectedMediaType = value;
                    // Item must already be set, and a null value throws here when Name is read.
                    Item.MediaType = _selectedMediaType.Name;
                    OnPropertyChanged(nameof(SelectedMediaType));
                }
            }
        }

        private static List<MediaTypeOption> _mediaTypes = new List<MediaTypeOption>
        {
            new MediaTypeOption
            {
                // "Other" turns on every field flag, so an item of unknown type can show all
                // fields.
                Name = "Other",
                ConsumeLabel = "Consumed",
                IsAuthorVisible = true,
                IsArtistVisible = true,
                IsStarringVisible = true,
                IsPlatformVisible = true,
                IsImdbVisible = true,
                IsDiscogsVisible = true,
                IsGoodreadsVisible = true,
                IsIgdbVisible = true,
            },
            new MediaTypeOption
            {
                Name = "Video",
                ConsumeLabel = "Watched",
                IsStarringVisible = true,
                IsImdbVisible = true,
            },
            new MediaTypeOption
            {
                Name = "Audio",
                ConsumeLabel = "Listened To",
                IsArtistVisible = true,
                IsDiscogsVisible = true,
            },
            new MediaTypeOption
            {
                Name = "Book",
                ConsumeLabel = "Read",
                IsAuthorVisible = true,
                IsGoodreadsVisible = true,
            },
            new MediaTypeOption
            {
                Name = "Game",
                ConsumeLabel = "Played",
                IsPlatformVisible = true,
                IsIgdbVisible = true,
            },
        };

        /// <summary>
        /// Every view model returns the same static list, so a change to one option is seen by all
        /// pages.
        /// </summary>
        public List<MediaTypeOption> MediaTypes { get; } = _mediaTypes;

        /// <summary>
        /// The media argument must not be null, because its DisplayName becomes the title.
        /// </summary>
        public MediaDetailViewModel(Media media, int? referrerCatalogId, bool isNewItem = false)
        {
            Title = media.DisplayName;
            Item = media;
            ReferrerCatalogId = referrerCatalogId;
            IsNewItem = isNewItem;
        }

        public string[] AcquiredStatuses { get => acquiredStatuses; }

        public class MediaTypeOption
        {
            public string Name { get; set; }
            public string ConsumeLabel { get; set; }
            /// <summary>
            /// For example, "Listened To" becomes "Listened To Date".
            /// </summary>
            public string ConsumeDateLabel { get => ConsumeLabel + " Date"; }
            public bool IsAuthorVisible { get; set; }
            public bool IsArtistVisible { get; set; }
            public bool IsStarringVisible { get; set; }
            public bool IsPlatformVisible { get; set; }
            public bool IsImdbVisible { get; set; }
            public bool IsDiscogsVisible { get; set; }
            public bool IsGoodreadsVisible { get; set; }
            public bool IsIgdbVisible { get; set; }

            /// <summary>
            /// Equality depends only on Name, so two option objects with the same Name match. Any
            /// non-option object matches only when this Name is null.
            /// </summary>
            public override bool Equals(object obj)
            {
                return Name == (obj as MediaTypeOption)?.Name;
            }

            public override int GetHashCode()
            {
                // The hash agrees with Equals by using Name, and it throws when Name is null.
                return Name.GetHashCode();
            }

            public override string ToString() { return Name; }
        }
    }
}
