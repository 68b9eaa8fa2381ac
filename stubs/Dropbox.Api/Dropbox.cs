/*
 * Stand-in for the Dropbox SDK: the cloud account is a local folder, named by the environment
 * setting DROPBOX_FOLDER (default: a "dropbox" folder under the user's local app data). Upload,
 * download and metadata work on real files there. Sign-in is a plain stand-in: the authorize
 * address carries the state, and any code handed back through the redirect is accepted.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Dropbox.Api.Files;

namespace Dropbox.Api
{
    public enum OAuthResponseType { Code, Token }
    public enum TokenAccessType { Legacy, Online, Offline }

    public class OAuth2Response
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public string Uid { get; set; }
    }

    public class DropboxClientConfig
    {
        public HttpClient HttpClient { get; set; }
    }

    public class PKCEOAuthFlow
    {
        public Uri GetAuthorizeUri(OAuthResponseType responseType, string clientId, string redirectUri, string state = null, bool forceReapprove = false, bool disableSignup = false, string requireRole = null, bool forceReauthentication = false, TokenAccessType tokenAccessType = TokenAccessType.Legacy)
        {
            // Points at localhost and carries no PKCE code challenge, unlike the SDK, which builds
            // Dropbox's own authorize address with a challenge.
            return new Uri("http://localhost/oauth2/authorize?client_id=" + Uri.EscapeDataString(clientId)
                + "&response_type=" + responseType.ToString().ToLowerInvariant()
                + "&redirect_uri=" + Uri.EscapeDataString(redirectUri)
                + "&state=" + Uri.EscapeDataString(state ?? "")
                + "&token_access_type=" + tokenAccessType.ToString().ToLowerInvariant());
        }

        public Task<OAuth2Response> ProcessCodeFlowAsync(string code, string appKey, string redirectUri = null)
        {
            if (string.IsNullOrWhiteSpace(code))
                return Task.FromResult<OAuth2Response>(null);
            // Builds tokens from the code without contacting Dropbox, whereas the SDK exchanges
            // the code at Dropbox's token endpoint.
            return Task.FromResult(new OAuth2Response
            {
                AccessToken = "access-" + code,
                RefreshToken = "refresh-" + code,
                Uid = Environment.UserName
            });
        }
    }

    public interface IDownloadResponse<T> : IDisposable
    {
        T Response { get; }
        Task<Stream> GetContentAsStreamAsync();
    }

    public class DropboxClient : IDisposable
    {
        /// <summary>
        /// Ignores appKey and config, whereas the SDK sends its requests through the config's
        /// HttpClient.
        /// </summary>
        public DropboxClient(string oauth2RefreshToken, string appKey, DropboxClientConfig config)
        {
            if (string.IsNullOrEmpty(oauth2RefreshToken))
                throw new ArgumentException("expired_access_token: no refresh token");
            Files = new FilesUserRoutes();
        }

        public FilesUserRoutes Files { get; }

        public void Dispose() { }
    }
}

namespace Dropbox.Api.FileProperties
{
    // The app imports this namespace but calls nothing in it; one type keeps the import valid.
    public class PropertyGroup { }
}

namespace Dropbox.Api.Files
{
    public class Metadata
    {
        public string Name { get; set; }
        public string PathDisplay { get; set; }
        public FileMetadata AsFile => this as FileMetadata;
    }

    public class FileMetadata : Metadata
    {
        public DateTime ServerModified { get; set; }
        public ulong Size { get; set; }
        public string ContentHash { get; set; }
    }

    public class WriteMode
    {
        public class Overwrite : WriteMode
        {
            public static readonly Overwrite Instance = new Overwrite();
        }
    }

    public class FilesUserRoutes
    {
        public static string Folder
        {
            get
            {
                var dir = Environment.GetEnvironmentVariable("DROPBOX_FOLDER");
                if (string.IsNullOrWhiteSpace(dir))
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "dropbox");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        private static string LocalPath(string path)
        {
            var local = Path.Combine(Folder, path.TrimStart('/'));
            if (!File.Exists(local))
                throw new Exception("path/not_found/ " + path);
            return local;
        }

        private static FileMetadata Describe(string local)
        {
            var info = new FileInfo(local);
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(local))
                return new FileMetadata
                {
                    Name = info.Name,
                    PathDisplay = "/" + info.Name,
                    // Dropbox reports server_modified in whole seconds (UTC).
                    ServerModified = new DateTime(info.LastWriteTimeUtc.Ticks - info.LastWriteTimeUtc.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc),
                    Size = (ulong)info.Length,
                    ContentHash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant()
                };
        }

        /// <summary>
        /// Ignores mode, autorename, clientModified and mute and always overwrites, whereas the SDK
        /// applies the write mode.
        /// </summary>
        public async Task<FileMetadata> UploadAsync(string path, WriteMode mode = null, bool autorename = false, DateTime? clientModified = null, bool mute = false, Stream body = null)
        {
            var local = Path.Combine(Folder, path.TrimStart('/'));
            using (var file = File.Create(local))
                await body.CopyToAsync(file);
            return Describe(local);
        }

        public Task<IDownloadResponse<FileMetadata>> DownloadAsync(string path)
        {
            var local = LocalPath(path);
            return Task.FromResult<IDownloadResponse<FileMetadata>>(new DownloadResponse(local, Describe(local)));
        }

        public Task<Metadata> GetMetadataAsync(string path)
        {
            return Task.FromResult<Metadata>(Describe(LocalPath(path)));
        }

        private class DownloadResponse : IDownloadResponse<FileMetadata>
        {
            private readonly string _local;
            public DownloadResponse(string local, FileMetadata response) { _local = local; Response = response; }
            public FileMetadata Response { get; }
            public Task<Stream> GetContentAsStreamAsync() => Task.FromResult<Stream>(File.OpenRead(_local));
            public void Dispose() { }
        }
    }
}
