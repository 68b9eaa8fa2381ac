/*
 * Platform-specific service that asynchronously turns full-size photo bytes into resized image
 * bytes.
 */
using System.Threading.Tasks;

namespace MyMediaCatalogXamarin.Backend
{
    public interface IPhotoUtilities
    {
       Task<byte[]> ResizePhoto(byte[] fullSize);
    }
}
