/*
 * Sets the About title and exposes a command that opens Constants.AboutPage in the browser through
 * Xamarin.Essentials.
 */
using System.Windows.Input;
using MyMediaCatalogXamarin.Backend;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace MyMediaCatalogXamarin.ViewModels
{
    public class AboutViewModel : BaseViewModel
    {
        public AboutViewModel()
        {
            Title = "About";
            OpenWebCommand = new Command(async () => await Browser.OpenAsync(Constants.AboutPage));
        }

        public ICommand OpenWebCommand { get; }
    }
}
