// Runs the text host on typed scripts (HostScript) against the lookup server, one test per path
// a user takes: start and menu, keyword and UPC lookups, Dropbox sign-in/backup/sync, catalog export and delete,
// a catalog image from the gallery.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SkiaSharp;
using Xunit;
using static MyMediaCatalogXamarin.Tests.HostScript;

namespace MyMediaCatalogXamarin.Tests
{
    /// <summary>
    /// Each test drives one or two host starts through HostScript.Run with a new temp data folder,
    /// then reads the returned transcript by cutting it at the echoed "$ command" lines or at the
    /// last "--- page ---" listing. The tests run one at a time, so HostScript.Output always
    /// belongs to the run in progress.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Regex.Escape keeps markers such as "[item]" literal, so the brackets do not form a
        /// character class that would match single letters; the result is the number of
        /// non-overlapping occurrences.
        /// </summary>
        static int Count(string text, string what) => Regex.Matches(text, Regex.Escape(what)).Count;

        /// <summary>Steps that dismiss the first start's message and add a catalog on the Catalogs page.</summary>
        static readonly string[] AddCatalog = { "OK", "tap Add", "Music" };

        /// <summary>Taps the modify button of the first catalog tile, from the last show.</summary>
        static string TapTileButton() =>
            "tap " + LastShow(Output.ToString()).Split('\n').First(l => l.Contains("[button] [icon")).Trim().Split('.')[0];

        /// <summary>
        /// Two starts share one data folder. The first must show the welcome alert exactly once,
        /// and its "More Details" choice must open the followup URL. The second start must open on
        /// the Catalogs page with no welcome text.
        /// </summary>
        [Fact]
        public void StartShowsTheMessageOnceAndMenuOpensAboutAndHelp()
        {
            var data = Temp("job-start-");
            // The first step answers the welcome alert, whose choices the host prints numbered,
            // such as "1) More Details".
            var first = Run(data, Temp("job-dbx-"), "More Details", "menu About", "show", "tap Learn More", "menu Help");
            Assert.Equal(1, Count(first, "[alert] Welcome to the local lookup server"));
            Assert.Contains("1) More Details", first);
            Assert.Contains("[browser] " + Base + "/news", first);
            // The cut starts at the echoed command, so the About checks only see what was printed
            // after it.
            var about = first.Substring(first.IndexOf("$ menu About"));
            Assert.Contains("(page: About)", about);
            Assert.Contains("[button] Learn More", about);
            // Index 1 is the line right after the echoed "$ tap Learn More", so the tap itself
            // must print the browser line.
            var learn = about.Substring(about.IndexOf("$ tap Learn More")).Split('\n')[1];
            Assert.Matches(@"^\[browser\] https?://\S+/about", learn);
            var help = first.Substring(first.IndexOf("$ menu Help")).Split('\n')[1];
            Assert.Matches(@"^\[browser\] https?://\S+/help", help);

            // A new Dropbox folder but the same data folder, so any record of the message having
            // been shown must come from the first start.
            var second = Run(data, Temp("job-dbx-"), "show");
            Assert.DoesNotContain("Welcome to the local lookup server", second);
            Assert.Contains("--- Catalogs ---", second);
        }

