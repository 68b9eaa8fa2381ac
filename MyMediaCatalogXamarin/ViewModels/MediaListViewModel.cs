/*
 * Backs a list page of media items for one catalog. LoadItemsCommand clears MediaItems and refills
 * it from the database. A "Refresh-MediaList" message from the detail page records which item to
 * bring into view and sets IsBusy. After a load, View scrolls to the matching item and the target
 * is cleared. IsBusy and IsEmpty carry the load state to bindings.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

using Xamarin.Forms;
using MyMediaCatalogXamarin.Models;
using MyMediaCatalogXamarin.Views;
using System.Linq;
using MyMediaCatalogXamarin.Backend;

namespace MyMediaCatalogXamarin.ViewModels
{
    public class MediaListViewModel : BaseViewModel
    {
        ObservableCollection<Media> _mediaItems;
        public ObservableCollection<Media> MediaItems {
			get { return _mediaItems; }
			set {
				_mediaItems = value;
				OnPropertyChanged("MediaItems");
			}
		}
        public Command LoadItemsCommand { get; set; }

        /// <summary>
        /// Set only by the constructor and passed unchanged to GetMediaListAsync, including when it
        /// is null.
        /// </summary>
        public int? CatalogId { get; private set; }
        bool _pleaseWait;
        public bool PleaseWait {
            get {
                return _pleaseWait;
            }
            set {
                _pleaseWait = value;
                OnPropertyChanged("PleaseWait");
            }
        }
        bool _isEmpty;
        public bool IsEmpty {
            get {
                return _isEmpty;
            }
            set {
                _isEmpty = value;
                OnPropertyChanged("IsEmpty");
            }
        }
        /// <summary>
        /// Starts true; the setter only stores the value and raises a change notification.
        /// </summary>
        private bool _isNotSearchResultsPage = true;
        public bool IsNotSearchResultsPage {
            get {
                return _isNotSearchResultsPage;
            }
            set {
                _isNotSearchResultsPage = value;
                OnPropertyChanged("IsNotSearchResultsPage");
            }
        }
        /// <summary>
        /// Assigned from outside; loading uses it only to scroll, and skips the scroll while it is
        /// null.
        /// </summary>
        public CollectionView View { get; set; }
        public Media ScrollToAfterLoading { get; set; }

        public MediaListViewModel(int? catalogId, string catalogName)
        {
            CatalogId = catalogId;
            Title = catalogName;
            MediaItems = new ObservableCollection<Media>();
            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
            // The handler loads nothing itself: it records an item that has a database id as the
            // scroll target and sets IsBusy.
            MessagingCenter.Subscribe<MediaDetailPage, Media>(this, "Refresh-MediaList", (obj, newOrUpdatedItem) =>
            {
                if (newOrUpdatedItem != null && newOrUpdatedItem.MediaId.HasValue) {
                    ScrollToAfterLoading = newOrUpdatedItem;
                }
                IsBusy = true;
            });
        }

        async Task ExecuteLoadItemsCommand(){

            IsBusy = true;

            try
            {
                MediaItems.Clear();

                Media scrollTarget = null;

                using (CollectionKeeperProDatabase db = new CollectionKeeperProDatabase())
                {
                    // Each row builds a Media from its own catalog_id rather than CatalogId, and
                    // the scroll target is found by MediaId during the same pass.
                    foreach (CollectionKeeperProDatabase.MediaWithCatalog m in await db.GetMediaListAsync(CatalogId))
                    {
                        Media n = new Media(m, m.catalog_id);
                        MediaItems.Add(n);
                        if (n.MediaId == ScrollToAfterLoading?.MediaId) {
                            scrollTarget = n;
                        }
                    }
                }

                IsBusy = false;
                // IsBusy is cleared before scrolling; a failed load recomputes IsEmpty in the catch
                // and reports the error.
                IsEmpty = !MediaItems.Any();

                if (scrollTarget != null) {
                    View?.ScrollTo(scrollTarget, animate: false);
                }
                scrollTarget = null;
            }
            catch (Exception)
            {
                IsBusy = false;
                IsEmpty = !MediaItems.Any();
                await Application.Current.MainPage.DisplayAlert("Error", "Error loading items!", "OK");
            }
            finally{
                // Clearing the target in finally means each message causes at most one scroll,
                // whether the load succeeded or failed.
                ScrollToAfterLoading = null;
            }
        }
    }
}
