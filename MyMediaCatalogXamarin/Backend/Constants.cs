/*
 * Fixed names, web addresses and folders the app uses. PhoneHomeUrl is a setting: the platform
 * start code points it at the phone-home server, and while it is blank the embedded stack is kept.
 */
using System;
using System.IO;

namespace MyMediaCatalogXamarin.Backend
{
    public static class Constants
    {
        public const string DropboxBackupFileName = "MyMediaCatalogBackup.zip";
        public const string DefaultBackupFileName = "MyMediaCatalogBackup.zip";
        public const string AboutPage = "https://www.mymediacatalog.example/about";
        public const string HelpPageHome = "https://www.mymediacatalog.example/help";
        public const string HelpPagePurchase = "https://www.mymediacatalog.example/help/purchase";
        public const string DropBoxAppKey = "mymediacatalog-app";
        public const string DropBoxRedirectUri = "https://localhost/dropbox-redirect";

        public static string PhoneHomeUrl { get; set; }

        public static string InternalFileStorageDirectory
        {
            get
            {
                var dir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
                Directory.CreateDirectory(dir);
                return dir;
            }
        }
    }
}
