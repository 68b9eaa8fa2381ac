/*
 * UWP file service that saves CSV text and loads files as text or bytes, limited by file type
 * filters. It also copies backup files to and from an external location asynchronously.
 */
using System.Threading.Tasks;

namespace MyMediaCatalogXamarin.Backend
{
    public interface IFileManagerUWP
    {
        Task<string> SaveCsvFile(string data);
        Task<string> LoadFileAsString(params string[] fileTypeFilters);
        Task<byte[]> LoadFileAsByteArray(params string[] fileTypeFilters);
        Task<bool> SaveBackupFileToExternalLocation(string localStorageFileName);
        Task<string> CopyBackupFileFromExternalLocation();
    }
}
