/*
 * Lists the media items of one catalog and lets the user filter them, add new items and rename the
 * catalog. Adding starts at AddItem_Clicked, which picks a LookupService and an add option, and
 * AddItem then routes to a manual detail page, a typed or camera-scanned barcode lookup
 * (GatherBarcodeData) or a keyword lookup (GatherKeywordData). A keyword search with several hits
 * temporarily turns this same list into a pick list: the view model's MediaItems and
 * IsNotSearchResultsPage flag are shared state, and OnItemSelected later restores normal mode.
 * Setting IsBusy to true is the reload signal throughout, since the XAML binds it to the
 * RefreshView that runs LoadItemsCommand. Successful lookups update the scan counters in
 * UserSettings.
 */
using MyMediaCatalogXamarin.Backend;
using MyMediaCatalogXamarin.ViewModels;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;

namespace MyMediaCatalogXamarin.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MediaListPage : ContentPage
    {
        /// <summary>
        /// Action sheet labels; DisplayActionSheet returns the chosen label, so AddItem switches on
        /// these same constants.
        /// </summary>
        private const string ADD_OPTION_MANUAL = "Manually";
        private const string ADD_OPTION_KEYWORD = "Search by Keyword";
        private const string ADD_OPTION_UPC = "Search By UPC/Barcode";
        private const string ADD_OPTION_SCAN_UPC_WITH_CAMERA = "Scan UPC/Barcode with Camera";
        /// <summary>
        /// Option subsets offered according to which of the service's keyword and UPC endpoints
        /// exist.
        /// </summary>
        private static readonly string[] ADD_OPTIONS_ALL = new string[] { ADD_OPTION_MANUAL, ADD_OPTION_KEYWORD, ADD_OPTION_UPC, ADD_OPTION_SCAN_UPC_WITH_CAMERA };
        private static readonly string[] ADD_OPTIONS_KEYWORD_ONLY = new string[] { ADD_OPTION_MANUAL, ADD_OPTION_KEYWORD };
        private static readonly string[] ADD_OPTIONS_UPC_ONLY = new string[] { ADD_OPTION_MANUAL, ADD_OPTION_UPC, ADD_OPTION_SCAN_UPC_WITH_CAMERA };

        /// <summary>
        /// Shared with the XAML bindings; MediaItems here is what the CollectionView shows.
        /// </summary>
        private MediaListViewModel _viewModel;

        /// <summary>
        /// Remembered from a multi-result keyword search so OnItemSelected knows whether a chosen
        /// result needs a UPC follow-up lookup.
        /// </summary>
        private LookupService _keywordLookupService;

        public MediaListPage(MediaListViewModel mediaListViewModel)
        {
            InitializeComponent();

            // Hands the view model the CollectionView declared in the XAML before the page binds
            // to it.
            mediaListViewModel.View = ItemsCollectionView;
            BindingContext = _viewModel = mediaListViewModel;
        }
        /// <summary>
        /// Tap handler on each list cell; the tapped Media comes from the cell's BindingContext.
        /// </summary>
        private async void OnItemSelected(object sender, EventArgs args)
        {
            var selectedItem = (Models.Media)((BindableObject)sender).BindingContext;

            // False means the list currently holds keyword search results rather than catalog
            // items.
            if (!_viewModel.IsNotSearchResultsPage)
            {
                // If the keyword search requires a UPC followup, look up the barcode of the selected result
                if (_keywordLookupService?.KeywordServiceUrl?.RequiresUpcFollowup == true)
                {
                    GatherBarcodeData(selectedItem.Barcode, _keywordLookupService, selectedItem.ToDatabaseRecord());
                }
                else
                {
                    // Open the found item in a new detail page
                    await Navigation.PushAsync(new MediaDetailPage(new MediaDetailViewModel(new Models.Media(selectedItem.ToDatabaseRecord(), _viewModel.CatalogId), _viewModel.CatalogId, true)));
                }
                // Leaves pick-list mode, restores the catalog title and sets IsBusy so the catalog
                // items are reloaded in place of the search results.
                _viewModel.IsNotSearchResultsPage = true;
                base.Title = _viewModel.Title;
                _viewModel.IsBusy = true;
            }
            else
            {
                try
                {
                    // Stores the item just above the selected one for scrolling back after reload,
                    // e.g. a tap on index 5 stores index 4; index 0 stores nothing, and any
                    // failure here is ignored so navigation still happens.
                    var index = _viewModel.MediaItems.IndexOf(selectedItem);
                    if (index > 0)
                        _viewModel.ScrollToAfterLoading = _viewModel.MediaItems[index - 1];
                }
                catch (Exception)
                { }
                await Navigation.PushAsync(new MediaDetailPage(new MediaDetailViewModel(selectedItem, selectedItem.CatalogId, false)));
            }
        }

        /// <summary>
        /// Shows an alert and clears the selection of a ListView sender; a null item does nothing.
        /// </summary>
        async void Handle_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (e.Item == null)
            {
                return;
            }
            await DisplayAlert("Item Tapped", "An item was tapped.", "OK");

            //Deselect Item
            ((ListView)sender).SelectedItem = null;
        }

        /// <summary>
        /// Toolbar Add handler; it returns without prompting if no lookup service was chosen.
        /// </summary>
        async void AddItem_Clicked(object sender, EventArgs e)
        {
            // Get lookup service to use.  (if only one item in the list, automatically use that one.  If more than one, ask)
            var lookupService = await GetLookupService();
            if (lookupService == null)
            {
                return;
            }

            string how = null;
            // A service without a UPC endpoint gets keyword options only, one without a keyword
            // endpoint gets UPC options only. Cancel yields a string that matches no case in
            // AddItem, so nothing happens.
            if (lookupService.UpcServiceUrl == null)
                how = await DisplayActionSheet("Add New Item", "Cancel", null, ADD_OPTIONS_KEYWORD_ONLY);
            else if (lookupService.KeywordServiceUrl == null)
                how = await DisplayActionSheet("Add New Item", "Cancel", null, ADD_OPTIONS_UPC_ONLY);
            else
                how = await DisplayActionSheet("Add New Item", "Cancel", null, ADD_OPTIONS_ALL);

            await AddItem(lookupService, how);
        }

        private async Task AddItem(LookupService lookupService, string how)
        {
            switch (how)
            {
                // Prompt limited to 13 characters on a numeric keyboard. Passing the option name
                // on when continuous scan is on lets GatherBarcodeData reopen this same prompt
                // after each item.
                case ADD_OPTION_UPC:
                    //ask for upc and then lookup.  if found return, else ask to add more.
                    var keyword = await DisplayPromptAsync("Search Barcode", $"Enter UPC/Barcode (Source: {lookupService.ServiceShortName})",
                        "OK", "Cancel", null, 13, Keyboard.Numeric, "");
                    if (!string.IsNullOrWhiteSpace(keyword))
                    {
                        GatherBarcodeData(keyword, lookupService, null, UserSettings.ContinuousScan ? how : null);
                    }
                    break;
                case ADD_OPTION_SCAN_UPC_WITH_CAMERA:
                    // scan barcode and search (if found return, else ask to add more)
                    var options = new MobileBarcodeScanningOptions
                    {
                        TryHarder = true
                    };
                    // TryHarder asks ZXing to spend more effort per frame to decode the barcode.
                    var scanPage = new ZXingScannerPage(options);
                    scanPage.OnScanResult += (result) =>
                    {
                        // Stops scanning so no further results fire while the page is being
                        // popped.
                        scanPage.IsScanning = false;

                        // Must do the following stuff on the main app thread or we get an error
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            // Pop the page and show the result
                            await Navigation.PopAsync();

                            if (!string.IsNullOrWhiteSpace(result.Text))
                            {
                                GatherBarcodeData(result.Text, lookupService, null, UserSettings.ContinuousScan ? how : null);
                            }
                        });
                    };

                    await Navigation.PushAsync(scanPage);
                    break;
                // If the keyword endpoint defines item types, the user must pick one first;
                // cancelling that sheet ends the add.
                case ADD_OPTION_KEYWORD:
                    // get keywords and search (if found return, else ask to add more)
                    string itemTypeDisplayTitle = null;
                    if (lookupService?.KeywordServiceUrl.ItemTypeIdentifiers?.Any() == true)
                    {
                        itemTypeDisplayTitle = await DisplayActionSheet("Search Keyword", "Cancel", null, lookupService.KeywordServiceUrl.ItemTypeIdentifiers.Select(x => x.TypeDisplayTitle).ToArray());
                        if (string.IsNullOrWhiteSpace(itemTypeDisplayTitle) || itemTypeDisplayTitle == "Cancel")
                            break;
                    }
                    // Keyword prompt, capped at 100 characters with the default keyboard.
                    var enteredKeywords = await DisplayPromptAsync("Search Keyword", $"Enter Keywords (Source: {lookupService.ServiceShortName})",
                        "OK", "Cancel", null, 100, null, "");
                    if (!string.IsNullOrWhiteSpace(enteredKeywords))
                    {
                        GatherKeywordData(enteredKeywords, itemTypeDisplayTitle, lookupService);
                    }
                    break;
                // Opens an empty Media in a detail page for this catalog, flagged as new.
                case ADD_OPTION_MANUAL:
                    //open a detail page with empty media item in it and some instructional message at the top
                    await Navigation.PushAsync(new MediaDetailPage(new MediaDetailViewModel(
                        new Models.Media(), _viewModel.CatalogId, true)));
                    break;
            }
        }

        #region Page Lifecycle

        /// <summary>
        /// Without a catalog there is nowhere to add to, so the Add button is removed; an empty
        /// list triggers a load through IsBusy.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            // If CatalogId is null, remove add button from toolbar
            if (_viewModel.CatalogId == null)
                ToolbarItems.Remove(AddButton);

            // Load items if we don't have any
            if (_viewModel.MediaItems.Count == 0)
                _viewModel.IsBusy = true;
        }

        #endregion

        #region Barcode/UPC Lookups and Manually Adding Stuff

        /// <summary>
        /// Looks up one barcode and either opens the found item or, in continuous mode, saves it
        /// straight to the database. fallbackSearchResult is a keyword result to use when the UPC
        /// follow-up finds nothing; continuousScanHow is the add option to repeat, or null for a
        /// single lookup.
        /// </summary>
        private async void GatherBarcodeData(string rawBarcode, LookupService lookupService, Backend.CollectionKeeperProDatabase.Media fallbackSearchResult = null,
            string continuousScanHow = null)
        {
            // Can't add if not in a catalog
            if (_viewModel.CatalogId == null)
                return;

            // A fallback is only passed from keyword flows, which already counted the scan, so it
            // is not counted twice.
            var incrementScanCount = fallbackSearchResult == null;
            try
            {
                var barcode = rawBarcode?.Trim();
                // Shows the grey overlay with the activity indicator until the finally block
                // clears it.
                _viewModel.PleaseWait = true;

                var searchResults = await ItemDetailGatherer.GatherDetails(barcode, ItemDetailGatherer.SearchType.Upc, lookupService, null);

                // Only the first hit is used; extra hits from a barcode lookup are ignored.
                var result = searchResults.FirstOrDefault();

                // If something went wrong with the lookup process but there was an item from before we'll try that
                if (result == null && fallbackSearchResult != null)
                    result = fallbackSearchResult;

                //if we don't find one let them know
                if (result == null)
                {
                    // A single lookup just reports the miss, while continuous mode asks whether to
                    // go on with the same add option.
                    if (continuousScanHow == null)
                    {
                        await DisplayAlert("No Results", "No items found!", "OK");
                    }
                    else
                    {
                        // Keep on scan
                        var addAnother = await DisplayAlert("No Results", $"No results found for UPC [{rawBarcode}].  Add another?", "Yes", "No");
                        if (addAnother)
                        {
                            // Keep on scan
                            AddItem(lookupService, continuousScanHow);
                        }
                    }
                }
                else
                {
                    // Counts the scan only once a result exists.
                    if (incrementScanCount)
                        IncrementScanCounter();
                    var newMediaItem = new Models.Media(result, _viewModel.CatalogId);

                    // If continuous scan, add the item and prompt to continue, otherwise open a detail page
                    if (continuousScanHow == null)
                    {
                        await Navigation.PushAsync(new MediaDetailPage(
                            new MediaDetailViewModel(newMediaItem, _viewModel.CatalogId, true)));
                    }
                    else
                    {
                        // Add and continue scan
                        await newMediaItem.DownloadImageIfAvailable();

                        // Continuous mode skips the detail page: the image is fetched first, then
                        // the record is inserted into the current catalog.
                        using (var db = new CollectionKeeperProDatabase())
                        {
                            await db.InsertMediaAsync(newMediaItem.ToDatabaseRecord(), _viewModel.CatalogId.Value);
                        }

                        // Records the time of the database change, then IsBusy reloads the list so
                        // the new item appears.
                        UserSettings.DatabaseLastUpdateTimestamp = DateTime.UtcNow;

                        _viewModel.IsBusy = true;

                        var addAnother = await DisplayAlert("Scan Successful", $"Added Item [{result.display_name}].  Add another?", "Yes", "No");
                        if (addAnother)
                        {
                            // Keep on scan
                            AddItem(lookupService, continuousScanHow);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in lookup, navigation or insert ends here with the exception
                // message.
                await DisplayAlert("Error", $"An error occurred while attempting to parse your results. {ex.Message}", "OK");
            }
            finally
            {
                _viewModel.PleaseWait = false;
            }
        }

        /// <summary>
        /// Runs a keyword lookup and handles zero, one or many results differently.
        /// </summary>
        private async void GatherKeywordData(string keyword, string itemTypeDisplayTitle, LookupService lookupService)
        {
            // Can't add if not in a catalog
            if (_viewModel.CatalogId == null)
                return;

            try
            {
                _viewModel.PleaseWait = true;

                //encode the keyword for the search
                // Keywords are trimmed and URL-encoded before the lookup, e.g. "star wars" becomes
                // "star+wars".
                var searchResults = await ItemDetailGatherer.GatherDetails(System.Web.HttpUtility.UrlEncode(keyword.Trim()), ItemDetailGatherer.SearchType.Keyword, lookupService, itemTypeDisplayTitle);

                if (searchResults == null || !searchResults.Any())
                {
                    //if we don't find one let them know
                    await DisplayAlert("No Results", "No items found!", "OK");
                }
                else if (searchResults.Count == 1)
                {
                    // A single hit counts one scan, then goes through the UPC follow-up with the
                    // hit as fallback, or straight to a new detail page.
                    IncrementScanCounter();
                    if (lookupService.KeywordServiceUrl.RequiresUpcFollowup == true)
                    {
                        GatherBarcodeData(searchResults[0].barcode, lookupService, searchResults[0]);

                    }
                    else
                    {
                        await Navigation.PushAsync(new MediaDetailPage(new MediaDetailViewModel(
                            new Models.Media(searchResults[0], _viewModel.CatalogId), _viewModel.CatalogId, true)));
                    }
                }
                else
                {
                    // Several hits also count one scan and replace the list contents with the
                    // results; the title, stored service and cleared flag put the page in pick
                    // mode for OnItemSelected.
                    IncrementScanCounter();
                    _viewModel.MediaItems.Clear();
                    base.Title = "Select New Item";
                    _keywordLookupService = lookupService;
                    _viewModel.IsNotSearchResultsPage = false;
                    foreach (var item in searchResults)
                    {
                        var newMedia = new Models.Media(item, _viewModel.CatalogId);
                        // A failed image download only leaves that result without a picture; the
                        // rest still load.
                        try
                        {
                            await newMedia.DownloadImageIfAvailable();
                        }
                        catch (Exception)
                        {
                            // Ignore
                        }
                        _viewModel.MediaItems.Add(newMedia);
                    }
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", $"An error occurred while attempting to parse your results. {ex.Message}", "OK");
            }
            finally
            {
                _viewModel.PleaseWait = false;
            }
        }

        #endregion

        #region Renaming

        /// <summary>
        /// Renames the current catalog; without a catalog it does nothing.
        /// </summary>
        private async void RenameCatalog_Clicked(object sender, EventArgs e)
        {
            if (_viewModel.CatalogId == null)
                return;

            // Prefilled with the current title; -1 leaves the length unlimited. Cancel or a blank
            // name changes nothing.
            var newCatalogName = await DisplayPromptAsync("Rename Catalog", "Rename Catalog To?",
                    "OK", "Cancel", null, -1, null, _viewModel.Title);
            if (!string.IsNullOrWhiteSpace(newCatalogName))
            {
                using (var db = new CollectionKeeperProDatabase())
                {
                    await db.RenameCatalogAsync(_viewModel.CatalogId.Value, newCatalogName);
                }
                // Updates the bound page title, then messages subscribers to refresh.
                _viewModel.Title = newCatalogName;

                // Ask catalog list to reload
                MessagingCenter.Send(this, "Refresh");
            }
        }

        #endregion

        #region Misc Stuff

        /// <summary>
        /// Counts one scan all-time and today, and uses up one paid scan only while some remain, so
        /// this never drives the remainder below zero.
        /// </summary>
        private void IncrementScanCounter()
        {
            UserSettings.ScanCountTotalAllTime += 1;
            UserSettings.ScanCountTotalToday += 1;
            if (UserSettings.PaidScansRemaining > 0)
                UserSettings.PaidScansRemaining -= 1;
        }

        /// <summary>
        /// Searches on every change once the text is longer than 3 characters, and clearing the
        /// text restores the full list.
        /// </summary>
        private async void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.NewTextValue) || e.NewTextValue.Length > 3)
            {
                await DoSearch(e.NewTextValue);
            }
        }

        private async void SearchBar_SearchButtonPressed(object sender, EventArgs e)
        {
            // Covers the 1 to 3 character queries that typing alone does not search, so short
            // terms run only on an explicit search.
            if ((searchBar.Text?.Length ?? 0) <= 3)
            {
                await DoSearch(searchBar.Text);
            }
        }

        private async Task DoSearch(string searchFor)
        {
            // A blank query reloads the normal list through IsBusy instead of searching.
            if (string.IsNullOrWhiteSpace(searchFor))
            {
                _viewModel.IsBusy = true;
                return;
            }

            // Results replace the current items and are wrapped as Media of the current catalog,
            // which may be null.
            _viewModel.MediaItems.Clear();

            using (var db = new CollectionKeeperProDatabase())
            {
                var results = await db.SearchMediaListAsync(searchFor, _viewModel.CatalogId, true, true, true, true, true, true, true);
                foreach (var result in results)
                {
                    _viewModel.MediaItems.Add(new Models.Media(result, _viewModel.CatalogId));
                }
            }
        }

        /// <summary>
        /// Picks the lookup service from the startup response: the only one if just one exists,
        /// otherwise the saved ScanSource by short name (falling back to the first), or the user's
        /// choice when the setting is "askme".
        /// </summary>
        private async Task<LookupService> GetLookupService()
        {
            var lookupServices = Backend.StartupPhoneHome.Response.LookupServices;
            if (lookupServices.Count == 1)
                return lookupServices.FirstOrDefault();

            if (UserSettings.ScanSource != UserSettings.LookupServiceAskMeTag)
                return lookupServices.Where(x => x.ServiceShortName == Backend.UserSettings.ScanSource).FirstOrDefault()
                            ?? Backend.StartupPhoneHome.Response.LookupServices.FirstOrDefault();

            var selectedService = await DisplayActionSheet("Select Lookup Service", "Cancel", null, lookupServices.Select(x => x.ServiceName).ToArray());
            // Cancel matches no service name here, so the result is null and AddItem_Clicked
            // stops.
            return lookupServices.Where(x => x.ServiceName == selectedService).FirstOrDefault();
        }

        #endregion
    }
}
