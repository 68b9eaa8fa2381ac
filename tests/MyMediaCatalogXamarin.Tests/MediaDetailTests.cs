// Saves through the item detail page's own Save toolbar item: a new item goes into its catalog,
// an existing one is updated, and both send "Refresh-MediaList".
using System;
using System.IO;
using System.Linq;
using MyMediaCatalogXamarin.Backend;
using MyMediaCatalogXamarin.ViewModels;
using MyMediaCatalogXamarin.Views;
using Xamarin.Forms;
using Xunit;

namespace MyMediaCatalogXamarin.Tests
{
    /// <summary>
    /// Each Save builds a new App and navigation stack on the host platform, pushes the detail page
    /// and triggers its Save toolbar item. The database file lands in a new temp folder through
    /// InTempData.
    /// </summary>
    public class MediaDetailTests
    {
        /// <summary>Opens the page for the item in a fresh app, taps Save and returns the refresh messages.</summary>
        static int Save(Models.Media media, int catalogId, bool isNew)
        {
            // Init comes before any Xamarin.Forms object is created. A new App per call keeps
            // navigation from earlier tests out of this one.
            Host.HostPlatform.Init();
            var nav = new NavigationPage(new ContentPage());
            Application.Current = new App { MainPage = nav };
            var page = new MediaDetailPage(new MediaDetailViewModel(media, catalogId, isNew));
            // The push is not awaited; Pump runs the pending work so the page is shown before Save
            // is triggered.
            nav.PushAsync(page);
            Host.HostPlatform.Pump();
            int sent = 0;
            // A new object serves as the subscriber key, so Unsubscribe removes only this handler
            // even if the save throws.
            var me = new object();
            MessagingCenter.Subscribe<MediaDetailPage, Models.Media>(me, "Refresh-MediaList", (p, m) => sent++);
            try
            {
                ((IMenuItemController)page.ToolbarItems.Single(t => t.Text == "Save")).Activate();
                // Pump lets the save and its navigation finish before the count and the navigation
                // stack are read.
                Host.HostPlatform.Pump();
            }
            finally { MessagingCenter.Unsubscribe<MediaDetailPage, Models.Media>(me, "Refresh-MediaList"); }
            // Saving must pop the detail page back to the root.
            Assert.Same(nav.RootPage, nav.CurrentPage);
            return sent;
        }

        static void InTempData(Action test)
        {
            // The old value is restored even when the test fails, so later tests do not write into
            // this temp folder.
            var old = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("detail-test-").FullName);
            try { test(); }
            finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", old); }
        }

        [Fact]
        public void SavingNewItemPutsItInItsCatalog() => InTempData(() =>
        {
            int catalogId;
            // Each using block opens and disposes its own connection, and .Result blocks until the
            // insert has finished.
            using (var db = new CollectionKeeperProDatabase())
                catalogId = db.InsertCatalogAsync("Movies").Result;
            var media = new Models.Media { DisplayName = "Alien", Title = "Alien", MediaType = "Video" };
            Assert.Equal(1, Save(media, catalogId, true));
            using (var db = new CollectionKeeperProDatabase())
            {
                // Exactly one row must exist in the catalog after saving a new item.
                var row = Assert.Single(db.GetMediaListAsync(catalogId).Result);
                Assert.Equal("Alien", row.display_name);
                Assert.Equal("Video", row.media_type);
            }
        });

        [Fact]
        public void SavingExistingItemUpdatesIt() => InTempData(() =>
        {
            int catalogId, mediaId;
            using (var db = new CollectionKeeperProDatabase())
            {
                catalogId = db.InsertCatalogAsync("Books").Result;
                mediaId = db.InsertMediaAsync(new CollectionKeeperProDatabase.Media { display_name = "Dune", media_type = "Book" }, catalogId).Result;
            }
            Models.Media media;
            using (var db = new CollectionKeeperProDatabase())
                media = new Models.Media(db.GetMediaListAsync(catalogId).Result.Single(), catalogId);
            media.Author = "Frank Herbert";
            Assert.Equal(1, Save(media, catalogId, false));
            using (var db = new CollectionKeeperProDatabase())
            {
                // The one row the list returns must have the original media_id, which shows Save
                // updated the row and did not insert a second one.
                var row = Assert.Single(db.GetMediaListAsync().Result);
                Assert.Equal(mediaId, row.media_id);
                Assert.Equal("Frank Herbert", row.author);
            }
        });
    }
}
