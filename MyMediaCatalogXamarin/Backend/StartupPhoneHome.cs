/*
 * Holds the service stack: the startup message, the lookup services and the HTTP headers the app
 * sends. ParseServicesJson reads a stack from JSON, and GetStartupPhoneHomeResponse replaces it
 * with the one the phone-home server at Constants.PhoneHomeUrl returns, keeping the current stack
 * when the address is blank or the request or parse fails.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace MyMediaCatalogXamarin.Backend
{
    public static class StartupPhoneHome
    {
        public class HttpRequestHeader
        {
            public string Key { get; set; }
            public string Value { get; set; }
        }

        public class PhoneHomeResponse
        {
            /// <summary>
            /// Newtonsoft keeps these initial values when the JSON omits the key, so a partial
            /// response still yields a non-null message and non-null empty lists.
            /// </summary>
            public StartupMessage StartupMessage { get; set; } = new StartupMessage();
            public List<LookupService> LookupServices { get; set; } = new List<LookupService>();
            public List<HttpRequestHeader> HttpRequestHeaders { get; set; } = new List<HttpRequestHeader>();
        }

        /// <summary>
        /// Null until ParseServicesJson has run; JSON text that is just "null" also sets it to
        /// null.
        /// </summary>
        public static PhoneHomeResponse Response { get; private set; }

        public static void ParseServicesJson(string json)
        {
            // Replaces the whole stack. Malformed JSON throws before the assignment, so the
            // previous Response stays.
            Response = JsonConvert.DeserializeObject<PhoneHomeResponse>(json);
        }

        public static async Task GetStartupPhoneHomeResponse()
        {
            // A blank address sends no request and leaves Response as it is.
            if (string.IsNullOrWhiteSpace(Constants.PhoneHomeUrl))
                return;
            try
            {
                // Any failure, of the request or of the parse, is swallowed, so the stack that was
                // current before the call stays in use.
                ParseServicesJson(await HttpHelpers.GetJsonResponse(Constants.PhoneHomeUrl));
            }
            catch (Exception)
            {
            }
        }
    }

    public class StartupMessage
    {
        public long MessageId { get; set; }
        public string MessageTitle { get; set; }
        public string MessageContents { get; set; }
        public string Platform { get; set; }
        public bool ShowAlways { get; set; }
        public string FollowupUrl { get; set; }
    }

    public class LookupService
    {
        public string ServiceName { get; set; }
        public string ServiceShortName { get; set; }
        public string MediaType { get; set; }
        public ServiceUrl UpcServiceUrl { get; set; }
        public ServiceUrl KeywordServiceUrl { get; set; }
    }

    public class ServiceUrl
    {
        public string Url { get; set; }
        public bool ExpectMultipleResults { get; set; }
        public int? MaxResultsToParse { get; set; }
        public bool RequiresUpcFollowup { get; set; }
        public List<RegexFieldMap> RegexFieldMaps { get; set; } = new List<RegexFieldMap>();
        /// <summary>
        /// Unlike RegexFieldMaps, this has no initializer, so it stays null when the JSON omits it;
        /// ItemTypeIdentifiers behaves the same way.
        /// </summary>
        public List<RegexFieldMap> FollowupRegexFieldMaps { get; set; }
        public List<ItemTypeIdentifier> ItemTypeIdentifiers { get; set; }
    }

    public class RegexFieldMap
    {
        public string Regex { get; set; }
        public List<string> FieldNames { get; set; } = new List<string>();
    }

    public class ItemTypeIdentifier
    {
        public string TypeDisplayTitle { get; set; }
        public string TypeUrlPlaceholder { get; set; }
        public string TypeUrlId { get; set; }
    }
}
