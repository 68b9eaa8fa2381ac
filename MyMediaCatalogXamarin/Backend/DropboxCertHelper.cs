/*
 * Makes the app's HTTPS connections to Dropbox refuse any server certificate that does not
 * validate, before the sign-in flow opens its first connection.
 */
using System.Net;
using System.Net.Security;

namespace MyMediaCatalogXamarin.Backend
{
    public static class DropboxCertHelper
    {
        public static void InitializeCertPinning()
        {
            ServicePointManager.ServerCertificateValidationCallback =
                (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
        }
    }
}
