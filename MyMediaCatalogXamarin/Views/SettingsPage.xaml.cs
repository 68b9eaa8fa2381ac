/*
 * Runs the settings screen: each control handler either writes a choice straight into UserSettings
 * or runs a longer operation on the catalog database. CreateBackupFile builds every backup by
 * zipping the live database file with a freshly exported AllData.csv. Local and cloud restores
 * both pass through RestoreBackupZipStream, which extracts the database entry to temp.db,
 * test-opens it, and only then copies it over the live file. Cloud transfers go through
 * DropboxUtilities and save the returned content hash and server timestamp in UserSettings. The
 * PleaseWait and ProgressBar setters toggle overlay views, and a StartAction given to the
 * constructor runs a cloud restore or backup when the page first appears.
 */
using Dropbox.Api;
using Dropbox.Api.Files;
using MyMediaCatalogXamarin.Backend;
using MyMediaCatalogXamarin.Themes;
using Newtonsoft.Json.Linq;
using Plugin.FilePicker;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static MyMediaCatalogXamarin.Backend.CollectionKeeperProDatabase;

namespace MyMediaCatalogXamarin.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : ContentPage
    {
        /// <summary>
        /// Picker rows for the scan lookup source: one per service from StartupPhoneHome.Response
        /// plus a leading "askme" row. Each Tag is the value stored in UserSettings.ScanSource.
        /// </summary>
        public ObservableCollection<PickerOption> UpcDatabaseOverrideOptions;
        /// <summary>
        /// Picker rows for the color theme. Each Tag is a ThemeEnum name, so
        /// ColorTheme_SelectedIndexChanged can turn it back into the enum with Enum.Parse.
        /// </summary>
        public ObservableCollection<PickerOption> ColorThemes;
        /// <summary>
        /// Optional action requested by whoever opened the page, read and cleared in OnAppearing.
        /// Null means the page only shows settings.
        /// </summary>
        StartActions? StartAction { get; set; } = null;

        /// <summary>
        /// Write-only switch for the busy overlay. It has no getter, so callers can't read the
        /// current state back.
        /// </summary>
        public bool PleaseWait
        {
            set
            {
                PleaseWaitContentView.IsVisible = value;
            }
        }
        /// <summary>
        /// Write-only switch for the overlay holding ProgressContentViewProgressBar, the bar passed
        /// to DropboxUtilities during upload and download.
        /// </summary>
        public bool ProgressBar
        {
            set
            {
                ProgressContentView.IsVisible = value;
            }
        }

        /// <summary>
        /// InitializeComponent must run first so the named pickers and switches exist before their
        /// sources and values are assigned.
        /// </summary>
        public SettingsPage(StartActions? startAction =  null)
        {
            InitializeComponent();

            StartAction = startAction;

            // Set data sources
            //
            UpcDatabaseOverrideOptions = new ObservableCollection<PickerOption>(StartupPhoneHome.Response.LookupServices.Select(x => new PickerOption { Text = x.ServiceName, Tag = x.ServiceShortName }));
            // Inserted at index 0 so it is listed first and also serves as the fallback selection
            // below.
            UpcDatabaseOverrideOptions.Insert(0, new PickerOption { Text = "Ask Me Every Time", Tag = UserSettings.LookupServiceAskMeTag });
            DatabaseOverride.ItemsSource = UpcDatabaseOverrideOptions;
            // Selects the option whose Tag equals the stored ScanSource. If no option has that
            // tag, the first item ("Ask Me Every Time") is selected instead.
            DatabaseOverride.SelectedItem = UpcDatabaseOverrideOptions.Where(x => x.Tag == UserSettings.ScanSource).FirstOrDefault() ?? UpcDatabaseOverrideOptions.FirstOrDefault();

            // Tags come from ThemeEnum.ToString(), so they match the names Enum.Parse expects
            // later.
            ColorThemes = new ObservableCollection<PickerOption>()
            {
                new PickerOption { Text =  "System Default", Tag = ThemeEnum.Default.ToString()},
                new PickerOption { Text =  "Light", Tag = ThemeEnum.Light.ToString()},
                new PickerOption { Text =  "Dark", Tag = ThemeEnum.Dark.ToString()},
            };
            ColorTheme.ItemsSource = ColorThemes;
            // This has no fallback: if the stored theme matches no tag, the picker is left without
            // a selection.
            ColorTheme.SelectedItem = ColorThemes.Where(x=> x.Tag == UserSettings.ColorTheme.ToString()).FirstOrDefault();

            // Copies the stored booleans into the switches. Their Toggled handlers write the
            // values back when the user changes them.
            CheckForUpdatesOnStart.IsToggled = UserSettings.DropboxCheckForUpdatesOnStart;
            ContinuousScan.IsToggled = UserSettings.ContinuousScan;
        }

        /// <summary>
        /// This is async void because it overrides a void lifecycle method. CloudRestore and
        /// CloudBackup each catch their own exceptions and show a dialog.
        /// </summary>
        protected override async void OnAppearing()
        {
            // Restore is checked first, so at most one of the two cloud actions runs, and the
            // action is cleared so it runs on the first appearance only.
            if(StartAction == StartActions.Restore)
            {
                StartAction = null;
                await CloudRestore();
            }
            else if(StartAction == StartActions.Backup)
            {
                StartAction = null;
                await CloudBackup();
            }
        }

        /// <summary>
        /// Stores the chosen option's Tag ("askme" or a service short name) as the scan source. The
        /// cast expects SelectedItem to be a PickerOption from UpcDatabaseOverrideOptions.
        /// </summary>
        private void DatabaseOverride_SelectedIndexChanged(object sender, EventArgs e)
        {
            UserSettings.ScanSource = (DatabaseOverride.SelectedItem as PickerOption).Tag;
        }

        /// <summary>
        /// Rename works in two steps: pick an existing name from an action sheet, then enter a new
        /// name in a prompt prefilled with the old one. The change is saved by field_id.
        /// </summary>
        private async void BtnCustomFieldNames_Click(object sender, EventArgs e)
        {
            List<CustomFieldName> customFieldNames = null;

            // This first database handle is disposed before any dialog opens, so no connection is
            // held while the user decides.
            using (var db = new CollectionKeeperProDatabase())
                customFieldNames = await db.GetCustomFieldNamesAsync();

            string fieldToModify = await DisplayActionSheet("Rename which custom field?", "Cancel", null, customFieldNames.Select(x => x.field_name).ToArray());
            // The cancel button returns its own text and a dismissed sheet gives a blank or null
            // value. Both exit without changes.
            if (string.IsNullOrWhiteSpace(fieldToModify) || fieldToModify == "Cancel")
                return;

            // Looked up by name to get its field_id. If two fields share a name, the first one
            // found is renamed.
            CustomFieldName dbRecord = customFieldNames.Where(x => x.field_name == fieldToModify).First();

            // Arguments are: no placeholder, maxLength -1 (no limit), no keyboard override, and
            // the current name as the initial value.
            string newFieldName = await DisplayPromptAsync("New Field Name", $"New custom field name?", "OK", "Cancel", null, -1, null, fieldToModify);

            // Cancel and an all-blank entry both return here, so a field can't be renamed to empty
            // text.
            if (string.IsNullOrWhiteSpace(newFieldName))
                return;

            using (var db = new CollectionKeeperProDatabase())
                await db.SetCustomFieldNameAsync(dbRecord.field_id, newFieldName);

            // Marks the data as changed, as the import, maintenance and cloud restore paths also
            // do.
            UserSettings.DatabaseLastUpdateTimestamp = DateTime.Now;
        }
        /// <summary>
        /// Gets a TextReader over the chosen CSV by platform, then passes it to CsvImporter inside
        /// a busy overlay.
        /// </summary>
        private async void BtnImportCsv_Click(object sender, EventArgs e)
        {
            TextReader reader = null;

            // Only UWP, iOS and Android assign a reader. On any other platform, reader stays null
            // when ImportCsv is called.
            switch (Device.RuntimePlatform)
            {
                case Device.UWP:
                    // The UWP service returns the whole file as a string. It is re-encoded as
                    // UTF-8 bytes so a StreamReader can read it like the phone branch.
                    var csvFileContent = await DependencyService.Get<IFileManagerUWP>().LoadFileAsString(".csv");
                    reader = new StreamReader(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(csvFileContent)));
                    break;
                case Device.iOS:
                case Device.Android:
                    var csvInputFile = await CrossFilePicker.Current.PickFile();
                    // A null pick means the user canceled. Returning here happens before the
                    // overlay is shown or the try block is entered.
                    if (csvInputFile == null)
                        return;
                    
                    reader = new StreamReader(csvInputFile.GetStream());
                    break;
            }

            try
            {
                PleaseWait = true;
                // ImportCsv returns two counts. For example, 12 items placed into 2 new catalogs
                // shows "12 item(s) inserted, 2 catalog(s) created."
                var result = await new CsvImporter().ImportCsv(reader);
                // The timestamp moves only when rows were added, so an import of zero rows still
                // reports success but leaves it unchanged.
                if (result.itemsInserted > 0)
                    UserSettings.DatabaseLastUpdateTimestamp = DateTime.Now;
                await DisplayAlert("Import Successful", $"Success. {result.itemsInserted} item(s) inserted, {result.catalogsInserted} catalog(s) created.", "OK");
            }
            catch (Exception ex)
            {
                await DisplayAlert("Import Failed", "CSV import failed.  " + ex.Message, "OK");
            }
            finally
            {
                // The overlay is hidden and the reader closed whether the import succeeded or
                // failed. Close errors are swallowed so they can't replace the result dialog.
                PleaseWait = false;
                try
                {
                    reader?.Close();
                }
                catch { }
            }
        }

        /// <summary>
        /// Asks for Local or Cloud. Local backups are written by CreateBackupFile to a
        /// platform-specific place, and Cloud goes to CloudBackup.
        /// </summary>
        private async void BtnBackupDatabase_Click(object sender, EventArgs e)
        {
            var response = await DisplayActionSheet("Backup Database To?", "Cancel", null, "Local", "Cloud");

            string tempFilePath = string.Empty;

            try
            {
                switch (response)
                {
                    case "Local":
                        switch (Device.RuntimePlatform)
                        {
                            case Device.UWP:
                                PleaseWait = true;
                                // On UWP the zip is first built in internal storage. The platform
                                // service then copies that named file to an outside location, and
                                // the temporary copy is removed.
                                tempFilePath = System.IO.Path.Combine(Constants.InternalFileStorageDirectory, "Backup-Temp.zip");
                                await CreateBackupFile(tempFilePath);
                                await DependencyService.Get<IFileManagerUWP>().SaveBackupFileToExternalLocation("Backup-Temp.zip");
                                try
                                {
                                    // Deletion errors are ignored because the backup is already
                                    // saved. A leftover temp file shouldn't turn success into an
                                    // error dialog.
                                    File.Delete(tempFilePath);
                                }
                                catch (Exception)
                                { }
                                await DisplayAlert("Backup Complete", $"Database Backup Complete!", "OK");
                                break;
                            case Device.Android:
                                // Storage write permission is requested only when it isn't already
                                // granted. A refusal aborts before any file is created.
                                if (await Permissions.CheckStatusAsync<Permissions.StorageWrite>() != PermissionStatus.Granted)
                                {
                                    if (await Permissions.RequestAsync<Permissions.StorageWrite>() != PermissionStatus.Granted)
                                    {
                                        await DisplayAlert("Need Permission", "We need write permission to be able to backup the database locally!", "OK");
                                        // Returning inside try still runs the finally below, which
                                        // hides the overlay.
                                        return;
                                    }
                                }

                                PleaseWait = true;

                                var androidPublicDirectory = DependencyService.Get<IFileManagerAndroid>().GetPublicExternalStorageFileLocation();
                                // CreateDirectory does nothing if the folder exists. It makes sure
                                // File.Create in ZipCatalogDatabase has a parent folder to write
                                // into.
                                Directory.CreateDirectory(androidPublicDirectory);

                                // Uses the fixed default file name, and File.Create overwrites, so
                                // each Android local backup replaces the previous one in that
                                // folder.
                                string destinationFilePath = System.IO.Path.Combine(androidPublicDirectory, Constants.DefaultBackupFileName);
                                
                                await CreateBackupFile(destinationFilePath);

                                await DisplayAlert("Backup Complete", $"Database Backup Complete to location [{destinationFilePath}]!", "OK");
                                break;
                            case Device.iOS:
                                PleaseWait = true;
                                string iOSDestinationFileName = Constants.DefaultBackupFileName;
                                // iOS writes into the app's MyDocuments folder under the same
                                // default backup name.
                                string iOSDestinationFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), iOSDestinationFileName);
                                await CreateBackupFile(iOSDestinationFilePath);
                                await DisplayAlert("Done!", $"Backup complete to Local Storage!  File name is {iOSDestinationFileName}.", "OK");
                                break;
                        }
                        break;
                    case "Cloud":
                        // CloudBackup manages its own overlays and error dialog, so nothing it
                        // throws reaches the catch below.
                        await CloudBackup();
                        break;
                    default:
                        // Cancel or a dismissed sheet leaves without doing anything. The finally
                        // still resets the overlay.
                        return;
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", "Backup error.  Details: " + ex.Message, "OK");
            }
            finally
            {
                // Hides the overlay on every path, including early returns and the cloud branch.
                PleaseWait = false;
            }
        }
        private async void BtnRestoreDatabase_Click(object sender, EventArgs e)
        {
            var response = await DisplayActionSheet("Restore Database From?", "Cancel", null, "Local", "Cloud");

            try
            {
                // Unlike backup, the overlay is shown before branching, so it stays up while the
                // file picker is open. CloudRestore switches it to the progress overlay.
                PleaseWait = true;

                switch (response)
                {
                    case "Local":
                        switch (Device.RuntimePlatform)
                        {
                            case Device.UWP:
                                // The UWP service copies the chosen backup into internal storage
                                // and returns its file name, or null if the user canceled.
                                string tempFileName = await DependencyService.Get<IFileManagerUWP>().CopyBackupFileFromExternalLocation();
                                if (tempFileName == null)
                                    return;
                                string localFilePath = System.IO.Path.Combine(Constants.InternalFileStorageDirectory, tempFileName);
                                // Restores from the copied zip, then tries to remove the copy. A
                                // removal failure is ignored after the restore has succeeded.
                                await RestoreBackupFile(localFilePath);
                                try
                                {
                                    File.Delete(localFilePath);
                                }
                                catch (Exception)
                                {

                                }
                                
                                await DisplayAlert("Restore Complete", $"Database Restore Complete!", "OK");
                                break;
                            case Device.Android:
                            case Device.iOS:
                                // On phones, the picked file's stream goes straight to the zip
                                // reader without a copy in internal storage.
                                var backupFile = await CrossFilePicker.Current.PickFile();
                                if (backupFile == null)
                                    return;
                                await RestoreBackupZipStream(backupFile.GetStream());

                                await DisplayAlert("Restore Complete", $"Database Restore Complete!", "OK");
                                break;
                        }
                        break;
                    case "Cloud":
                        await CloudRestore();
                        break;
                    default:
                        return;
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", "Restore error.  Details: " + ex.Message, "OK");
            }
            finally
            {
                PleaseWait = false;
            }
        }

        /// <summary>
        /// Builds a backup zip in internal storage, uploads it under the fixed cloud name, and
        /// saves the server's metadata for that upload.
        /// </summary>
        private async Task CloudBackup()
        {
            try
            {
                // Swaps the busy overlay for the progress overlay, because the upload reports
                // progress through ProgressContentViewProgressBar.
                PleaseWait = false;
                ProgressBar = true;

                string tempFilePath = System.IO.Path.Combine(Constants.InternalFileStorageDirectory, "Backup-Temp.zip");
                await CreateBackupFile(tempFilePath);
                // The upload returns the server's FileMetadata for the stored file. Its
                // ContentHash and ServerModified are saved below.
                FileMetadata uploadedFile = await DropboxUtilities.UploadFile(tempFilePath, Constants.DropboxBackupFileName, ProgressContentViewProgressBar);

                // Store metadata
                //
                UserSettings.DropboxLatestContentHash = uploadedFile.ContentHash;
                // These values are saved only after the upload returns. An exception earlier
                // leaves the previous hash and timestamp in place.
                UserSettings.DropboxBackupFileTimestamp = uploadedFile.ServerModified;

                // Removes the temp zip after the upload. An exception here reaches the catch below
                // and is shown as a backup error.
                File.Delete(tempFilePath);
                await DisplayAlert("Backup Complete", "Database Backup Complete to Dropbox!", "OK");
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", "Cloud Backup error.  Details: " + ex.Message, "OK");
            }
            finally
            {
                PleaseWait = false;
                ProgressBar = false;
            }
        }
        /// <summary>
        /// Downloads the fixed cloud backup into internal storage, restores from it, and then saves
        /// the downloaded file's metadata.
        /// </summary>
        private async Task CloudRestore()
        {
            try
            {
                PleaseWait = false;
                ProgressBar = true;

                string tempFilePath = System.IO.Path.Combine(Constants.InternalFileStorageDirectory, "Backup-Temp.zip");
                // The download uses the same temp name as CloudBackup and reports progress on the
                // same bar.
                FileMetadata downloadedFileMetadata = await DropboxUtilities.DownloadFile(Constants.DropboxBackupFileName, tempFilePath, ProgressContentViewProgressBar);

                // Restore runs before any metadata is stored. If the download is bad or the
                // restore fails, the saved hash and timestamps stay as they were.
                await RestoreBackupFile(tempFilePath);

                // Store metadata
                //
                UserSettings.DropboxLatestContentHash = downloadedFileMetadata.ContentHash;
                UserSettings.DropboxBackupFileTimestamp = downloadedFileMetadata.ServerModified;
                // The last-update timestamp takes the backup's server time rather than the current
                // time, so the local data is dated to when that backup was uploaded.
                UserSettings.DatabaseLastUpdateTimestamp = downloadedFileMetadata.ServerModified;

                try
                {
                    File.Delete(tempFilePath);
                }
                catch { }
                await DisplayAlert("Restore Complete", $"Database Restore Complete!", "OK");
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", $"Cloud Restore error.  Details: {ex.Message}", "OK");
            }
            finally
            {
                PleaseWait = false;
                ProgressBar = false;
            }
        }
        /// <summary>
        /// Asks for confirmation, then removes the database file at DatabasePath.
        /// </summary>
        private async void BtnDeleteDatabase_Click(object sender, EventArgs e)
        {
            if (!await DisplayAlert("Delete Database", "This operation will permanently delete your entire media database.  Are you sure you want to do this?", "Yes", "No"))
                return;

            // File.Delete doesn't throw when the file is absent, so the success message also
            // appears when there was no database to delete.
            File.Delete(CollectionKeeperProDatabase.DatabasePath);

            await DisplayAlert("Delete Database", "Database deleted successfully!", "OK");
        }

        /// <summary>
        /// Re-selects the stored scan source when the page appears. Unlike the constructor, it has
        /// no fallback, so an unknown tag leaves the picker with no selection.
        /// </summary>
        private void ContentPage_Appearing(object sender, EventArgs e)
        {
            DatabaseOverride.SelectedItem = UpcDatabaseOverrideOptions.Where(x => x.Tag == UserSettings.ScanSource).FirstOrDefault();
        }

        /// <summary>
        /// Writes a zip with two entries: the live database file and AllData.csv, a CSV export of
        /// the list GetMediaListAsync returns. The CSV is written to internal storage first because
        /// ZipCatalogDatabase reads its sources from disk.
        /// </summary>
        private async Task CreateBackupFile(string destinationFilePath)
        {
            string allDataAsCsv = null;

            // The connection is disposed before the database file is read for zipping.
            using (var db = new CollectionKeeperProDatabase())
                allDataAsCsv = Backend.CsvExporter.GenerateCSVFileString(await db.GetMediaListAsync());

            string allDataFilePath = Path.Combine(Constants.InternalFileStorageDirectory, "AllData.csv");
            // Overwrites any earlier AllData.csv in internal storage, and the file is left there
            // after zipping.
            File.WriteAllText(allDataFilePath, allDataAsCsv);

            // Entries keep their on-disk file names, so the database entry carries the name that
            // restore later matches against DatabaseFileName or LegacyDatabaseFileName.
            await ZipCatalogDatabase(new List<FileInfo>() { new FileInfo(CollectionKeeperProDatabase.DatabasePath), new FileInfo(allDataFilePath) }, destinationFilePath);
        }

        /// <summary>
        /// Opens the zip read-only and disposes the stream after the restore, whether it succeeded
        /// or threw.
        /// </summary>
        private async Task RestoreBackupFile(string sourceFilePath)
        {
            using Stream sourceFileStream = File.OpenRead(sourceFilePath);
            await RestoreBackupZipStream(sourceFileStream);
        }
        /// <summary>
        /// Throws if extraction or the test open fails. The live database is replaced only after
        /// the extracted copy opens and answers GetCatalogsAsync.
        /// </summary>
        private async Task RestoreBackupZipStream(Stream sourceStream)
        {
            // Restore to temp location first, test file, then copy over existing.
            //
            string tempLocation = Path.Combine(Constants.InternalFileStorageDirectory, "temp.db");

            try
            {
                await ExtractCatalogDatabaseFromZipStream(sourceStream, tempLocation);

                // Test
                //
                try
                {
                    // Opening the copy and listing its catalogs is the validity test. Any failure
                    // is wrapped with a corruption message before File.Copy can run.
                    using (var db = new CollectionKeeperProDatabase(tempLocation))
                        await db.GetCatalogsAsync();
                }
                catch (Exception ex)
                {
                    throw new Exception("Couldn't open backup file!  Corrupted?", ex);
                }

                // overwrite is true, so the live database file is replaced in place by the tested
                // copy.
                File.Copy(tempLocation, CollectionKeeperProDatabase.DatabasePath, true);
            }
            finally
            {
                try
                {
                    // temp.db is removed after success and after failure alike, and delete errors
                    // are ignored so the original exception, if any, propagates.
                    File.Delete(tempLocation);
                }
                catch { }
            }
        }

        /// <summary>
        /// Copies the first matching entry to localDestination and stops, so other entries such as
        /// AllData.csv are skipped. If no entry matches, nothing is written and the method returns
        /// normally.
        /// </summary>
        private async Task ExtractCatalogDatabaseFromZipStream(Stream zipStream, string localDestination)
        {
            try
            {
                using ZipArchive archive = new ZipArchive(zipStream);
                
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // ZipArchiveEntry.Name is the file name without its folder path, so a database
                    // stored in a subfolder of the zip is also found. Both the current and the
                    // legacy database file names are accepted.
                    if (entry.Name.ContainsAny(CollectionKeeperProDatabase.DatabaseFileName, CollectionKeeperProDatabase.LegacyDatabaseFileName))
                    {
                        using (Stream fileData = entry.Open())
                        {
                            using (Stream outputFileStream = File.OpenWrite(localDestination))
                            {
                                await fileData.CopyToAsync(outputFileStream);
                                // Flushes before returning, so the extracted bytes are written
                                // before the streams close and the file is test-opened.
                                await outputFileStream.FlushAsync();
                                return;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a stream that isn't a valid zip, is rethrown with a
                // generic message and the original exception as InnerException.
                throw new Exception("Error unzipping database file!", ex);
            }
        }
        /// <summary>
        /// Each source is read whole into memory and written as one entry named after the file. The
        /// archive is finished and the output file closed when it is disposed at the end of the
        /// method.
        /// </summary>
        private async Task ZipCatalogDatabase(List<FileInfo> sources, string destination)
        {
            using ZipArchive archive = new ZipArchive(File.Create(destination), ZipArchiveMode.Create);
            
            foreach (FileInfo source in sources)
            {
                // CreateEntry without a level uses the default compression.
                ZipArchiveEntry entry = archive.CreateEntry(source.Name);
                byte[] dataBlock = File.ReadAllBytes(source.FullName);
                using Stream entryStream = entry.Open();
                {
                    await entryStream.WriteAsync(dataBlock, 0, dataBlock.Length);
                }
            }
        }
        
        /// <summary>
        /// Runs a PKCE authorization-code flow that requests offline access. A random state value
        /// ties the redirect to this request, and the same pkce object is later used to exchange
        /// the code.
        /// </summary>
        private async void BtnSignIntoDropbox_Click(object sender, EventArgs e)
        {
            // The "N" format gives 32 hex digits with no hyphens, which makes a compact query
            // value.
            string oauth2State = Guid.NewGuid().ToString("N");

            PKCEOAuthFlow pkce = new PKCEOAuthFlow();


            // UWP opens the system browser and waits for a platform service to hand back the code.
            // Other platforms load the sign-in page in a pushed WebView and catch the redirect.
            if (Device.RuntimePlatform == Device.UWP)
            {
                try
                {
                    PleaseWait = true;

                    string redirectUri = "collectionkeeperpro://dropbox/";

                    var authorizeUri = pkce.GetAuthorizeUri(OAuthResponseType.Code,
                       Constants.DropBoxAppKey,
                       redirectUri,
                       oauth2State, tokenAccessType: TokenAccessType.Offline);

                    await Browser.OpenAsync(authorizeUri.AbsoluteUri);

                    // Waits until the platform service delivers the authorization code. A blank
                    // result skips the token exchange and the success message.
                    var dropboxCodeResult = await DependencyService.Get<IDropboxUWP>().GetDropboxCode();

                    if (!string.IsNullOrWhiteSpace(dropboxCodeResult))
                    {
                        await DropboxAuthorization.Stage2FlowAsync(dropboxCodeResult, pkce, redirectUri);

                        PleaseWait = false;
                        await DisplayAlert("Dropbox Login", $"Dropbox Login Successful!", "OK");
                    }
                }
                catch (Exception ex)
                {
                    await DisplayAlert("Error", "Dropbox login failed.  Please try again.", "OK");
                }
                finally
                {
                    PleaseWait = false;
                }
            }
            else
            {
                var authorizeUri = pkce.GetAuthorizeUri(OAuthResponseType.Code,
                       Constants.DropBoxAppKey,
                       Constants.DropBoxRedirectUri,
                       oauth2State, tokenAccessType: TokenAccessType.Offline);

                // The WebView starts at the authorize URI, and its Navigating handler watches for
                // the redirect.
                var webview = new WebView()
                {
                    Source = new UrlWebViewSource
                    {
                        Url = authorizeUri.AbsoluteUri
                    }
                };

                // Every navigation is inspected. Only one that starts with the redirect URI,
                // compared without regard to case, is handled, and all others load normally.
                webview.Navigating += async (s, e ) =>
                {
                    if (e.Url.StartsWith(Constants.DropBoxRedirectUri, StringComparison.OrdinalIgnoreCase))
                        {
                        // Canceling before the first await stops the WebView from loading the
                        // redirect URI.
                        e.Cancel = true;
                        try 
                        { 
                        Uri u = new Uri(e.Url);
                        // State is checked before the code. On a mismatch, the return still runs
                        // the finally, which pops the page without exchanging a code.
                        var state = HttpUtility.ParseQueryString(u.Query).Get("state");
                        if (state != oauth2State)
                            return;

                            // A redirect with no code (access denied) pops the page with no message.
                            var code = HttpUtility.ParseQueryString(u.Query).Get("code");
                            if (!string.IsNullOrWhiteSpace(code))
                            {
                                await DropboxAuthorization.Stage2FlowAsync(code, pkce, Constants.DropBoxRedirectUri);


                                await DisplayAlert("Dropbox Login", $"Dropbox Login Successful!", "OK");
                            }
                        }
                        catch (Exception ex)
                        {
                            await DisplayAlert("Error", "Dropbox login failed.  Please try again.", "OK");
                        }
                        finally
                        {
                            // Popping returns to the settings page on success and failure alike.
                            await Navigation.PopAsync();
                        }
                    }
                    
                    return;
                };
                var contentPage = new ContentPage()
                {
                    Content = webview
                };
                // PushAsync needs the settings page to be hosted in a navigation stack for the
                // pushed sign-in page to appear.
                await Navigation.PushAsync(contentPage);
            }
        }

        private void BtnSignOutOfDropbox_Click(object sender, EventArgs e)
        {
            // Clears the stored tokens, then shows the confirmation without awaiting it.
            DropboxAuthorization.ClearTokensInSettings();
            DisplayAlert("Dropbox Sign Out", $"Dropbox Sign Out Successful!", "OK");
        }

        private void CheckForUpdatesOnStart_Toggled(object sender, ToggledEventArgs e)
        {
            // Saved as soon as the switch changes, with no separate save step.
            UserSettings.DropboxCheckForUpdatesOnStart = CheckForUpdatesOnStart.IsToggled;
        }

        private async void BtnDatabaseMaintenance_Click(object sender, EventArgs e)
        {
            // UWP stops here before any database work starts.
            if (Device.RuntimePlatform == Device.UWP)
            {
                await DisplayAlert("Not Supported", "Database Maitenance is not supported on the Windows platform.  Please run maintenance on an Android or iOS device.", "OK");
                return;
            }

            // This dialog has only an OK button, so maintenance always proceeds once it is
            // dismissed.
            await DisplayAlert("Database Maintenance", "Database Maintenance rebuilds the local database which increases performance and reduces file size.  This may take a few minutes.", "OK");

            try
            {
                PleaseWait = true;

                // The vacuum runs on a connection that is disposed as soon as it finishes, before
                // the timestamp is updated.
                using (var db = new CollectionKeeperProDatabase())
                    await db.Vacuum();

                UserSettings.DatabaseLastUpdateTimestamp = DateTime.Now;

                await DisplayAlert("Maintenance Complete", $"Database Maintenance Complete!", "OK");
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", "Database Maintenance error.  Details: " + ex.Message, "OK");
            }
            finally
            {
                PleaseWait = false;
            }
        }

        private void BtnSubscriptionLearnMore_Click(object sender, EventArgs e)
        {
            // Opens the purchase help page in the browser without awaiting it.
            Browser.OpenAsync(Constants.HelpPagePurchase);
        }

        private void ColorTheme_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The tags were built with ThemeEnum.ToString(), so Enum.Parse can turn the selected
            // tag back into the matching value.
            UserSettings.ColorTheme = (ThemeEnum)Enum.Parse(typeof(ThemeEnum), (ColorTheme.SelectedItem as PickerOption).Tag);
        }

        private void ContinuousScan_Toggled(object sender, ToggledEventArgs e)
        {
            // Saved as soon as the switch changes, like CheckForUpdatesOnStart.
            UserSettings.ContinuousScan = ContinuousScan.IsToggled;
        }
    }
}
