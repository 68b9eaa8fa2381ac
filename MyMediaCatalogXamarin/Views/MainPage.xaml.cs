/*
 * Drives the side menu's effect on the main area. NavigateFromMenu builds one NavigationPage per
 * menu id on first use, caches it, shows it as the detail page and closes the flyout. The help
 * entry instead opens the help site in the browser. SetDetailPage lets another page replace the
 * detail page directly.
 */
using System.Collections.Generic;
using System.ComponentModel;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using MyMediaCatalogXamarin.Models;

namespace MyMediaCatalogXamarin.Views
{
    [DesignTimeVisible(false)]
    public partial class MainPage : MasterDetailPage
    {
        /// <summary>
        /// Keyed by MenuItemType value. A null value marks the help entry, which has no page of its
        /// own.
        /// </summary>
        Dictionary<int, NavigationPage> MenuPages = new Dictionary<int, NavigationPage>();

        public MainPage()
        {
            InitializeComponent();
        }

        public async System.Threading.Tasks.Task NavigateFromMenu(int id) // awaited in Test Drive
        {
            // The id must be one of the four handled MenuItemType values; any other adds no entry,
            // and the lookup below throws KeyNotFoundException.
            if (!MenuPages.ContainsKey(id)) //avoid creating a new page for which one page in memory will suffice
            {
                switch (id)
                {
                    case (int)MenuItemType.Catalogs:
                        MenuPages.Add(id, new NavigationPage(new CatalogsPage())); //t/f requires NavigationPage b/c has bool parameter in constructor
                        break;
                    case (int)MenuItemType.Settings:
                        MenuPages.Add(id, new NavigationPage(new SettingsPage()));
                        break;
                    case (int)MenuItemType.HelpPage:
                        // The null entry lets the lookup below succeed and sends the help choice
                        // to the browser branch.
                        MenuPages.Add(id, null); //need id to exist to set detail below
                        break;
                    case (int)MenuItemType.MakeQRCodeForWebsite:
                        MenuPages.Add(id, new NavigationPage(new AboutPage())); //dummy placeholder
                        break;
                }
            }

            NavigationPage page = MenuPages[id];

            // Choosing the item already shown matches neither branch, so nothing changes and the
            // menu stays open.
            if (page != null && Detail != page)
            {
                Detail = page;

                if (Device.RuntimePlatform == Device.Android)
                    await System.Threading.Tasks.Task.Delay(100); //only adding Delay seems to make Android menu update happen first

                //Otherwise, page listing won't always appear correctly for them right away.

                IsPresented = false;
            }
            else if (id == (int)MenuItemType.HelpPage)
            {
                // The flyout closes only after the browser call has completed.
                await Browser.OpenAsync(Backend.Constants.HelpPageHome); //wait for execution before setting IsPresented to false

                //manage Menu flyout
                IsPresented = false;
            }
        }

        //needed within CatalogsPage.xaml.cs
        public void SetDetailPage(Page page)
        {
            Detail = page;
        }

        #region ScreenNomenclature

        //Recall: onAppearing happens both where screen and overlap area of screen and flyout
        protected override async void OnAppearing()
        {
            // Runs on every appearance, so any page pushed on Android is popped before the base
            // handler runs.
            if (Device.RuntimePlatform == Device.Android)
            {
                //Remove any MediaPage(of any catalog) from end of Navigation Stack that is blocking MainPage from being detail page
                await Navigation.PopToRootAsync();
            }

            base.OnAppearing();
        }

        #endregion
    }
}
