/*
 * Runs app startup in a fixed order. The constructor builds the main page, and OnStart picks the
 * light or dark theme, then parses the embedded default service JSON and awaits the phone-home
 * request. Only after that does it set up the HTTP client from phone-home data, so the web service
 * URLs come from the latest stack details. It may then show the startup notice, and finally
 * compares the Dropbox backup time with the stored backup and local-change times to suggest a
 * restore or a backup.
 */
using System;
using System.IO;
using System.Reflection;
using Xamarin.Forms;

using MyMediaCatalogXamarin.Backend;
using MyMediaCatalogXamarin.Themes;
using MyMediaCatalogXamarin.Views;

namespace MyMediaCatalogXamarin
{
	public partial class App : Application
	{
		/// <summary>
		/// The direct cast throws InvalidCastException if Application.Current.MainPage is ever
		/// replaced with a page that is not a MainPage.
		/// </summary>
		private MainPage MyMainPage => (MainPage)Application.Current.MainPage;

		public App()
		{
			InitializeComponent();
			MainPage = new MainPage();
		}

		/// <summary>
		/// Every step is awaited in turn, so the dialogs appear one after another. Because the
		/// method is async void, an exception thrown outside the Dropbox try block is not returned
		/// to any caller.
		/// </summary>
		protected override async void OnStart()
		{
			// Determine if we should use Light or Dark theme...
			var ColorTheme = UserSettings.ColorTheme;
			// Default follows the OS setting, and only an explicit OS Dark request gives the dark
			// theme. Unspecified or Light gives Light.
			if (ColorTheme == ThemeEnum.Default)
			{
				ColorTheme = Application.Current.RequestedTheme == OSAppTheme.Dark ? ThemeEnum.Dark : ThemeEnum.Light;
			}

			// Set the page theme based on user preferences...
			Application.Current.Resources.MergedDictionaries.Clear();
			// The Clear above also removes the LightTheme merged in App.xaml, so exactly one theme
			// dictionary is active afterwards.
			if (ColorTheme == ThemeEnum.Dark)
			{
				Application.Current.Resources.MergedDictionaries.Add(new DarkTheme());
			}
			else
			{
				Application.Current.Resources.MergedDictionaries.Add(new LightTheme());
			}

			// Set the default service stack to be used until the phone-home JSON is retrieved...
			var assembly = typeof(MainPage).GetTypeInfo().Assembly;
			// If no embedded resource has this exact name, the stream is null and the StreamReader
			// constructor throws ArgumentNullException.
			Stream stream = assembly.GetManifestResourceStream("MyMediaCatalogXamarin.phonehome-default.json");
			using (StreamReader reader = new StreamReader(stream))
			{
				StartupPhoneHome.ParseServicesJson(reader.ReadToEnd());
			}
			
			// Phone home to see if it's time to check for a new stack...
			await StartupPhoneHome.GetStartupPhoneHomeResponse();

			// Sets up all the URLs for the web services after we have the stack details from phone-home...
			HttpHelpers.InitializeClientFromPhoneHomeData();

			// Check if there is a startup message and display it if needed...
			StartupMessage msgDetails = StartupPhoneHome.Response.StartupMessage;
			// A null Platform makes the comparison null == true, which is false, so the notice is
			// skipped. With ShowAlways false, the notice is also skipped once its MessageId equals
			// the stored id.
			if (!string.IsNullOrWhiteSpace(msgDetails.MessageContents) &&
				msgDetails.Platform?.ContainsAnyCaseInsensitive(new string[] { "all", Device.RuntimePlatform }) == true &&
				(msgDetails.ShowAlways == true || msgDetails.MessageId != UserSettings.LastDisplayedStartupMessageId))
			{
				if (String.IsNullOrWhiteSpace(msgDetails.FollowupUrl))
				{
					await MyMainPage.DisplayAlert(msgDetails.MessageTitle, msgDetails.MessageContents, "OK");
				}
				else
				{
					// This returns true only when the user taps "More Details".
					if (await MyMainPage.DisplayAlert(msgDetails.MessageTitle, msgDetails.MessageContents, "More Details", "OK"))
					{
						await Xamarin.Essentials.Browser.OpenAsync(msgDetails.FollowupUrl);
					}
				}
				// The id is saved after the notice is shown, which is what stops a one-time notice
				// from appearing again.
				UserSettings.LastDisplayedStartupMessageId = msgDetails.MessageId;
			}

			// Check Dropbox for a newer version of the catalog...
			if (UserSettings.DropboxCheckForUpdatesOnStart)
			{
				try
				{
					DateTime? lastModified = await DropboxUtilities.GetFileModifiedTime(Constants.DropboxBackupFileName);
					if (lastModified == DateTime.MaxValue)
					{
						await MyMainPage.DisplayAlert("Dropbox Login", "Cannot check database sync with Dropbox because login details were not available.  Please login to Dropbox via the Settings page.", "OK");
					}
					else if (lastModified > UserSettings.DropboxBackupFileTimestamp && UserSettings.DatabaseLastUpdateTimestamp > UserSettings.DropboxBackupFileTimestamp)
					{
						// Both sides have changed since the last backup. For example, with a
						// backup at 10:00, a Dropbox file at 11:00 and local edits at 10:30, the
						// user sees this conflict.
						await MyMainPage.DisplayAlert("Sync Conflict", "A newer version of your Catalog database was found on Dropbox, but you have local database changes as well...", "OK");

						string action = await this.MainPage.DisplayActionSheet("What do you want to do?", "Cancel", null, "Restore Dropbox Version", "Backup Local Version", "Do Nothing");
						// A dismissed sheet gives null, which the ?. check handles. "Cancel" and
						// "Do Nothing" leave the page unchanged.
						if (action?.Contains("Restore") == true)
						{
							MyMainPage.SetDetailPage(new NavigationPage(new SettingsPage(SettingsPage.StartActions.Restore)));
						}
						else if (action?.Contains("Backup") == true)
						{
							MyMainPage.SetDetailPage(new NavigationPage(new SettingsPage(SettingsPage.StartActions.Backup)));
						}
					}
					else if (lastModified > UserSettings.DropboxBackupFileTimestamp)
					{
						bool answer = await MyMainPage.DisplayAlert("Catalog Update Available", "A newer version of your Catalog database was found on Dropbox.  Do you want to restore it?", "Yes", "No");
						if (answer)
						{
							MyMainPage.SetDetailPage(new NavigationPage(new SettingsPage(SettingsPage.StartActions.Restore)));
						}
					}
					else if (UserSettings.DatabaseLastUpdateTimestamp > lastModified)
					{
						// If lastModified is null, every comparison above is false and no prompt
						// is shown.
						bool answer = await MyMainPage.DisplayAlert("Backup Required", "Your local database is newer than your Dropbox backup.  Do you want to do a Dropbox backup now?", "Yes", "No");
						if (answer)
						{
							MyMainPage.SetDetailPage(new NavigationPage(new SettingsPage(SettingsPage.StartActions.Backup)));
						}
					}
				}
				catch (Exception ex)
				{
					await MyMainPage.DisplayAlert("Dropbox Sync Error", "Unable to check Dropbox for new Catalog version: " + ex.Message, "OK");
				}
			}
		}

		/// <summary>
		/// Left empty, so nothing runs on sleep or resume. The theme and Dropbox checks run only in
		/// OnStart.
		/// </summary>
		protected override void OnSleep()
		{
		}

		protected override void OnResume()
		{
		}
	}
}
