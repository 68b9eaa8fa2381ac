/*
 * Text helpers the app calls as extension methods: substring tests against several values, cutting
 * at a separator, and turning scraped HTML into plain text.
 */
using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace MyMediaCatalogXamarin.Backend
{
    public static class StringExtensions
    {
        public static bool ContainsAny(this string text, params string[] values)
        {
            return values.Any(v => text.Contains(v));
        }

        public static bool ContainsAnyCaseInsensitive(this string text, params string[] values)
        {
            return values.Any(v => text.IndexOf(v, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Keeps the text before the first separator, or all of it when there is none.
        /// </summary>
        public static string TrimAfter(this string text, char separator)
        {
            var index = text.IndexOf(separator);
            return index < 0 ? text : text.Substring(0, index);
        }

        public static string StripHTML(this string text)
        {
            return Regex.Replace(text, "<.*?>", string.Empty);
        }

        public static string HtmlDecode(this string text)
        {
            return WebUtility.HtmlDecode(text);
        }
    }
}
