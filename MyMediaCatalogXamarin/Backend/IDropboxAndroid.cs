/*
 * Android browser control for sign-in: checks for an installed browser, opens a URL and closes it.
 */
namespace MyMediaCatalogXamarin.Backend
{
    public interface IDropboxAndroid
    {
        bool IsBrowserInstalled();
        void OpenBrowser(string url);
        void CloseBrowser();
    }
}
