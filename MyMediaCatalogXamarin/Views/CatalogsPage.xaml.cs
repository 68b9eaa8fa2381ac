/*
 * Runs the catalogs screen. The page binds to one CatalogViewModel and reruns its load command
 * whenever the page appears and after each change, so the tiles always come from the database. A
 * tile tap opens that catalog's media list. The tile button opens an action sheet whose choice
 * leads to rename, delete, image change, export or share, and each of these opens a database
 * connection in a using block. Export and share both build a CSV string from the catalog's media
 * list first, then write it locally, upload it to Dropbox, or pass a cache file to the system
 * share sheet.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Xamarin.Essentials;

using MyMediaCatalogXamarin.Models;
using MyMediaCatalogXamarin.ViewModels;
using MyMediaCatalogXamarin.Backend;

namespace MyMediaCatalogXamarin.Views
{
    [DesignTimeVisible(false)]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CatalogsPage : ContentPage
    {
        /// <summary>
        /// Created once in the constructor and also set as BindingContext, so the handlers reload
        /// through the same instance the XAML bindings watch.
        /// </summary>
        CatalogViewModel viewModel;

        /// <summary>
        /// Write-only switch for the overlay that covers the page with a spinner. ExportCatalog
        /// turns it on for the cloud upload, and its finally block turns it off.
        /// </summary>
        public bool PleaseWait { set { PleaseWaitContentView.IsVisible = value; } }

        public CatalogsPage()
        {
            // Must run before anything touches named elements such as PleaseWaitContentView,
            // because it builds them from the XAML.
            InitializeComponent();

            BindingContext = viewModel = new CatalogViewModel();
        }

        /// <summary>
        /// Raised by the tap recognizer on a tile Frame. The Frame's BindingContext is a Catalog
        /// from the Catalogs list, and its id and name seed the media list view model.
        /// </summary>
        async void OnItemSelected(object sender, EventArgs args)
        {
            var layout = (BindableObject)sender;
            var c = (Catalog)layout.BindingContext;
            await Navigation.PushAsync(new MediaListPage(new MediaListViewModel(c.CatalogId, c.CatalogName)));
        }
        
        async void AddItem_Clicked(object sender, EventArgs e)
        {   
            // DisplayPromptAsync returns null when the user cancels, and the whitespace check
            // below catches that too.
            var catalogName = await DisplayPromptAsync("New Catalog", "New Catalog Name?");

            // Blank or cancelled input does nothing, and a name equal to
            // CatalogViewModel.AllItemsLabel is refused so no created catalog carries that label.
            if (String.IsNullOrWhiteSpace(catalogName) || catalogName == CatalogViewModel.AllItemsLabel)
            {
                return;
            }
            
            using (var db = new CollectionKeeperProDatabase())
            {
                await db.InsertCatalogAsync(catalogName);
            }

            UserSettings.DatabaseLastUpdateTimestamp = DateTime.UtcNow;

            // The list is reloaded rather than edited in place, so the new tile comes from what
            // the database now holds.
            await viewModel.ExecuteLoadItemsCommand();
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // Reloading on each appearance picks up changes made while another page was on top.
            await viewModel.ExecuteLoadItemsCommand();
        }

        /// <summary>
        /// Sender is the tile's Button, whose BindingContext is inherited from the tile's Catalog.
        /// </summary>
        async void Modify_Clicked(object sender, EventArgs e)
        {
            var layout = (BindableObject)sender;
            var item = (Catalog)layout.BindingContext;
            string result;

            // A catalog without an id gets only Export. The Rename, Delete and Change Image cases
            // below unwrap CatalogId.Value and depend on this split.
            if (item.CatalogId == null)
            {
                result = await DisplayActionSheet("Modify Catalog", "Cancel", null, "Export");
            }
            else
            {
                result = await DisplayActionSheet("Modify Catalog", "Cancel", null, "Change Image", "Export", "Share", "Rename", "Delete");
            }

            // Cancel, or a null from dismissing the sheet, matches no case, so nothing happens.
            switch (result)
            {
                case "Export":
                    await ExportCatalog(item.CatalogId);
                    break;
                case "Share":
                    await ShareCatalog(item.CatalogId);
                    break;
                case "Rename":
                    var catalogName = await DisplayPromptAsync("Rename Catalog", "Rename Catalog To?", initialValue: item.CatalogName);

                    // Blank or cancelled input leaves the name unchanged and skips the reload.
                    if (String.IsNullOrWhiteSpace(catalogName))
                    {
                        return;
                    }

                    using (var db = new CollectionKeeperProDatabase())
                    {
                        await db.RenameCatalogAsync(item.CatalogId.Value, catalogName);
                    }
                    
                    // Marks the local data as changed, in UTC, only after the write has finished
                    // and before the list reloads.
                    UserSettings.DatabaseLastUpdateTimestamp = DateTime.UtcNow;
                    await viewModel.ExecuteLoadItemsCommand();
                    break;
                case "Delete":
                    // The action sheet alone does not delete anything. This second Yes/No alert
                    // must return true before the catalog is erased.
                    var confirmation = await DisplayAlert("Delete Catalog", "Are you SURE you want to delete this catalog?  All contents will be erased!", "Yes", "No");

                    if (!confirmation)
                    {
                        return;
                    }

                    using (var db = new CollectionKeeperProDatabase())
                    {
                        await db.DeleteCatalogAsync(item.CatalogId.Value);
                    }

                    UserSettings.DatabaseLastUpdateTimestamp = DateTime.UtcNow;
                    await viewModel.ExecuteLoadItemsCommand();
                    break;
                case "Change Image":
                    // Any failure while picking, resizing or saving the image is shown as one
                    // generic alert rather than escaping this async void handler.
                    try
                    {
                        var selection = await DisplayActionSheet("Change Image", "Cancel", null,  "Use Default", "Choose from Gallery");

                        switch (selection)
                        {
                            case "Use Default":
                                using (var db = new CollectionKeeperProDatabase())
                                {
                                    // Storing null for the image is what the Use Default choice
                                    // means here.
                                    await db.SetCatalogImageAsync(item.CatalogId.Value, null);
                                }

                                UserSettings.DatabaseLastUpdateTimestamp = DateTime.UtcNow;
                                await viewModel.ExecuteLoadItemsCommand();
                                break;
                            case "Choose from Gallery":
                                // A false result from the plugin is reported to the user as a
                                // permissions problem.
                                if (!CrossMedia.Current.IsPickPhotoSupported)
                                {
                                    await DisplayAlert("Cannot Load Gallery", "Unable to load the gallery!  Please check app permissions.", "OK");
                                    return;
                                }
                                
                                byte[] newImage = null;
                                // UWP picks through the platform file service and resizes with
                                // IPhotoUtilities. Other platforms let the media plugin scale the
                                // picked photo.
                                if (Device.RuntimePlatform == Device.UWP)
                                {
                                    var photoBytes = await DependencyService.Get<IFileManagerUWP>().LoadFileAsByteArray(new string[] { ".jpg", ".jpeg", ".bmp", ".png" });

                                    // Null or zero bytes end the handler with no database write.
                                    if (photoBytes == null || photoBytes.Length == 0)
                                    {
                                        return;
                                    }

                                    newImage = await DependencyService.Get<IPhotoUtilities>().ResizePhoto(photoBytes);
                                }
                                else
                                {
                                    // On this branch the platform is never UWP, so PhotoSize is
                                    // MaxWidthHeight. The longer side is capped at 250 pixels at
                                    // quality 85, so a 1000×500 photo comes back at about 250×125.
                                    var cameraPicture = await CrossMedia.Current.PickPhotoAsync(new PickMediaOptions { PhotoSize = Device.RuntimePlatform == Device.UWP ? PhotoSize.Small : PhotoSize.MaxWidthHeight, MaxWidthHeight = 250, CompressionQuality = 85 });

                                    // A null MediaFile means nothing was picked, so the stored
                                    // image is left alone.
                                    if (cameraPicture == null)
                                    {
                                        return;
                                    }

                                    newImage = await ExtractImageFromCameraOrGalleryPhoto(cameraPicture);
                                }
                                
                                using (var db = new CollectionKeeperProDatabase())
                                {
                                    await db.SetCatalogImageAsync(item.CatalogId.Value, newImage);
                                }

                                UserSettings.DatabaseLastUpdateTimestamp = DateTime.UtcNow;
                                await viewModel.ExecuteLoadItemsCommand();
                                break;
                        }
                    }
                    catch (Exception)
                    {
                        await DisplayAlert("Error", "Error changing image!", "OK");
                    }
                    break;
            }
        }

        /// <summary>
        /// Copies the picked photo into a byte array through the plugin's rotation-corrected
        /// stream, so the stored image has the orientation the photo was taken in.
        /// </summary>
        static async Task<byte[]> ExtractImageFromCameraOrGalleryPhoto(MediaFile cameraPicture)
        {
            using (cameraPicture)
            using (var rotated = cameraPicture.GetStreamWithImageRotatedForExternalStorage())
            using (var ms = new MemoryStream())
            {
                await rotated.CopyToAsync(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// The CSV is built before the destination is asked for, so a read or format error is
        /// reported even if the user would have cancelled. A null catalogId is passed unchanged to
        /// GetMediaListAsync.
        /// </summary>
        async Task ExportCatalog(int? catalogId)
        {
            try
            {
                string csvString;

                using (var db = new CollectionKeeperProDatabase())
                {
                    var mediaWithCatalog = (await db.GetMediaListAsync(catalogId));

                    csvString = CsvExporter.GenerateCSVFileString(mediaWithCatalog);
                }

                var exportDestination = await DisplayActionSheet("Export CSV To?", "Cancel", null, "Local", "Cloud");

                switch (exportDestination)
                {
                    case "Local":
                        // Android needs write permission at run time. The code checks first, asks
                        // only if it is missing, and stops with an alert if it is still not
                        // granted.
                        if (Device.RuntimePlatform == Device.Android)
                        {
                            if (await Permissions.CheckStatusAsync<Permissions.StorageWrite>() != PermissionStatus.Granted)
                            {
                                if (await Permissions.RequestAsync<Permissions.StorageWrite>() != PermissionStatus.Granted)
                                {
                                    await DisplayAlert("Need Permission", "We need write permission to be able to export the catalog!", "OK");
                                    return;
                                }
                            }

                            var publicDestination = DependencyService.Get<IFileManagerAndroid>().GetPublicExternalStorageFileLocation();
                            // Format "s" gives yyyy-MM-ddTHH:mm:ss. Colons become hyphens because
                            // several file systems reject them, so the name reads
                            // CatalogExport-yyyy-MM-ddTHH-mm-ss.csv.
                            var fileName = Path.Combine(publicDestination, "CatalogExport-" + DateTime.Now.ToString("s").Replace(':', '-') + ".csv");
                            // CreateDirectory does nothing if the folder already exists, so it is
                            // safe to call on every export before the write.
                            Directory.CreateDirectory(publicDestination);

                            File.WriteAllText(fileName, csvString);
                            await DisplayAlert("Done!", "Export complete to [" + fileName + "]!", "OK");
                        }
                        else if (Device.RuntimePlatform == Device.UWP)
                        {
                            // UWP hands the text to the platform save service, and whatever it
                            // returns is shown as the location.
                            var file = await DependencyService.Get<IFileManagerUWP>().SaveCsvFile(csvString);

                            await DisplayAlert("Done!", "Export complete to [" + file + "]!", "OK");
                        }
                        else if (Device.RuntimePlatform == Device.iOS)
                        {
                            var fileName = "CatalogExport-" + DateTime.Now.ToString("s").Replace(':', '-') + ".csv";
                            // iOS writes into the app's Documents folder under the timestamped
                            // name.
                            var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), fileName);
                            File.WriteAllText(file, csvString);

                            await DisplayAlert("Done!", "Export complete to Local Storage!  File name is " + fileName + ".", "OK");
                        }
                        
                        break;
                    case "Cloud":
                        // The overlay covers only the cloud upload. The outer finally clears it on
                        // every exit path, including errors.
                        PleaseWait = true;

                        var cloudFileName = "CatalogExport-" + DateTime.Now.ToString("s").Replace(':', '-') + ".csv";
                        // The Dropbox upload takes a file path, so the CSV is first written to
                        // internal storage under the same name it will have remotely.
                        var cloudLocalTempPath = Path.Combine(Constants.InternalFileStorageDirectory, cloudFileName);

                        File.WriteAllText(cloudLocalTempPath, csvString);

                        await DropboxUtilities.UploadFile(cloudLocalTempPath, cloudFileName);

                        // A failed delete of the temp file is swallowed, so a finished upload
                        // still reports success.
                        try
                        {
                            // Purge the local temp CSV file
                            File.Delete(cloudLocalTempPath);
                        }
                        catch { }
                        
                        await DisplayAlert("Done!", "Export complete to Dropbox.  File name is " + cloudFileName + ".", "OK");

                        break;
                }
            }
            catch (Exception ex)
            {
                // Failures in reading, writing, the permission request or the upload all end here,
                // and the alert shows the exception message.
                await DisplayAlert("Error", "Error performing export.  Details: " + ex.Message, "OK");
            }
            finally
            {
                PleaseWait = false;
            }
        }

        /// <summary>
        /// Builds the same CSV as ExportCatalog, writes it to the cache directory and offers it to
        /// the system share sheet as text/csv.
        /// </summary>
        async Task ShareCatalog(int? catalogId)
        {
            try
            {
                string csvString = null;

                using (var db = new CollectionKeeperProDatabase())
                {
                    var mediaWithCatalog = (await db.GetMediaListAsync(catalogId));

                    csvString = CsvExporter.GenerateCSVFileString(mediaWithCatalog);
                }
                
                // Uses the same timestamped name pattern as the exports, with colons replaced by
                // hyphens.
                var tempFilePath = Path.Combine(FileSystem.CacheDirectory, "CatalogExport-" + DateTime.Now.ToString("s").Replace(':', '-') + ".csv");
                File.WriteAllText(tempFilePath, csvString);

                // Now share it
                await Share.RequestAsync(new ShareFileRequest
                {
                    Title = "Share",
                    File = new ShareFile(tempFilePath, "text/csv")
                });
            }
            catch (Exception ex)
            {
                // Database, file and share-sheet errors are shown with their message instead of
                // escaping to the calling handler.
                await DisplayAlert("Error", "Error sharing catalog.  Details: " + ex.Message, "OK");
            }
        }

    }
}
