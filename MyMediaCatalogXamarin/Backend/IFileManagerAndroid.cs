/*
 * Android service that returns a file location in public external storage.
 */
namespace MyMediaCatalogXamarin.Backend
{
    public interface IFileManagerAndroid
    {
        string GetPublicExternalStorageFileLocation();
    }
}
