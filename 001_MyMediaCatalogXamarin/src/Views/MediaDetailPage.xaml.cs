using MyMediaCatalogXamarin.ViewModels;
using Xamarin.Forms;

namespace MyMediaCatalogXamarin.Views
{
    public partial class MediaDetailPage : ContentPage
    {
        public MediaDetailPage(MediaDetailViewModel viewModel)
        {
            BindingContext = viewModel;
        }
    }
}
