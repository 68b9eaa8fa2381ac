/*
 * Persists user preferences as strings in the Xamarin.Forms application properties dictionary and
 * exposes each one as a typed static property. Every getter goes through Get, which first seeds a
 * missing key from DefaultValues, and then parses the string into the property's type. Every
 * setter turns its value into a string with ToString and passes it to Set, which writes the entry
 * and asks the framework to save the properties. Application.Current must already exist before any
 * property is used, because both helpers read its Properties.
 */
using MyMediaCatalogXamarin.Themes;
using System;
using System.Collections.Generic;
using System.Globalization;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace MyMediaCatalogXamarin.Backend
{
    public static class UserSettings
    {
        /// <summary>
        /// These are the key strings each setting is stored under. If one changes, a value saved
        /// under the old key is no longer read, and the getter falls back to the default.
        /// </summary>
        private class Identifiers
        {
            public const string RegionDatabase = "regionDatabase";
            public const string ScanSource = "scanSource";
            public const string DropboxApiToken = "dropboxApiToken";
            public const string DropboxLatestContentHash = "dropboxLatestContentHash";
            public const string DropboxBackupFileTimestamp = "dropboxBackupFileTimestamp";
            public const string DropboxCheckForUpdatesOnStart = "dropboxCheckForUpdatesOnStart";
            public const string DropboxRefreshToken = "dropboxRefreshToken";
            public const string DropboxUserId = "dropboxUserId";
            public const string ScanCountDate = "scanCountDate";
            public const string ScanCountTotalToday = "scanCountTotalToday";
            public const string ScanCountTotalAllTime = "scanCountTotalAllTime";
            public const string PaidScansRemaining = "paidScansRemaining";
            public const string PaidScansExpirationTimestamp = "paidScansExpirationTimestamp";
            public const string DatabaseLastUpdateTimestamp = "databaseLastUpdateTimestamp";
            public const string LastDisplayedStartupMessageId = "lastDisplayedStartupMessageId";
            public const string ColorTheme = "colorTheme";
            public const string ContinuousScan = "continuousScan";
        }

        public const string LookupServiceAskMeTag = "askme";

        /// <summary>
        /// Maps each key to the string used when that key is not yet stored. Get copies the entry
        /// into the properties on first read, so each default must be text the matching getter can
        /// parse.
        /// </summary>
        private static Dictionary<string, string> DefaultValues { get; set; } = new Dictionary<string, string>
        {
            { Identifiers.RegionDatabase, "" },
            { Identifiers.ScanSource, LookupServiceAskMeTag },
            { Identifiers.DropboxApiToken, "" },
            { Identifiers.DropboxLatestContentHash, "" },
            { Identifiers.DropboxBackupFileTimestamp, DateTime.MinValue.ToString("o") },
            { Identifiers.DropboxCheckForUpdatesOnStart, false.ToString() },
            { Identifiers.DropboxRefreshToken, "" },
            { Identifiers.DropboxUserId, "" },
            { Identifiers.ScanCountDate, "" },
            { Identifiers.ScanCountTotalToday, "0" },
            { Identifiers.ScanCountTotalAllTime, "0" },
            { Identifiers.PaidScansRemaining, "0" },
            { Identifiers.PaidScansExpirationTimestamp, DateTime.MinValue.ToString() },
            { Identifiers.DatabaseLastUpdateTimestamp, DateTime.MinValue.ToString("o") },
            { Identifiers.LastDisplayedStartupMessageId, "0" },
            { Identifiers.ColorTheme, ThemeEnum.Default.ToString() },
            { Identifiers.ContinuousScan, false.ToString() },
        };

        public static string RegionDatabase { get => Get(Identifiers.RegionDatabase); set => Set(Identifiers.RegionDatabase, value); }
        public static string ScanSource { get => Get(Identifiers.ScanSource); set => Set(Identifiers.ScanSource, value); }
        public static string DropboxApiToken { get => Get(Identifiers.DropboxApiToken); set => Set(Identifiers.DropboxApiToken, value); }
        public static string DropboxLatestContentHash { get => Get(Identifiers.DropboxLatestContentHash); set => Set(Identifiers.DropboxLatestContentHash, value); }
        /// <summary>
        /// The value is saved in the round-trip ("o") form and read back with DateTime.Parse, so it
        /// keeps its precision and kind and reads the same in any culture.
        /// </summary>
        public static DateTime DropboxBackupFileTimestamp { get => DateTime.Parse(Get(Identifiers.DropboxBackupFileTimestamp), null, DateTimeStyles.RoundtripKind); set => Set(Identifiers.DropboxBackupFileTimestamp, value.ToString("o")); }
        public static bool DropboxCheckForUpdatesOnStart { get => bool.Parse(Get(Identifiers.DropboxCheckForUpdatesOnStart)); set => Set(Identifiers.DropboxCheckForUpdatesOnStart, value.ToString()); }
        public static string DropboxRefreshToken { get => Get(Identifiers.DropboxRefreshToken); set => Set(Identifiers.DropboxRefreshToken, value); }
        public static string DropboxUserId { get => Get(Identifiers.DropboxUserId); set => Set(Identifiers.DropboxUserId, value); }
        public static string ScanCountDate { get => Get(Identifiers.ScanCountDate); set => Set(Identifiers.ScanCountDate, value); }
        /// <summary>
        /// Stored as decimal text: setting 3 saves "3", and the getter parses it back with
        /// int.Parse, which throws on text that is not an integer.
        /// </summary>
        public static int ScanCountTotalToday { get => int.Parse(Get(Identifiers.ScanCountTotalToday)); set => Set(Identifiers.ScanCountTotalToday, value.ToString()); }
        public static int ScanCountTotalAllTime { get => int.Parse(Get(Identifiers.ScanCountTotalAllTime)); set => Set(Identifiers.ScanCountTotalAllTime, value.ToString()); }
        public static int PaidScansRemaining { get => int.Parse(Get(Identifiers.PaidScansRemaining)); set => Set(Identifiers.PaidScansRemaining, value.ToString()); }
        public static DateTime PaidScansExpirationTimestamp { get => DateTime.Parse(Get(Identifiers.PaidScansExpirationTimestamp)); set => Set(Identifiers.PaidScansExpirationTimestamp, value.ToString()); }
        public static DateTime DatabaseLastUpdateTimestamp { get => DateTime.Parse(Get(Identifiers.DatabaseLastUpdateTimestamp), null, DateTimeStyles.RoundtripKind); set => Set(Identifiers.DatabaseLastUpdateTimestamp, value.ToString("o")); }
        public static long LastDisplayedStartupMessageId { get => long.Parse(Get(Identifiers.LastDisplayedStartupMessageId)); set => Set(Identifiers.LastDisplayedStartupMessageId, value.ToString()); }
        /// <summary>
        /// Stored by the enum member name that ToString produces. Enum.Parse throws
        /// ArgumentException if the stored name no longer matches a ThemeEnum member.
        /// </summary>
        public static ThemeEnum ColorTheme { get => (ThemeEnum)Enum.Parse(typeof(ThemeEnum), Get(Identifiers.ColorTheme)); set => Set(Identifiers.ColorTheme, value.ToString()); }
        public static bool ContinuousScan { get => bool.Parse(Get(Identifiers.ContinuousScan)); set => Set(Identifiers.ContinuousScan, value.ToString()); }

        /// <summary>
        /// Returns the stored value as text. For an absent key it first writes the default, so
        /// later reads find it. A key with no DefaultValues entry makes the dictionary lookup throw
        /// KeyNotFoundException.
        /// </summary>
        private static string Get(string identifier)
        {
            if (!Application.Current.Properties.ContainsKey(identifier))
                Application.Current.Properties[identifier] = DefaultValues[identifier];

            return Application.Current.Properties[identifier].ToString();
        }

        /// <summary>
        /// Writes the value unless it is null, in which case the stored value stays as it was. The
        /// save request is issued in both cases.
        /// </summary>
        private static void Set(string identifier, string value)
        {
            if (value != null)
                Application.Current.Properties[identifier] = value;
            Application.Current.SavePropertiesAsync();
        }
    }
}
