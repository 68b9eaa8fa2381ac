/*
 * Loads catalogs from the SQLite database into an observable collection for binding. When more
 * than one catalog exists, it adds a combined "All Items" entry at the top and flags whether the
 * list is empty. A reload runs from LoadItemsCommand, and also whenever a media list page or a
 * media detail page sends a refresh message. IsBusy stays set while a reload is in progress.
 */
using MyMediaCatalogXamarin.Backend;
using MyMediaCatalogXamarin.Models;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace MyMediaCatalogXamarin.ViewModels
{
    public class CatalogViewModel : BaseViewModel
    {
        private bool _isEmpty;

        public static string AllItemsLabel { get => "All Items"; }
        public ObservableCollection<Catalog> Catalogs { get; set; }
        public Command LoadItemsCommand { get; set; }
        /// <summary>
        /// The setter raises a change notification so a bound empty-state view updates after each
        /// reload.
        /// </summary>
        public bool IsEmpty
        {
            get => _isEmpty;
            set
            {
                _isEmpty = value;
                OnPropertyChanged(nameof(IsEmpty));
            }
        }

        public CatalogViewModel()
        {
            Title = "Catalogs";
            Catalogs = new ObservableCollection<Catalog>();
            
            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());

            MessagingCenter.Subscribe<Views.MediaListPage>(this, "Refresh", async (sender) => 
            {
                await ExecuteLoadItemsCommand();
            });
            
            // The media item sent with the message is ignored, and any refresh message triggers a
            // full reload of every catalog.
            MessagingCenter.Subscribe<Views.MediaDetailPage, Models.Media>(this, "Refresh-MediaList", async (sender, newOrUpdatedItem) =>
            {
                await ExecuteLoadItemsCommand();
            });
        }

        /// <summary>
        /// Clears the collection, then adds one Catalog per database row, mapping its name, id,
        /// image bytes and record count. IsBusy is reset in finally even when loading throws.
        /// </summary>
        public async Task ExecuteLoadItemsCommand()
        {
            IsBusy = true;

            try
            {
                Catalogs.Clear();
                using (CollectionKeeperProDatabase db = new CollectionKeeperProDatabase())
                {
                    foreach (var catalog in await db.GetCatalogsAsync())
                    {
                        Catalogs.Add(new Catalog()
                        {
                            CatalogName = catalog.catalog_name,
                            CatalogId = catalog.catalog_id,
                            ImageBytes = catalog.catalog_image,
                            TotalItems = catalog.total_records
                        });
                    }
                }

                // With catalogs holding 3 and 5 items, an "All Items" entry with TotalItems 8 goes
                // in at index 0. A single catalog gets no combined entry, and that entry never has
                // a CatalogId set.
                if (Catalogs.Count > 1)
                {
                    Catalogs.Insert(0, new Catalog()
                    {
                        CatalogName = AllItemsLabel,
                        TotalItems = Catalogs.Sum(x => x.TotalItems)
                    });
                }
                
                // This is evaluated after the insert, but the combined entry only exists when real
                // catalogs do, so it cannot make an empty list look filled.
                IsEmpty = !Catalogs.Any();
            }
            catch (Exception)
            {
                IsEmpty = !Catalogs.Any();
                await Application.Current.MainPage.DisplayAlert("Error", "Error loading catalogs!", "OK");
            }
            finally
            {
                IsBusy = false;
            }
        }

        
    }
}
