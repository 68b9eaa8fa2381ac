/*
 * Code-behind that loads the dark colour resource dictionary defined in the matching XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MyMediaCatalogXamarin.Themes
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DarkTheme : ResourceDictionary
    {
        public DarkTheme()
        {
            InitializeComponent();
        }
    }
}
