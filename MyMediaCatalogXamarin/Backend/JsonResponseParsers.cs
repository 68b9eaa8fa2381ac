/*
 * Turns lookup-service responses into Media records, reading JSON through Newtonsoft's dynamic
 * objects and scraped HTML through regular expressions. The public parsers share private helpers
 * that map a category string to a media type, take a creator or platform name from a product URL
 * path, and build the display name. The two LDDB parsers first collect LddbResult rows from a
 * search page. When asked, they fetch each row's details page and patch the row in place, and only
 * then build the Media. Every Media built here has media_id -1, and a response whose status field
 * reports failure raises an Exception carrying the service's reason text.
 */
using static MyMediaCatalogXamarin.Backend.CollectionKeeperProDatabase;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace MyMediaCatalogXamarin.Backend
{
    public static class JsonResponseParsers
    {
        /// <summary>
        /// Holds one keyword hit scraped by ParseUpcItemDbHtml, taken from the three capture groups
        /// of a single regex match.
        /// </summary>
        private class UpcItemDbKeywordResult
        {
            public string UPC { get; set; }
            public string Title { get; set; }
            public string ImageUrl { get; set; }
        }

        /// <summary>
        /// Filled in two passes: ParseLddbHtml sets the details URL, title and release date, and
        /// ParseLddbDetailsPage may add ImageUrl, UPC and Genre. Nothing else sets UPC, so it stays
        /// null unless the details page is fetched and holds a 12-digit code.
        /// </summary>
        private class LddbResult
        {
            public string UPC { get; set; }
            public string Title { get; set; }
            public string ReleaseDate { get; set; }
            public string DetailsPageUrl { get; set; }
            public string ImageUrl { get; set; }
            public string Genre { get; set; }
        }

        /// <summary>
        /// Expects a top-level RESULT of "SUCCESS" and a VALUES array whose items already use the
        /// catalog's field names, so each field is copied one to one. An empty VALUES array gives
        /// an empty list.
        /// </summary>
        public static List<Media> ParseBarcodeJsonResponseClassic(string json)
        {
            List<Media> dbMediaList = new List<Media>();
            try
            {
                dynamic dyObj = JsonConvert.DeserializeObject(json);
                // A missing RESULT property reads as null on the dynamic object, so it also fails
                // this check and throws.
                if (dyObj.RESULT != "SUCCESS")
                {
                    // The null-conditional keeps a missing VALUES from throwing here, so the
                    // fallback message is used instead.
                    string reason = dyObj.VALUES?.REASON;
                    throw new Exception(reason ?? "Reason could not be parsed!");
                }

                foreach (var item in dyObj.VALUES)
                {
                    Media dbMedia = new Media {  media_id = -1, title = item.title };

                    dbMedia.media_type = item.mediatype;
                    dbMedia.author = item.author;
                    dbMedia.artist = item.artist;
                    dbMedia.starring = item.starring;
                    dbMedia.platform = item.platform;
                    dbMedia.release_date = item.releasedate;
                    dbMedia.genre = item.genre;
                    dbMedia.notes = item.notes;
                    dbMedia.barcode = item.barcode;
                    dbMedia.asin = item.asin;
                    dbMedia.image_hyperlink = item.imagehyperlink;

                    // display name
                    if (dbMedia.media_type == "Book" && !string.IsNullOrWhiteSpace(dbMedia.author))
                    {
                        dbMedia.display_name = dbMedia.title + " by " + dbMedia.author;
                    }
                    else if (dbMedia.media_type == "Audio" && !string.IsNullOrWhiteSpace(dbMedia.artist))
                    {
                        dbMedia.display_name = dbMedia.artist + " - " + dbMedia.title;
                    }
                    else
                    {
                        dbMedia.display_name = dbMedia.title;
                    }
                    dbMediaList.Add(dbMedia);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return dbMediaList;
        }

        /// <summary>
        /// Reads a response whose numeric status must be 200 and whose item object holds one upc
        /// plus a matched_items array. Each match becomes one Media, and all of them share that
        /// barcode. Creator fields start blank and only the one that fits the mapped type is filled
        /// from the match's URL.
        /// </summary>
        public static List<Media> ParseBarcodeJsonResponseBarcodableApi(string json)
        {
            List<Media> dbMediaList = new List<Media>();
            try
            {
                dynamic dyObj = JsonConvert.DeserializeObject(json);
                if (dyObj.status != 200) // http status, not "success"
                {
                    string reason = dyObj.message;
                    throw new Exception(reason ?? "Reason could not be parsed!");
                }
                foreach (var item in dyObj.item.matched_items)
                {
                    Media dbMedia = new Media { media_id = -1, title = item.title };

                    // Uses the first entry of the first category hierarchy. A missing hierarchy
                    // gives null, which ParseMediaTypeBarcodable maps to "Other".
                    dbMedia.media_type = ParseMediaTypeBarcodable(item.category_hierarchies?[0]?[0]?.ToString());
                    dbMedia.author = "";
                    dbMedia.artist = "";
                    dbMedia.starring = "";
                    dbMedia.platform = "";
                    dbMedia.release_date = "";
                    dbMedia.genre = "";
                    dbMedia.notes = item.description;
                    // The barcode comes from the shared item object, not from the individual
                    // match.
                    dbMedia.barcode = dyObj.item.upc;
                    dbMedia.asin = item.asin;
                    dbMedia.image_hyperlink = item.images?[0]?.ToString();

                    // The title is the default display name. Only the Book and Audio branches
                    // replace it, and only when a name was found, so Video and Game keep the bare
                    // title even after starring or platform is filled.
                    dbMedia.display_name = dbMedia.title;
                    if (dbMedia.media_type == "Book")
                    {
                        // The name is cut from the URL path segment, using the last word of the
                        // title as the anchor; see ParseAuthorArtistStarringPlatformFromAmazonUrl.
                        dbMedia.author = ParseAuthorArtistStarringPlatformFromAmazonUrl(item.url?.ToString(), item.title?.ToString());
                        if (!string.IsNullOrWhiteSpace(dbMedia.author))
                        {
                            dbMedia.display_name = dbMedia.title + " by " + dbMedia.author;
                        }
                    }
                    else if (dbMedia.media_type == "Audio")
                    {
                        dbMedia.artist = ParseAuthorArtistStarringPlatformFromAmazonUrl(item.url?.ToString(), item.title?.ToString());
                        if (!string.IsNullOrWhiteSpace(dbMedia.artist))
                        {
                            dbMedia.display_name = dbMedia.artist + " - " + dbMedia.title;
                        }
                    }
                    else if (dbMedia.media_type == "Video")
                    {
                        dbMedia.starring = ParseAuthorArtistStarringPlatformFromAmazonUrl(item.url?.ToString(), item.title?.ToString());
                        // no additional /display name... starring isn't typically part of a display name.
                    }
                    else if (dbMedia.media_type == "Game")
                    {
                        dbMedia.platform = ParseAuthorArtistStarringPlatformFromAmazonUrl(item.url?.ToString(), item.title?.ToString());
                    }

                    dbMediaList.Add(dbMedia);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return dbMediaList;
        }

        /// <summary>
        /// Scrapes a single product page made of labelled table rows. An absent row reads as "", so
        /// SetDisplayNameAndMediaType can infer the type from whichever creator field was found.
        /// Returns null when the display name ends up blank, for example when the title heading is
        /// missing and no "by" or "-" form was built.
        /// </summary>
        public static Media ParseBarcodeHtmlResponseBarcodable(string barcode, string html)
        {
            Media dbMedia = null;
            try
            {
                dbMedia = new Media { media_id = -1 };
                dbMedia.title = ParseBarcodableHtmlTitle(html, "h2");
                // A missing category row gives "", which maps to "Other" and lets the inference in
                // SetDisplayNameAndMediaType run.
                dbMedia.media_type = ParseMediaTypeBarcodable(ParseBarcodableHtmlRow(html, "Product Category"));
                dbMedia.author = ParseBarcodableHtmlRow(html, "Author");
                dbMedia.artist = ParseBarcodableHtmlRow(html, "Artist");
                dbMedia.starring = ParseBarcodableHtmlRow(html, "Actor");
                dbMedia.platform = ParseBarcodableHtmlRow(html, "Platform");
                dbMedia.release_date = ParseBarcodableHtmlRow(html, "ReleaseDate");
                dbMedia.genre = "";
                dbMedia.notes = "";
                dbMedia.asin = ParseBarcodableHtmlRow(html, "ASIN");
                dbMedia.image_hyperlink = ParseBarcodableHtmlImageUrl(html);
                // Called without a URL, so the scraped author, artist, actor and platform values
                // are kept rather than overwritten.
                SetDisplayNameAndMediaType(dbMedia);

                // The barcode is attached only to a record that will be returned, and a nameless
                // record becomes null.
                if (!string.IsNullOrWhiteSpace(dbMedia.display_name))
                {
                    dbMedia.barcode = barcode;
                }
                else
                {
                    dbMedia = null;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return dbMedia;
        }

        /// <summary>
        /// Uses only the first of at most five scraped rows and returns null when no row matches.
        /// The type is always "Video", and the display name is just the title. The barcode that was
        /// passed in is stored rather than any UPC found on the page.
        /// </summary>
        public async static Task<Media> ParseBarcodeHtmlResponseLddb(string barcode, string html, bool getImageFromDetailPage = true)
        {
            Media dbMedia = null;
            try
            {
                var results = ParseLddbHtml(html);
                if (results.Any())
                {
                    var result = results[0];

                    if (getImageFromDetailPage)
                    {
                        // The details page body is handed to ParseLddbDetailsPage as HTML, which
                        // updates result in place. It must run before the Media is built so the
                        // image and genre are included.
                        var detailPageHtml = await HttpHelpers.GetJsonResponse(result.DetailsPageUrl);
                        ParseLddbDetailsPage(detailPageHtml, result);
                    }

                    // Only the LDDB parsers set url, pointing it at the details page.
                    dbMedia = new Media
                    {
                        media_id = -1,
                        display_name = result.Title,
                        title = result.Title,
                        media_type = "Video",
                        author = "",
                        artist = "",
                        starring = "",
                        platform = "",
                        release_date = result.ReleaseDate,
                        genre = result.Genre,
                        notes = "",
                        url = result.DetailsPageUrl,
                        asin = "",
                        image_hyperlink = result.ImageUrl,
                        barcode = barcode
                    };
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return dbMedia;
        }

        /// <summary>
        /// Expects code "OK" and an items array, where each item carries its own upc. Otherwise it
        /// follows the same type mapping and URL-based name logic as
        /// ParseBarcodeJsonResponseBarcodableApi.
        /// </summary>
        public static List<Media> ParseKeywordJsonResponseUpcItemDb(string json)
        {
            List<Media> dbMediaList = new List<Media>();
            try
            {
                dynamic dyObj = JsonConvert.DeserializeObject(json);
                if (dyObj.code != "OK")
                {
                    string reason = dyObj.message;
                    throw new Exception(reason ?? "Reason could not be parsed!");
                }

                foreach (var item in dyObj.items)
                {
                    Media dbMedia = new Media { media_id = -1, title = item.title };

                    dbMedia.media_type = ParseMediaTypeBarcodable(item.category.ToString());
                    dbMedia.author = "";
                    dbMedia.artist = "";
                    dbMedia.starring = "";
                    dbMedia.platform = "";
                    dbMedia.release_date = "";
                    dbMedia.genre = "";
                    dbMedia.notes = item.description;
                    dbMedia.barcode = item.upc;
                    dbMedia.asin = "";
                    // Enumerable.FirstOrDefault is called as a static method because
                    // extension-method syntax cannot bind on a dynamic receiver. An empty images
                    // array gives null.
                    dbMedia.image_hyperlink = Enumerable.FirstOrDefault(item.images)?.ToString();

                    dbMedia.display_name = dbMedia.title;
                    if (dbMedia.media_type == "Book")
                    {
                        dbMedia.author = ParseAuthorArtistStarringPlatformFromAmazonUrl(item.url?.ToString(), item.title?.ToString());
                        if (!string.IsNullOrWhiteSpace(dbMedia.author))
                        {
                            dbMedia.display_name = dbMedia.title + " by " + dbMedia.author;
                        }
                    }
                    else if (dbMedia.media_type == "Audio")
                    {
                        dbMedia.artist = ParseAuthorArtistStarringPlatformFromAmazonUrl(item.url?.ToString(), item.title?.ToString());
                        if (!string.IsNullOrWhiteSpace(dbMedia.artist))
                        {
                            dbMedia.display_name = dbMedia.artist + " - " + dbMedia.title;
                        }
                    }
                    else if (dbMedia.media_type == "Video")
                    {
                        dbMedia.starring = ParseAuthorArtistStarringPlatformFromAmazonUrl(item.url?.ToString(), item.title?.ToString());
                        // no additional /display name... starring isn't typically part of a display name.
                    }
                    else if (dbMedia.media_type == "Game")
                    {
                        dbMedia.platform = ParseAuthorArtistStarringPlatformFromAmazonUrl(item.url?.ToString(), item.title?.ToString());
                    }

                    dbMediaList.Add(dbMedia);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return dbMediaList;
        }

        /// <summary>
        /// Each scraped hit becomes a Media that has only a title, barcode and image.
        /// </summary>
        public static List<Media> ParseKeywordHtmlResponseUpcItemDb(string html)
        {
            List<Media> dbMediaList = new List<Media>();
            try
            {
                var results = ParseUpcItemDbHtml(html);
                foreach (var result in results)
                {
                    var dbMedia = new Media
                    {
                        media_id = -1,
                        title = result.Title,
                        media_type = "",
                        author = "",
                        artist = "",
                        starring = "",
                        platform = "",
                        release_date = "",
                        genre = "",
                        notes = "",
                        barcode = result.UPC,
                        asin = "",
                        image_hyperlink = result.ImageUrl,
                    };
                    // media_type is "" here, which is neither "Other" nor a known type. The
                    // display name therefore becomes the title and the type stays "".
                    SetDisplayNameAndMediaType(dbMedia);
                    dbMediaList.Add(dbMedia);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return dbMediaList;
        }
        /// <summary>
        /// Handles every scraped row, capped at five, fetching the details pages one after another.
        /// Each barcode comes from the details page UPC, so it stays null when
        /// getImageFromDetailPage is false.
        /// </summary>
        public async static Task<List<Media>> ParseKeywordHtmlResponseLddb(string html, bool getImageFromDetailPage = true)
        {
            List<Media> ret = new List<Media>();

            try
            {
                var results = ParseLddbHtml(html);
                foreach (var result in results)
                {
                    if (getImageFromDetailPage)
                    {
                        var detailPageHtml = await HttpHelpers.GetJsonResponse(result.DetailsPageUrl);
                        ParseLddbDetailsPage(detailPageHtml, result);
                    }

                    ret.Add(new Media
                    {
                        media_id = -1,
                        display_name = result.Title,
                        title = result.Title,
                        media_type = "Video",
                        author = "",
                        artist = "",
                        starring = "",
                        platform = "",
                        release_date = result.ReleaseDate,
                        genre = result.Genre,
                        notes = "",
                        url = result.DetailsPageUrl,
                        asin = "",
                        image_hyperlink = result.ImageUrl,
                        barcode = result.UPC
                    });
                }

            }
            catch (Exception ex)
            {
                throw ex;
            }
            return ret;
        }

        /// <summary>
        /// Checks run in order and the first hit wins, so a category that mentions both "Book" and
        /// "Movie" maps to "Book". Contains is case-sensitive, and blank or unmatched input gives
        /// "Other".
        /// </summary>
        private static string ParseMediaTypeBarcodable(string category)
        {
            if (string.IsNullOrWhiteSpace(category)) return "Other";

            if (category.Contains("Book"))
            {
                return "Book";
            }
            else if (category.ContainsAny(new[] { "Movie", "DVD" }))
            {
                return "Video";
            }
            else if (category.ContainsAny(new[] { "Music", "CDs" }))
            {
                return "Audio";
            }
            else if (category.Contains("Game"))
            {
                return "Game";
            }
            else
            {
                return "Other";
            }
        }

        /// <summary>
        /// Takes the first path segment made only of letters, digits and hyphens, turns the hyphens
        /// into spaces, and returns the text after the last place the title's last word appears.
        /// For example, "/Blue-Sky-Jane-Doe/dp/1" with title "Blue Sky" gives "Blue Sky Jane Doe".
        /// The last word "Sky" is at index 5, so 8 characters are removed and "Jane Doe" remains.
        /// If the word is absent, LastIndexOf returns -1 and the removal count becomes the word
        /// length minus one.
        /// </summary>
        private static string ParseAuthorArtistStarringPlatformFromAmazonUrl(string url, string title)
        {
            if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(title)) return string.Empty;

            var matches = Regex.Match(url, @"/([A-Za-z0-9-]+)/");
            if (!matches.Success) return string.Empty;

            // First-Last => First Last
            string authorName = Regex.Replace(matches.Groups[1].Value.Replace('-', ' '), @"\s+", " ");

            // sometimes there's other text like an ISBN number, so we just remove references this whole string
            string titleLastWord = Regex.Replace(title, @"[^a-zA-Z0-9 ]", "").Split(' ').Last();
            string nameRhsOfTitle = authorName.Remove(0, authorName.LastIndexOf(titleLastWord, StringComparison.InvariantCultureIgnoreCase) + titleLastWord.Length);

            return nameRhsOfTitle.Trim();
        }

        /// <summary>
        /// Matches a label cell, at least one whitespace character, then a value cell that may
        /// carry itemprop="category", and returns group 2 from the first match. rowName is inserted
        /// into the pattern unescaped. Without the Singleline option the value cannot span lines.
        /// </summary>
        private static string ParseBarcodableHtmlRow(string html, string rowName, string rowTag = "td")
        {
            var matches = Regex.Match(html, @"<" + rowTag + ">" + rowName + @"</" + rowTag + @">\s+<" + rowTag + "( itemprop=\"category\")?>(.*?)</" + rowTag + ">");
            if (matches.Success)
            {
                return matches.Groups[2].Value;
            }
            return "";
        }

        /// <summary>
        /// Only the first element of the given tag with exactly this class attribute is taken.
        /// </summary>
        private static string ParseBarcodableHtmlTitle(string html, string rowTag = "h2")
        {
            var matches = Regex.Match(html, @"<" + rowTag + " class=\"mb64 mb-xs-32\">(.*?)</" + rowTag + ">");
            if (matches.Success)
            {
                return matches.Groups[1].Value;
            }
            return "";
        }

        /// <summary>
        /// Returns the src of the first tag whose onerror attribute comes right before src.
        /// </summary>
        private static string ParseBarcodableHtmlImageUrl(string html)
        {
            var matches = Regex.Match(html, @"onerror=\"".*?\"" src=\""(.*?)\""");
            if (matches.Success)
            {
                return matches.Groups[1].Value;
            }
            return "";
        }

        /// <summary>
        /// A type of exactly "Other" is resolved from the first non-blank field in the order
        /// author, artist, starring, platform, and it stays "Other" if all are blank. The display
        /// name then follows the Book and Audio rules. A non-null amazonUrlToParse overwrites the
        /// creator field of the resolved type, but both calls here pass none.
        /// </summary>
        private static void SetDisplayNameAndMediaType(Media dbMedia, string amazonUrlToParse = null)
        {
            dbMedia.display_name = dbMedia.title;

            if (dbMedia.media_type == "Other")
            {
                // If we have an Other media type, try to resolve it.
                if(!string.IsNullOrWhiteSpace(dbMedia.author))
                {
                    dbMedia.media_type = "Book";
                }
                else if(!string.IsNullOrWhiteSpace(dbMedia.artist))
                {
                    dbMedia.media_type = "Audio";
                }
                else if (!string.IsNullOrWhiteSpace(dbMedia.starring))
                {
                    dbMedia.media_type = "Video";
                }
                else if (!string.IsNullOrWhiteSpace(dbMedia.platform))
                {
                    dbMedia.media_type = "Game";
                }
            }

            if (dbMedia.media_type == "Book")
            {
                if(amazonUrlToParse != null)
                {
                    dbMedia.author = ParseAuthorArtistStarringPlatformFromAmazonUrl(amazonUrlToParse, dbMedia.title);
                }
                if (!string.IsNullOrWhiteSpace(dbMedia.author))
                {
                    dbMedia.display_name = dbMedia.title + " by " + dbMedia.author;
                }
            }
            else if (dbMedia.media_type == "Audio")
            {
                if (amazonUrlToParse != null)
                {
                    dbMedia.artist = ParseAuthorArtistStarringPlatformFromAmazonUrl(amazonUrlToParse, dbMedia.title);
                }
                if (!string.IsNullOrWhiteSpace(dbMedia.artist))
                {
                    dbMedia.display_name = dbMedia.artist + " - " + dbMedia.title;
                }
            }
            else if (dbMedia.media_type == "Video")
            {
                if (amazonUrlToParse != null)
                {
                    dbMedia.starring = ParseAuthorArtistStarringPlatformFromAmazonUrl(amazonUrlToParse, dbMedia.title);
                    // no additional /display name... starring isn't typically part of a display name.
                }
            }
            else if (dbMedia.media_type == "Game")
            {
                if (amazonUrlToParse != null)
                {
                    dbMedia.platform = ParseAuthorArtistStarringPlatformFromAmazonUrl(amazonUrlToParse, dbMedia.title);
                }
            }
        }

        /// <summary>
        /// One match runs from an image src to the nearest digit run before " product info" and
        /// then to the next paragraph. Without Singleline, all three must sit on the same line. The
        /// lazy prefix makes the digit group capture the whole run, such as "0123" in "x 0123
        /// product info".
        /// </summary>
        private static List<UpcItemDbKeywordResult> ParseUpcItemDbHtml(string html)
        {
            List<UpcItemDbKeywordResult> ret = new List<UpcItemDbKeywordResult>();

            var matches = Regex.Matches(html, @"img src=""(\S+)"".*?([0-9]+) product info.*?<p>(.*?)</p>");
            foreach (Match match in matches)
            {
                ret.Add(new UpcItemDbKeywordResult { ImageUrl = match.Groups[1].Value, UPC = match.Groups[2].Value, Title = match.Groups[3].Value });
            }

            return ret;
        }

        /// <summary>
        /// The greedy .* runs and the missing Singleline option mean a whole row must sit on one
        /// line. Within it, the last href and title cell that still have a date after them are
        /// captured. The date accepts forms such as "1999", "1999-5" and "1999-05-21".
        /// </summary>
        private static List<LddbResult> ParseLddbHtml(string html)
        {
            List<LddbResult> ret = new List<LddbResult>();

            var matches = Regex.Matches(html, @"<tr id='tr' class='contents.*href=\""(.*?)\"".*<td><b>(.*?)</b>.*<b>(\d\d\d\d-?\d?\d?-?\d?\d?)</b>.*</tr>");
            int indexCounter = 0;
            foreach (Match match in matches)
            {
                ret.Add(new LddbResult { DetailsPageUrl = match.Groups[1].Value, Title = match.Groups[2].Value.StripHTML(), ReleaseDate = match.Groups[3].Value });
                // The pre-increment stops the loop after the fifth result is added. This caps the
                // list, and with it the number of details-page requests, at five.
                if (++indexCounter == 5) break;
            }

            return ret;
        }

        /// <summary>
        /// Runs three independent searches, and each writes only when it matches, so earlier values
        /// survive a miss. The image is the first matching cover thumbnail URL; the unescaped dots
        /// in the pattern match any character.
        /// </summary>
        private static void ParseLddbDetailsPage(string html, LddbResult resultToBeUpdated)
        {
            var match = Regex.Match(html, @"(https://www.lddb.com/cover\S+thumb\S+jpg)"); // https://www.lddb.com/cover/thumb/m-q/mddlongvideo-_20050527_185300_medium_12488.jpg
            if (match.Success)
            {
                resultToBeUpdated.ImageUrl = match.Groups[1].Value;
            }

            // If we don't have upc already, look for it
            if (string.IsNullOrWhiteSpace(resultToBeUpdated.UPC))
            {
                // The pattern is unanchored, so a longer digit run ending in </td> yields its last
                // 12 digits.
                match = Regex.Match(html, @"([0-9]{12})</td>"); // <td>008495921056</td>
                if (match.Success)
                {
                    resultToBeUpdated.UPC = match.Groups[1].Value;
                }
            }

            // look for genre
            match = Regex.Match(html, @"Category.*?>([A-Za-z -]+)</a>");
            // The lazy run after "Category" stops at the earliest ">" that is followed by letters,
            // spaces or hyphens up to </a>, all on one line.
            if (match.Success)
            {
                resultToBeUpdated.Genre = match.Groups[1].Value;
            }
        }

    }
}
