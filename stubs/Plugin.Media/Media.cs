/*
 * Stand-in for the media plugin's gallery: it asks the console for an image path (empty = cancel)
 * and returns that file, scaled with SkiaSharp to the MaxWidthHeight that the options ask for.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using SkiaSharp;

namespace Plugin.Media.Abstractions
{
    public enum PhotoSize { Small, Medium, Large, Full, Custom, MaxWidthHeight }

    public class PickMediaOptions
    {
        public PhotoSize PhotoSize { get; set; }
        public int? MaxWidthHeight { get; set; }
        public int CompressionQuality { get; set; } = 100;
    }

    public class MediaFile : IDisposable
    {
        public MediaFile(string path) { Path = path; }
        public string Path { get; }
        public Stream GetStream() => File.OpenRead(Path);
        public Stream GetStreamWithImageRotatedForExternalStorage() => GetStream();
        public void Dispose() { }
    }
}

namespace Plugin.Media
{
    using Plugin.Media.Abstractions;

    public class MediaImplementation
    {
        public bool IsPickPhotoSupported => true;

        public Task<MediaFile> PickPhotoAsync(PickMediaOptions options = null)
        {
            Console.WriteLine("[gallery] Path of the photo to pick (empty = cancel):");
            var path = Console.ReadLine()?.Trim();
            return string.IsNullOrEmpty(path) ? Task.FromResult<MediaFile>(null) : Task.Run(() => Scale(path, options));
        }

        /// <summary>
        /// A copy of the photo whose longer side is at most MaxWidthHeight, encoded at the
        /// CompressionQuality; a photo already within that size is returned as it is.
        /// </summary>
        static MediaFile Scale(string path, PickMediaOptions options)
        {
            if (options?.PhotoSize != PhotoSize.MaxWidthHeight || !(options.MaxWidthHeight is int max))
                return new MediaFile(path);
            using var bitmap = SKBitmap.Decode(path) ?? throw new IOException("Not a photo: " + path);
            int longer = Math.Max(bitmap.Width, bitmap.Height);
            if (longer <= max)
                return new MediaFile(path);
            var size = new SKImageInfo(Math.Max(1, bitmap.Width * max / longer), Math.Max(1, bitmap.Height * max / longer));
            using var scaled = bitmap.Resize(size, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
            using var image = SKImage.FromBitmap(scaled);
            bool alpha = bitmap.AlphaType != SKAlphaType.Opaque;
            using var data = image.Encode(alpha ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, options.CompressionQuality);
            var copy = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + (alpha ? ".png" : ".jpg"));
            File.WriteAllBytes(copy, data.ToArray());
            return new MediaFile(copy);
        }
    }

    public static class CrossMedia
    {
        public static MediaImplementation Current { get; } = new MediaImplementation();
    }
}
