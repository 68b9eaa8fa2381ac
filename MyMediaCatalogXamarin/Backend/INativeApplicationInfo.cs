/*
 * Supplies the app's version number as a string from native platform code.
 */
namespace MyMediaCatalogXamarin.Backend
{
    public interface INativeApplicationInfo
    {
        string GetVersionNumber();
    }
}
