/*
 * Gets a Dropbox code string asynchronously through UWP-specific platform code.
 */
using System.Threading.Tasks;

namespace MyMediaCatalogXamarin.Backend
{
    public interface IDropboxUWP
    { 
        Task<string> GetDropboxCode();
    }
}
