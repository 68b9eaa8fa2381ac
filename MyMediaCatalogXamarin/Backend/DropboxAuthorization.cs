/*
 * Signs the app in to Dropbox using the PKCE authorization-code flow, and builds DropboxClient
 * instances from the stored refresh token. On first use, GetAuthorizedDropBoxClientAsync opens the
 * authorize page in a browser and then waits on Semaphore until other code releases it.
 * Stage2FlowAsync exchanges the returned code using the PKCEOAuthFlow kept in _pkce and saves the
 * tokens to UserSettings. All this state is static, so constructing an instance resets the
 * completion flag and the semaphore for every caller.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Dropbox.Api;
using System.Net.Http;

namespace MyMediaCatalogXamarin.Backend
{
    public class DropboxAuthorization
    {
        #region Public Properties
        /// <summary>
        /// Volatile because it is written on one thread and read after the semaphore wait on
        /// another; a client is returned only when this is true.
        /// </summary>
        public static volatile bool IsAuthorizationComplete;
        /// <summary>
        /// Holds 32 hex digits with no hyphens and is regenerated for each sign-in. It is public so
        /// the code that receives the redirect can read it.
        /// </summary>
        public static string StatePKCE { get; private set; }
        public static SemaphoreSlim Semaphore { get; set; }
        #endregion

        #region Private Fields

        private static PKCEOAuthFlow _pkce;
        /// <summary>
        /// One HttpClient is shared by every DropboxClient built here. Its 10-minute timeout
        /// replaces the 100-second HttpClient default, so long catalogue transfers are not
        /// cancelled.
        /// </summary>
        private static DropboxClientConfig _dropboxClientConfig =
            new DropboxClientConfig
            {
                HttpClient = new HttpClient(new HttpClientHandler())
                { Timeout = TimeSpan.FromMinutes(10) }
            };
        private const string _packageName = "com.valriria.collectionkeeperpro";
        /// <summary>
        /// Must be the same string in the authorize request and in the code exchange.
        /// </summary>
        private const string _redirectUri = _packageName + ":/oauth2redirect";
        #endregion

        #region Constructors
        public DropboxAuthorization()
        {
            IsAuthorizationComplete = false;
            Semaphore = new SemaphoreSlim(1,1);
        }
        #endregion

        #region Public Methods
        public async Task<DropboxClient> GetAuthorizedDropBoxClientAsync()
        {
                // Check if we already have a refresh token for future sessions.
                // If not, we need to complete the first time authorization flow.
                if (String.IsNullOrEmpty(UserSettings.DropboxRefreshToken))
                {
                    try
                    {
                        IsAuthorizationComplete = false;
                        DropboxCertHelper.InitializeCertPinning();
                        // A new flow is made for each attempt. Stage2FlowAsync defaults to this
                        // instance, whose code verifier must pair with the challenge sent in
                        // authorizeUri.
                        _pkce = new PKCEOAuthFlow();
                        StatePKCE = Guid.NewGuid().ToString("N");
                        // Offline access asks Dropbox for a refresh token, which later sessions
                        // check for to skip this flow.
                        Uri authorizeUri = _pkce.GetAuthorizeUri(
                            OAuthResponseType.Code,
                            Constants.DropBoxAppKey,
                            _redirectUri,
                            StatePKCE,
                            tokenAccessType: TokenAccessType.Offline);

                        // The first wait takes the only slot. The second wait blocks until some
                        // other code calls Semaphore.Release, so the method resumes only after the
                        // browser step ends.
                        await Semaphore.WaitAsync();
                        DependencyService.Get<IDropboxAndroid>().OpenBrowser(authorizeUri.AbsoluteUri);
                        await Semaphore.WaitAsync();
                    }
                    catch
                    {
                        Semaphore?.Dispose();
                        throw;
                    }
                }
                else
                {
                    IsAuthorizationComplete = true;
                }

                // The semaphore is disposed on every path, so another first-time sign-in needs a
                // new instance to create a fresh one.
                Semaphore?.Dispose();

                if (IsAuthorizationComplete) {
                    var retval = AuthorizedDropboxClient();
                    DependencyService.Get<IDropboxAndroid>().CloseBrowser();
                    return retval;
                }
                else
                    return null;
        }
        public static async Task<bool> Stage2FlowAsync(string code, PKCEOAuthFlow pkce = null, string redirectUri = null)
        {
            if(pkce == null)
                pkce = _pkce;
            OAuth2Response response = await pkce.ProcessCodeFlowAsync(code,
                Constants.DropBoxAppKey,
                redirectUri ?? _redirectUri);

            if(response == null)
                return false;

            UserSettings.DropboxApiToken = response.AccessToken;
            UserSettings.DropboxRefreshToken = response.RefreshToken;
            UserSettings.DropboxUserId = response.Uid;

            return true;
        }
        public static DropboxClient AuthorizedDropboxClient()
        {
            return new DropboxClient(UserSettings.DropboxRefreshToken, Constants.DropBoxAppKey, _dropboxClientConfig);
        }
        public static void ClearTokensInSettings()
        {
            UserSettings.DropboxApiToken = "";
            UserSettings.DropboxRefreshToken = "";
            UserSettings.DropboxUserId = "";
        }
        public static bool IsLoggedIn()
        {
            // Only an exact empty string counts as signed out, which is the value
            // ClearTokensInSettings writes.
            if (UserSettings.DropboxRefreshToken == String.Empty)
                return false;
            return true;
        }
        #endregion
    }
}
