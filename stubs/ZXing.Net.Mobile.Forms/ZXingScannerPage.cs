/*
 * Stand-in for the camera barcode scanner page: when it appears, its "camera" asks the console for
 * the code it sees and raises OnScanResult with a ZXing.Result of the ZXing.Net package.
 */
using System;
using Xamarin.Forms;

namespace ZXing.Mobile
{
    public class MobileBarcodeScanningOptions
    {
        public bool? TryHarder { get; set; }
    }
}

namespace ZXing.Net.Mobile.Forms
{
    public class ZXingScannerPage : ContentPage
    {
        public delegate void ScanResultDelegate(ZXing.Result result);
        public event ScanResultDelegate OnScanResult;
        public bool IsScanning { get; set; }

        public ZXingScannerPage(ZXing.Mobile.MobileBarcodeScanningOptions options = null)
        {
            Title = "Scan Barcode";
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            IsScanning = true;
            Device.BeginInvokeOnMainThread(() =>
            {
                Console.WriteLine("[camera] Barcode seen by the camera:");
                var code = Console.ReadLine()?.Trim() ?? "";
                if (IsScanning)
                    OnScanResult?.Invoke(new ZXing.Result(code, null, null, ZXing.BarcodeFormat.UPC_A));
            });
        }
    }
}
