/*
 * Code-behind that loads the light colour resource dictionary defined in the matching XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MyMediaCatalogXamarin.Themes
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LightTheme : ResourceDictionary
    {
        public LightTheme()
        {
            InitializeComponent();
        }
    }
}
