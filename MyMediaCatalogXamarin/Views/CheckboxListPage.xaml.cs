/*
 * Shows a caller's checkbox items in a list, flips an item's check on tap, and records whether the
 * page was closed through Save.
 */
using MyMediaCatalogXamarin.Models;
using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MyMediaCatalogXamarin.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CheckboxListPage : ContentPage
    {
        public ObservableCollection<CheckboxListItem> Items { get; set; }
        public bool IsSaveButtonClicked { get; set; } = false;

        public CheckboxListPage(ObservableCollection<CheckboxListItem> listItems)
        {
            InitializeComponent();
            // The passed items are bound directly, so tap toggles change the caller's objects in
            // place.
            MyListView.ItemsSource = listItems;
        }

        void Handle_ItemTapped(object sender, Xamarin.Forms.ItemTappedEventArgs e)
        {
            if (e.Item == null) return;
            (e.Item as CheckboxListItem).IsChecked = !(e.Item as CheckboxListItem).IsChecked;
        }

        private async void SaveButton_Clicked(object sender, EventArgs e)
        {
            // Set before popping so the flag is already true once the page leaves the navigation
            // stack.
            IsSaveButtonClicked = true;
            await Navigation.PopAsync();
        }
    }
}