        /// <summary>
        /// A keyword search leads to a pick list. A typed UPC opens the detail page filled from the
        /// lookup, and saving it adds only that item to Music.
        /// </summary>
        [Fact]
        public void KeywordGivesPickListAndTypedUpcOpensTheItemToSave()
        {
            // The AddCatalog steps run first; the array is object[] because Run also takes Func
            // steps.
            var text = Run(Temp("job-lookup-"), Temp("job-dbx-"), AddCatalog.Concat(new object[]
            {
                "tap Music",
                "search 3",                          // the search button before any text restores the list
                "tap Add", "Local Lookup", "Search by Keyword", "harbor",
                "show",
                "menu Catalogs", "tap Music",        // leaves the pick list (saving from it keeps its title)
                "tap Add", "Local Lookup", "Search By UPC/Barcode", "077777000052",
                "show",
                "tap Save",
                "show",
            }).ToArray());
            Assert.Contains("[action sheet] Select Lookup Service", text);
            Assert.Contains("[action sheet] Add New Item", text);
            // The first "$ show" is the one after the keyword. The cut ends at "$ menu Catalogs",
            // so only the pick list is checked.
            var pick = text.Substring(text.IndexOf("$ show"));
            pick = pick.Substring(0, pick.IndexOf("$ menu Catalogs"));
            Assert.Contains("--- Select New Item ---", pick);
            // The message argument prints the cut text if fewer than three items are listed.
            Assert.True(Count(pick, "[item]") >= 3, pick);
            Assert.Contains("The Silent Harbor", pick);
            Assert.Contains("Harbor Songs", pick);
            Assert.Contains("(page: Clara Voss - Midnight Piano)", text);
            // This window runs from the detail page listing to the Save tap, so the entries
            // checked are the ones the UPC lookup filled in before saving.
            var detail = text.Substring(text.IndexOf("--- Clara Voss - Midnight Piano ---"));
            detail = detail.Substring(0, detail.IndexOf("$ tap Save"));
            Assert.Contains("[entry] Midnight Piano", detail);
            Assert.Contains("[entry] 077777000052", detail);
            Assert.Contains("[entry] Jazz", detail);
            var list = LastShow(text);
            Assert.StartsWith("--- Music ---", list);
            Assert.Contains("[item] Clara Voss - Midnight Piano", list);
            // No "Harbor" in the final Music list shows that leaving the pick list saved none of
            // the keyword hits.
            Assert.DoesNotContain("Harbor", list);
        }

        /// <summary>
        /// The first start signs in through a scripted redirect, backs up to the Dropbox folder and
        /// turns on startup sync. A start under another culture must not offer that same backup.
        /// After the backup files are dated an hour ahead, a third start must offer the update.
        /// </summary>
        [Fact]
        public void DropboxSignInBackupThenStartupSyncOffersOnlyANewerBackup()
        {
            var (data, dropbox) = (Temp("job-sync-"), Temp("job-dbx-"));
            // Returns the state value of the last URL printed with one, so the scripted redirect
            // sends back the value the sign-in page gave.
            string State() => Regex.Matches(Output.ToString(), @"[?&]state=([0-9A-Za-z]+)").Last().Groups[1].Value;
            string Switch() // the switch after the "Sync Database On Startup" label, from the last show
            {
                // If the label is missing, FindIndex gives -1 and Skip(-1) skips nothing, so the
                // first switch on the page would be toggled.
                var lines = LastShow(Output.ToString()).Split('\n');
                int i = Array.FindIndex(lines, l => l.Contains("[label] Sync Database On Startup"));
                return "toggle " + lines.Skip(i).First(l => l.Contains("[switch]")).Trim().Split('.')[0];
            }
            // Both cultures are set so that threads started by the app also format with en-US. The
            // old culture is kept for the finally block.
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("en-US");
            try
            {
                var first = Run(data, dropbox,
                    "OK",                                // the first start's message
                    "menu Settings",
                    "tap Sign In",
                    "show",
                    (Func<string>)(() => $"go https://localhost/dropbox-redirect?state={State()}&code=abc"),
                    "",                                  // OK on the login alert
                    "tap Backup", "Cloud",
                    "",                                  // OK on the backup alert
                    "show",
                    (Func<string>)Switch,
                    "show");
                Assert.Contains("[web view] ", first);
                Assert.Contains("Dropbox Login Successful!", first);
                Assert.Contains("Database Backup Complete to Dropbox!", first);
                // After the toggle, the switch printed under the label must read "on".
                Assert.Matches(@"Sync Database On Startup\s*\n\s*\d+\. \[switch\] on", LastShow(first));
                CultureInfo.CurrentCulture = CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");   // the region changed
                Assert.DoesNotContain("[alert]", Run(data, dropbox, "show"));   // the backup just made is not newer
            }
            finally
            {
                // DefaultThreadCurrentCulture goes back to null so later tests get the system
                // default again.
                CultureInfo.CurrentCulture = culture;
                CultureInfo.DefaultThreadCurrentCulture = null;
            }
            // Moving every backup file's write time an hour into the future makes the Dropbox copy
            // newer than the local database.
            var backups = Directory.GetFiles(dropbox, "*", SearchOption.AllDirectories);
            Assert.NotEmpty(backups);
            foreach (var f in backups)
                File.SetLastWriteTimeUtc(f, DateTime.UtcNow.AddHours(1));

            // "No" declines the update alert, so the local data is left as it was.
            var second = Run(data, dropbox, "No", "show");
            Assert.Contains("[alert] Catalog Update Available", second);
            Assert.DoesNotContain("Sync Conflict", second);
            Assert.DoesNotContain("[alert] Dropbox Login", second);
        }

