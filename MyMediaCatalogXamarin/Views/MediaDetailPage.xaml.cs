/*
 * Shows and edits one media item. The media type picker drives which credit fields are visible and
 * how the consumed switch is labelled, the custom field labels carry the names set in Settings, and
 * Save inserts a new item (image fetched first) into the catalog it came from or updates an
 * existing one, then asks the lists to refresh and goes back.
 */
using System;
using System.Linq;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using MyMediaCatalogXamarin.Backend;
using MyMediaCatalogXamarin.ViewModels;

namespace MyMediaCatalogXamarin.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MediaDetailPage : ContentPage
    {
        private MediaDetailViewModel _viewModel;

        public MediaDetailPage(MediaDetailViewModel viewModel)
        {
            InitializeComponent();

            // The flags only apply once an option is selected: the item's type, else "Other".
            viewModel.SelectedMediaType = viewModel.MediaTypes.FirstOrDefault(x => x.Name == viewModel.Item.MediaType)
                ?? viewModel.MediaTypes.First(x => x.Name == "Other");
            BindingContext = _viewModel = viewModel;
        }

        /// <summary>
        /// Labels the three custom fields with the names kept in the database.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            try
            {
                using (var db = new CollectionKeeperProDatabase())
                {
                    var labels = new[] { customField1Label, customField2Label, customField3Label };
                    foreach (var name in await db.GetCustomFieldNamesAsync())
                        if (name.field_id >= 1 && name.field_id <= 3)
                            labels[name.field_id - 1].Text = name.field_name;
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", $"An error occurred while loading the custom field names. {ex.Message}", "OK");
            }
        }

        /// <summary>
        /// A new item gets its image first and goes into the referring catalog; an existing one is
        /// updated in place (a record without image bytes keeps the stored image).
        /// </summary>
        async void Save_Clicked(object sender, EventArgs e)
        {
            var item = _viewModel.Item;
            try
            {
                if (_viewModel.IsNewItem)
                {
                    // A failed download only leaves the item without a picture.
                    try
                    {
                        await item.DownloadImageIfAvailable();
                    }
                    catch (Exception)
                    {
                        // Ignore
                    }
                }
                using (var db = new CollectionKeeperProDatabase())
                {
                    if (_viewModel.IsNewItem)
                    {
                        item.MediaId = await db.InsertMediaAsync(item.ToDatabaseRecord(), _viewModel.ReferrerCatalogId.Value);
                        item.CatalogId = _viewModel.ReferrerCatalogId;
                    }
                    else
                    {
                        await db.UpdateMediaAsync(item.ToDatabaseRecord());
                    }
                }
                UserSettings.DatabaseLastUpdateTimestamp = DateTime.UtcNow;

                // The catalog tiles and the item list reload; the list scrolls to this item.
                MessagingCenter.Send(this, "Refresh-MediaList", item);
                await Navigation.PopAsync();
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", $"An error occurred while saving the item. {ex.Message}", "OK");
            }
        }
    }
}
