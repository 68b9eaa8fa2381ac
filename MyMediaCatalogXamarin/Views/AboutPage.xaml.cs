/*
 * Shows what the app is, with a Learn More button that opens the About web page.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MyMediaCatalogXamarin.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AboutPage : ContentPage
    {
        public AboutPage()
        {
            InitializeComponent();
        }
    }
}
