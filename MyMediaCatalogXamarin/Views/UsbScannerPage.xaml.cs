/*
 * Collects barcodes entered into a text box, which is how a USB scanner typing like a keyboard
 * delivers them. Each press of return adds the box's text to ScannedBarcodes, clears the box and
 * refreshes the count label. Focus is pushed back to the box when the page appears or the label
 * gains focus, and Done closes the modal page.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

using MyMediaCatalogXamarin.Backend;

using Xamarin.Forms.Xaml;

namespace MyMediaCatalogXamarin.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UsbScannerPage : ContentPage
    {
        /// <summary>
        /// With a count of 1 this reads "Scanned 1 barcode!", and with 0 or 3 it reads "Scanned 0
        /// barcodes!" or "Scanned 3 barcodes!".
        /// </summary>
        public string TotalBarcodes { get => $"Scanned {ScannedBarcodes.Count} barcode{(ScannedBarcodes.Count == 1 ? "" : "s")}!"; }
        public List<string> ScannedBarcodes { get; set; } = new List<string>();

        public UsbScannerPage()
        {
            InitializeComponent();            
            statusLabel.Text = TotalBarcodes;
            barcodeBox.ReturnCommand = new Command(x => {
                ScannedBarcodes.Add(barcodeBox.Text);
                // Clearing the box means the next scan is not appended to the text of the previous
                // one.
                barcodeBox.Text = "";
                statusLabel.Text = TotalBarcodes;
            });
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            barcodeBox.Focus();
        }

        async private void Button_Clicked(object sender, EventArgs e)
        {
            // The page must have been pushed modally for this pop to close it.
            await Navigation.PopModalAsync();
        }

        private void statusLabel_Focused(object sender, FocusEventArgs e)
        {
            barcodeBox.Focus();
        }
    }
}
