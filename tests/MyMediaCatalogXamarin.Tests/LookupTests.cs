// The start path's service stacks and item lookups, through the app's own code, against the lookup
// server (stubs/LookupServer) that HostScript runs in this process.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MyMediaCatalogXamarin.Backend;
using Xunit;
using static MyMediaCatalogXamarin.Tests.HostScript;
using static MyMediaCatalogXamarin.Backend.ItemDetailGatherer;

namespace MyMediaCatalogXamarin.Tests
{
    /// <summary>
    /// These tests call the backend directly rather than the host. StartupPhoneHome.Response is
    /// static and shared, so each test first loads the served stack through Served.
    /// </summary>
    public class LookupTests
    {
        static async Task Served()
        {
            // Reading Base runs HostScript's static initializer, which starts the lookup server on
            // first use.
            Constants.PhoneHomeUrl = Base + "/phonehome";
            await StartupPhoneHome.GetStartupPhoneHomeResponse();
        }

        /// <summary>
        /// service is an index into the LookupServices of whatever phone-home response is current,
        /// so Find relies on Served having run first.
        /// </summary>
        static Task<List<CollectionKeeperProDatabase.Media>> Find(int service, string what, SearchType how, string type = null) =>
            GatherDetails(what, how, StartupPhoneHome.Response.LookupServices[service], type);

        /// <summary>
        /// The embedded default stack is parsed first. A phone-home request that fails must keep
        /// it, and a successful request must replace it.
        /// </summary>
        [Fact]
        public async Task StartParsesEmbeddedStackThenTakesServedOne()
        {
            using (var r = new StreamReader(typeof(App).Assembly.GetManifestResourceStream("MyMediaCatalogXamarin.phonehome-default.json")))
                StartupPhoneHome.ParseServicesJson(r.ReadToEnd());
            var d = StartupPhoneHome.Response;
            Assert.Equal(0, d.StartupMessage.MessageId);
            Assert.Equal(new[] { "local", "bytype" }, d.LookupServices.Select(s => s.ServiceShortName));
            Assert.StartsWith("http://localhost:5080/", d.LookupServices[1].KeywordServiceUrl.Url);

            // FreePort returns a port it has just released, so the request has nothing to connect
            // to.
            Constants.PhoneHomeUrl = $"http://localhost:{FreePort()}/phonehome"; // nothing listens there
            await StartupPhoneHome.GetStartupPhoneHomeResponse();
            // Assert.Same requires the very same object, so the failed request must not build a
            // new or partial response.
            Assert.Same(d, StartupPhoneHome.Response);

            await Served();
            var s = StartupPhoneHome.Response.StartupMessage;
            Assert.NotEqual(0, s.MessageId);
            Assert.Equal("Welcome to the local lookup server", s.MessageTitle);
            Assert.Equal(Base + "/news", s.FollowupUrl);
            Assert.StartsWith(Base + "/", StartupPhoneHome.Response.LookupServices[1].KeywordServiceUrl.Url);
        }

        [Fact]
        public async Task UpcGivesOneHitOrNone()
        {
            await Served();
            // Assert.Single fails on zero or several hits and otherwise returns the one hit for
            // the field checks.
            var hit = Assert.Single(await Find(0, "077777000014", SearchType.Upc));
            Assert.Equal(("Tales from the Harbor by M. L. Carter", "Book", "077777000014", "2008"), (hit.display_name, hit.media_type, hit.barcode, hit.release_date));
            Assert.Equal(Base + "/cover.png", hit.image_hyperlink);
            Assert.Empty(await Find(0, "000000000000", SearchType.Upc));
        }

        [Fact]
        public async Task KeywordGivesSeveralOneOrNoHits()
        {
            await Served();
            Assert.Equal(new[] { "The Silent Harbor", "Harbor Patrol: Season One", "Tales from the Harbor by M. L. Carter", "The Tide Lines - Harbor Songs" },
                (await Find(0, "harbor", SearchType.Keyword)).Select(h => h.display_name));
            // "+" joins the keywords in the query text; the check needs exactly one hit.
            Assert.Equal("PC", Assert.Single(await Find(0, "space+cadets+orbit", SearchType.Keyword)).platform);
            Assert.Empty(await Find(0, "zzzz", SearchType.Keyword));
        }

        [Fact]
        public async Task ItemTypeNarrowsKeywordAndUpcFollowupFillsDetails()
        {
            await Served();
            Assert.NotEmpty(StartupPhoneHome.Response.LookupServices[1].KeywordServiceUrl.ItemTypeIdentifiers);
            // With an item type, the keyword search on service 1 returns only the two barcodes
            // matching Movies, and none for Games.
            Assert.Equal(new[] { "012345678905", "012345678912" }, (await Find(1, "harbor", SearchType.Keyword, "Movies")).Select(h => h.barcode));
            Assert.Empty(await Find(1, "harbor", SearchType.Keyword, "Games"));

            // The keyword hit has no notes. Because this service requires a UPC follow-up, looking
            // up the hit's barcode returns the author, detail URL and notes.
            var book = Assert.Single(await Find(1, "harbor", SearchType.Keyword, "Books"));
            Assert.True(StartupPhoneHome.Response.LookupServices[1].KeywordServiceUrl.RequiresUpcFollowup);
            Assert.True(string.IsNullOrEmpty(book.notes));
            var full = Assert.Single(await Find(1, book.barcode, SearchType.Upc));
            Assert.Equal(("M. L. Carter", Base + "/detail/077777000014", "Twelve stories set in one fishing town."), (full.author, full.url, full.notes));

            // A record whose maps capture no url has no detail page to follow up.
            var upc = StartupPhoneHome.Response.LookupServices[1].UpcServiceUrl;
            // The nested initializers add to the existing RegexFieldMaps and FieldNames
            // collections. The new map captures only barcode and title, in that order, while the
            // UPC URL and follow-up maps are copied from the served service.
            var noUrl = new LookupService { UpcServiceUrl = new ServiceUrl { Url = upc.Url, FollowupRegexFieldMaps = upc.FollowupRegexFieldMaps,
                RegexFieldMaps = { new RegexFieldMap { Regex = "\"upc\":\"(.*?)\",\"title\":\"(.*?)\"", FieldNames = { "barcode", "title" } } } } };
            // The lookup still returns a single hit, with the title taken from the new map.
            Assert.Equal("Tales from the Harbor", Assert.Single(await GatherDetails(book.barcode, SearchType.Upc, noUrl)).title);
        }
    }
}
