/*
 * Looks up media items by barcode or keyword through a configured LookupService and turns the raw
 * response text into Media records. GatherDetails fills in the service's URL template, fetches it
 * with HttpHelpers, and applies each regex field map, copying capture groups into fields through
 * MapMediaField. Single-result services yield one record; otherwise there is one record per match.
 * SetDisplayNameAndMediaType then cleans the title and settles the media type and display name. An
 * optional follow-up request per record fills more fields from its detail page.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;
using System.Threading.Tasks;

namespace MyMediaCatalogXamarin.Backend
{
    public static class ItemDetailGatherer
    {
        public enum SearchType { Upc, Keyword}
		public static async Task<List<CollectionKeeperProDatabase.Media>> GatherDetails(string upcOrKeyword, SearchType searchType, LookupService lookupService, string itemTypeDisplayTitle = null)
		{
			ServiceUrl lookupUrl;
			if (searchType == SearchType.Upc)
				lookupUrl = lookupService.UpcServiceUrl;
			else
				lookupUrl = lookupService.KeywordServiceUrl;

			// Both placeholders get the same value, inserted as given, so a template may use
			// either; "dune" turns "...?q=[keyword]" into "...?q=dune".
			var url = lookupUrl.Url
				.Replace("[upc]", upcOrKeyword)
				.Replace("[keyword]", upcOrKeyword);

			// "Cancel" is treated like no type chosen.
			if (!String.IsNullOrWhiteSpace(itemTypeDisplayTitle) && itemTypeDisplayTitle != "Cancel")
			{
				// The first identifier whose display title matches exactly swaps its placeholder
				// for its id; with no match, the placeholder stays in the URL.
				var idEntry = lookupUrl.ItemTypeIdentifiers.Where(x => x.TypeDisplayTitle == itemTypeDisplayTitle).FirstOrDefault();
				if (idEntry != null)
				{
					url = url.Replace(idEntry.TypeUrlPlaceholder, idEntry.TypeUrlId);
				}
			}

			var jsonResponse = await HttpHelpers.GetJsonResponse(url);

			var retval = new List<CollectionKeeperProDatabase.Media>();

			if (!lookupUrl.ExpectMultipleResults)
			{
                // direct search of a specific item
                var dbMedia = new CollectionKeeperProDatabase.Media();
				dbMedia.url = String.Empty;
                dbMedia.media_type = lookupService.MediaType;
                var matchFound = false;
                // Every map is tried once against the whole response, and a later map that matches
                // overwrites fields an earlier one set.
                foreach (var rfm in lookupUrl.RegexFieldMaps)
				{
					var m = Regex.Match(jsonResponse, rfm.Regex, RegexOptions.Singleline);
					if (m.Success)
					{
						matchFound = true;
						for (int i = 0; i < rfm.FieldNames.Count; i++)
						{
							// Group i+1 feeds field i, so FieldNames ["title","author"] read
							// groups 1 and 2; a group index the regex lacks gives an empty string.
							MapMediaField(dbMedia, rfm.FieldNames[i], m.Groups[i + 1].Value);
						}
					}
                }

                // No map matched, so the lookup returns an empty list.
                if (!matchFound)
                    return retval;

                if (!String.IsNullOrWhiteSpace(dbMedia.url) && dbMedia.url.StartsWith("/"))
                {
                    var uriBase = new Uri(lookupUrl.Url);
                    var urlBase = uriBase.GetLeftPart(UriPartial.Authority);
                    dbMedia.url = urlBase + dbMedia.url;
                }

                // For barcode searches, the searched code overrides any barcode a regex captured.
                if (searchType == SearchType.Upc)
					dbMedia.barcode = upcOrKeyword;

				SetDisplayNameAndMediaType(dbMedia);
                retval.Add(dbMedia);
			}
			else
			{
				// search has multiple results
				var count = 0;
				foreach (var rfm in lookupUrl.RegexFieldMaps)
				{
					// Once the limit is reached, later maps add no more records.
					if (lookupUrl.MaxResultsToParse != null && count >= lookupUrl.MaxResultsToParse)
						break;
					// Every match of every map becomes its own record.
					foreach (Match m in Regex.Matches(jsonResponse, rfm.Regex, RegexOptions.Singleline))
					{
						var dbMedia = new CollectionKeeperProDatabase.Media();
						dbMedia.url = String.Empty;
						dbMedia.media_type = lookupService.MediaType;
						for (int i = 0; i < rfm.FieldNames.Count; i++)
						{
							MapMediaField(dbMedia, rfm.FieldNames[i], m.Groups[i + 1].Value);
						}

						if (searchType == SearchType.Upc)
							dbMedia.barcode = upcOrKeyword;

						SetDisplayNameAndMediaType(dbMedia);

						if (!String.IsNullOrWhiteSpace(dbMedia.url) && dbMedia.url.StartsWith("/"))
						{
							var uriBase = new Uri(lookupUrl.Url);
							var urlBase = uriBase.GetLeftPart(UriPartial.Authority);
							dbMedia.url = urlBase + dbMedia.url;
						}

						retval.Add(dbMedia);

						// count grows only when a limit is set; break leaves the current map's match
						// loop, and the check above skips the remaining maps.
						if (lookupUrl.MaxResultsToParse != null)
						{
							count += 1;
							if (count == lookupUrl.MaxResultsToParse)
								break;
						}
					}
				}
			}

			// This runs after display names are set, so fields filled here do not rebuild
			// display_name. Requests go out one record at a time.
			if (lookupUrl.FollowupRegexFieldMaps != null)
			{
				foreach (var media in retval)
				{
					// A record with no captured url has no detail page to fetch.
					if (String.IsNullOrWhiteSpace(media.url))
						continue;
					var detailJsonResponse = await HttpHelpers.GetJsonResponse(media.url);
					foreach (var rfm in lookupUrl.FollowupRegexFieldMaps)
					{
						var m = Regex.Match(detailJsonResponse, rfm.Regex, RegexOptions.Singleline);
						if (m.Success)
						{
							for (int i = 0; i < rfm.FieldNames.Count; i++)
							{
								MapMediaField(media, rfm.FieldNames[i], m.Groups[i + 1].Value);
							}
						}
					}
				}
			}

			return retval;
		}

		/// <summary>
		/// Substring tests run in a fixed order and the first hit wins, so "Audio Books" gives
		/// "Book".
		/// </summary>
		private static string GuessMediaType(string category)
		{
			if (String.IsNullOrWhiteSpace(category))
				return "Other";
			if (category.Contains("Book"))
				return "Book";
			if (category.ContainsAny("Movie", "DVD", "Video"))
				return "Video";
			if (category.ContainsAny("Music", "CDs", "Audio"))
				return "Audio";
			if (category.Contains("Game"))
				return "Game";

			return "Other";
		}

		private static void SetDisplayNameAndMediaType(CollectionKeeperProDatabase.Media dbMedia)
		{
			dbMedia.title = dbMedia.title?.StripHTML().HtmlDecode();
			dbMedia.display_name = dbMedia.title;
			// A type that is blank or fails the ContainsAny check is guessed from its text. The
			// guess is then overridden by whichever of author, artist, starring or platform is
			// filled first, in that order.
			if (String.IsNullOrWhiteSpace(dbMedia.media_type) || !dbMedia.media_type.ContainsAny("Book", "Video", "Audio", "Game"))
			{
				dbMedia.media_type = GuessMediaType(dbMedia.media_type);
                if (!String.IsNullOrWhiteSpace(dbMedia.author))
					dbMedia.media_type = "Book";
                else if (!String.IsNullOrWhiteSpace(dbMedia.artist))
					dbMedia.media_type = "Audio";
                else if (!String.IsNullOrWhiteSpace(dbMedia.starring))
					dbMedia.media_type = "Video";
                else if (!String.IsNullOrWhiteSpace(dbMedia.platform))
					dbMedia.media_type = "Game";
            }

            // Books with an author show "Title by Author" and audio with an artist shows "Artist -
            // Title"; otherwise display_name stays the cleaned title.
            if (dbMedia.media_type == "Book")
            {
                if (!String.IsNullOrWhiteSpace(dbMedia.author))
                    dbMedia.display_name = dbMedia.title + " by " + dbMedia.author;
            }
            else if (dbMedia.media_type == "Audio")
            {
                if (!String.IsNullOrWhiteSpace(dbMedia.artist))
                    dbMedia.display_name = dbMedia.artist + " - " + dbMedia.title;
            }
        }
		private static void MapMediaField(CollectionKeeperProDatabase.Media m, string key, string value)
		{
			switch (key)
			{
				case "display_name":
					m.display_name = value;
					break;
				case "title":
					m.title = value;
					break;
                case "media_type":
                    m.media_type = value;
                    break;
                case "notes":
                    m.notes = value;
                    break;
                case "author":
                    m.author = value;
                    break;
                case "artist":
                    m.artist = value;
                    break;
                case "starring":
                    m.starring = value;
                    break;
                case "platform":
                    m.platform = value;
                    break;
                case "release_date":
                    m.release_date = value;
                    break;
                case "barcode":
                case "upc":
                    m.barcode = value;
                    break;
                case "asin":
                    m.asin = value;
                    break;
                case "image_hyperlink":
                    m.image_hyperlink = value;
                    break;
                case "genre":
                    m.genre = value;
                    break;
                case "url":
                    m.url = value;
                    break;
                // Lets a regex hold capture groups whose values are thrown away.
                case "junk":
					break;
				default:

					// Any other field name fails the whole lookup with this exception.
					throw new Exception("Unknown field [" + key + "]");
			}
		}
	}
}
