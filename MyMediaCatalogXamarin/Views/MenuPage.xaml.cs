/*
 * The flyout menu of MainPage. Choosing an entry asks MainPage to show that entry's page.
 */
using System.Collections.Generic;
using MyMediaCatalogXamarin.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MyMediaCatalogXamarin.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MenuPage : ContentPage
    {
        /// <summary>
        /// Looked up on every tap, so it follows the current main page; it is null when that page
        /// is not a MainPage.
        /// </summary>
        MainPage RootPage { get => Application.Current.MainPage as MainPage; }

        public MenuPage()
        {
            InitializeComponent();

            // Each entry's Id, cast to int, is what NavigateFromMenu receives; Title is only the
            // text shown. The About entry carries MakeQRCodeForWebsite.
            ListViewMenu.ItemsSource = new List<HomeMenuItem>
            {
                new HomeMenuItem { Id = MenuItemType.Catalogs, Title = "Catalogs" },
                new HomeMenuItem { Id = MenuItemType.Settings, Title = "Settings" },
                new HomeMenuItem { Id = MenuItemType.HelpPage, Title = "Help" },
                new HomeMenuItem { Id = MenuItemType.MakeQRCodeForWebsite, Title = "About" },
            };

            ListViewMenu.ItemTapped += async (sender, e) =>
            {
                // The tapped row's item is cast to HomeMenuItem, so the list must hold only that
                // type.
                await RootPage.NavigateFromMenu((int)((HomeMenuItem)e.Item).Id);
            };
        }
    }
}