        /// <summary>
        /// A blank 600x400 PNG picked from the gallery must be stored at 250x166. The width scales
        /// to 250, and the height is 400 × 250 / 600 = 166.67, truncated to 166.
        /// </summary>
        [Fact]
        public void GalleryImageIsStoredScaledToTheTileSize()
        {
            var data = Temp("job-image-");
            var photo = Path.Combine(data, "photo.png");
            using (var bitmap = new SKBitmap(600, 400))
            using (var png = bitmap.Encode(SKEncodedImageFormat.Png, 100))
                File.WriteAllBytes(photo, png.ToArray());
            // The steps list the catalogs, tap the tile's modify button, choose Change Image and
            // Gallery, then type the photo path as the picker's answer.
            var text = Run(data, Temp("job-dbx-"), AddCatalog.Concat(new object[]
                { "show", (Func<string>)TapTileButton, "Change Image", "Choose from Gallery", photo }).ToArray());
            Assert.DoesNotContain("Error changing image!", text);
            // Single needs exactly one .db3 file under the data folder; the photo sits there too
            // but is a .png.
            using var db = new SQLite.SQLiteConnection(Directory.GetFiles(data, "*.db3", SearchOption.AllDirectories).Single());
            using var stored = SKBitmap.Decode(db.ExecuteScalar<byte[]>("select catalog_image from catalog"));
            Assert.Equal((250, 166), (stored.Width, stored.Height));
        }

        /// <summary>
        /// The catalog gets one item through a UPC lookup. It is then exported to a local CSV and
        /// deleted from the Catalogs page.
        /// </summary>
        [Fact]
        public void ExportCsvLocallyThenDeleteTheCatalog()
        {
            var data = Temp("job-modify-");
            // "y" answers the export's question, and the next empty line dismisses the done alert.
            // After a new show, TapTileButton reads the tile again for the delete.
            var text = Run(data, Temp("job-dbx-"), AddCatalog.Concat(new object[]
            {
                "tap Music", "tap Add", "Local Lookup", "Search By UPC/Barcode", "077777000052", "tap Save",
                "menu Catalogs",
                "show",
                (Func<string>)TapTileButton, "Export", "Local", "y",
                "",                                  // OK on the done alert
                "show", (Func<string>)TapTileButton, "Delete", "Yes",
                "show",
            }).ToArray());
            // The tile's count shows that the saved item reached the catalog before the export.
            Assert.Contains("[item] Music | 1 item", text);
            Assert.Contains("[action sheet] Modify Catalog", text);
            Assert.Contains("Export complete to [", text);
            // The local export must leave exactly one .csv anywhere under the data folder.
            var csv = Directory.GetFiles(data, "*.csv", SearchOption.AllDirectories);
            Assert.Single(csv);
            var content = File.ReadAllText(csv[0]);
            Assert.Contains("Midnight Piano", content);
            Assert.Contains("077777000052", content);
            Assert.Contains("[alert] Delete Catalog", text);
            // The last listing comes after "Yes" on the delete alert and must be the Catalogs page
            // without the Music tile.
            var last = LastShow(text);
            Assert.StartsWith("--- Catalogs ---", last);
            Assert.DoesNotContain("[item] Music", last);
        }
    }
}
