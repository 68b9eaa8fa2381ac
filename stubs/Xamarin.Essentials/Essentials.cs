/*
 * Stand-in for the Xamarin.Essentials device APIs the app calls, for running off-device in the
 * text host: the browser prints the address it opens, permissions are asked on the console (y/n),
 * sharing prints the file and its content type, and FileSystem.CacheDirectory is a real folder.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Browser
    {
        public static Task OpenAsync(string uri)
        {
            Console.WriteLine("[browser] " + uri);
            return Task.CompletedTask;
        }
    }

    public enum PermissionStatus { Unknown, Denied, Disabled, Granted, Restricted }

    public static class Permissions
    {
        public abstract class BasePermission { }
        public class StorageWrite : BasePermission { }

        /// <summary>
        /// One status is shared by every permission type, whereas Xamarin.Essentials checks each
        /// permission separately on the device. Until the first request, every check reports
        /// Unknown.
        /// </summary>
        static PermissionStatus? _granted;

        public static Task<PermissionStatus> CheckStatusAsync<T>() where T : BasePermission, new()
        {
            return Task.FromResult(_granted ?? PermissionStatus.Unknown);
        }

        public static Task<PermissionStatus> RequestAsync<T>() where T : BasePermission, new()
        {
            Console.WriteLine($"[permission] Allow {typeof(T).Name}? (y/n)");
            var answer = Console.ReadLine()?.Trim().ToLowerInvariant();
            _granted = answer == "y" || answer == "yes" ? PermissionStatus.Granted : PermissionStatus.Denied;
            return Task.FromResult(_granted.Value);
        }
    }

    public static class FileSystem
    {
        public static string CacheDirectory
        {
            get
            {
                var dir = Path.Combine(Path.GetTempPath(), "mymediacatalog-cache");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }
    }

    public class ShareFile
    {
        public ShareFile(string fullPath, string contentType)
        {
            FullPath = fullPath;
            ContentType = contentType;
        }
        public string FullPath { get; }
        public string ContentType { get; }
    }

    public class ShareFileRequest
    {
        public string Title { get; set; }
        public ShareFile File { get; set; }
    }

    public static class Share
    {
        public static Task RequestAsync(ShareFileRequest request)
        {
            Console.WriteLine($"[share] {request.Title}: {request.File.FullPath} ({request.File.ContentType})");
            return Task.CompletedTask;
        }
    }
}
