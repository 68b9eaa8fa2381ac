/*
 * Keeps one shared HttpClient, created when the class is first used, and returns the bodies of GET
 * responses as text or bytes.
 */
using MyMediaCatalogXamarin.Backend;
using System.Net.Http;
using System.Threading.Tasks;
using System;
using Xamarin.Forms;

namespace MyMediaCatalogXamarin.Backend
{
    public class HttpHelpers
    {
        private static HttpClientHandler _handler;
        private static HttpClient _client;

        static HttpHelpers()
        {
            InitializeClientFromPhoneHomeData();
        }
        /// <summary>
        /// Replaces the shared client. Calling it again after StartupPhoneHome.Response is set adds
        /// those headers to every later request.
        /// </summary>
        public static void InitializeClientFromPhoneHomeData()
        {
            _handler = new HttpClientHandler();

            _client = new HttpClient(_handler);
            // Any request slower than 30 seconds is cancelled with an exception.
            _client.Timeout = TimeSpan.FromSeconds(30);
            StartupPhoneHome.Response?.HttpRequestHeaders.ForEach(x =>
            {
                _client.DefaultRequestHeaders.Add(x.Key, x.Value);
            });
        }
        public static async Task<string> GetJsonResponse(string url)
        {
            return await HttpGet(url);
        }
        private static async Task<string> HttpGet(string url)
        {
            // GetAsync does not throw on an error status, so the body is returned whatever the
            // status code.
            var response = await _client.GetAsync(url);
            return await response.Content.ReadAsStringAsync();
        }
        public static async Task<byte[]> GetByteArray(string url)
        {
            var response = await _client.GetAsync(url);
            return await response.Content.ReadAsByteArrayAsync();
        }
    }
}
