/*
 * Moves single files between local paths and the root of the signed-in Dropbox account, and reads
 * a remote file's server modification time. Each call first checks for a saved access token,
 * builds a fresh client from DropboxAuthorization.AuthorizedDropboxClient, and disposes it when
 * done. When a ProgressBar is passed, a background loop polls how far the stream has advanced
 * every 500 ms, until the finally block clears the shared flag. Dropbox errors are recognised by
 * text in the exception message and rethrown with a readable message, keeping the original as the
 * inner exception.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms;
using Dropbox.Api.Files;
using Dropbox.Api;
using Dropbox.Api.FileProperties;

namespace MyMediaCatalogXamarin.Backend
{
    public class DropboxUtilities
    {
       public static async Task<FileMetadata> UploadFile(string localFilePath, string remoteFileName, ProgressBar progressBar=null)
        {
            if (!File.Exists(localFilePath))
                throw new FileNotFoundException("File ["+localFilePath+"] does not exist!");

            // Only a saved access token is checked here; the client below is built from the
            // refresh token.
            if(String.IsNullOrWhiteSpace(UserSettings.DropboxApiToken))
                throw new Exception("No Dropbox API Token saved! Please log in to Dropbox via the Settings page.");

            // Captured by the polling lambda; the finally block sets it to false to end the loop.
            var pollProgress = false;
            try
            {

                using (var client = DropboxAuthorization.AuthorizedDropboxClient())
                {
                    using (var fileStream = File.OpenRead(localFilePath))
                    {
                        if (progressBar != null)
                        {
                            pollProgress = true;
                            _ = Task.Run(async () =>
                            {
                                var prevPos = -1.00;
                                while (pollProgress)
                                {
                                    var position = fileStream.Position;
                                    var length = fileStream.Length;
                                    // Gives the fraction of the file the SDK has read so far; for
                                    // example, 3 MB of 12 MB gives 0.25.
                                    var pos = (double)position / length;

                                    // The bar is animated, over 200 ms, only when the fraction has
                                    // changed since the last tick.
                                    if (pos != prevPos)
                                        await progressBar.ProgressTo(pos, 200, Easing.Linear);
                                    prevPos = pos;

                                    await Task.Delay(500);
                                }
                            });
                        }

                        // Overwrite replaces any remote file with the same name. The leading slash
                        // addresses the account root.
                        return await client.Files.UploadAsync("/" + remoteFileName, WriteMode.Overwrite.Instance, body: fileStream);
                    }
                }
            }
                 catch (Exception e) when (e.Message.Contains("expired_access_token"))
            {
                // Only errors whose message mentions an expired access token are reworded; every
                // other exception propagates as thrown.
                throw new Exception("Dropbox Access Token Expired! Please log in to Dropbox via the Settings page.", e);
            }
            finally
            {
                pollProgress = false;
            }
        }
        public static async Task<FileMetadata> DownloadFile(string remoteFileName, string localFilePath, ProgressBar progressBar = null)
        {
            if (String.IsNullOrWhiteSpace(UserSettings.DropboxApiToken))
                throw new Exception("No Dropbox API Token saved! Please log in to Dropbox via the Settings page.");

            var pollProgress = false;
            try
            {

                using (var client = DropboxAuthorization.AuthorizedDropboxClient())
                {
                    // The response carries both the file metadata and the content stream.
                    var metadata = await client.Files.DownloadAsync("/" + remoteFileName);
                    using (var fileContents = await metadata.GetContentAsStreamAsync())
                    {
                        // File.Create truncates any existing local file before the copy.
                        using (var localFile = File.Create(localFilePath))
                        {
                            if (progressBar != null)
                            {
                                pollProgress = true;
                                _ = Task.Run(async () =>
                                {
                                    var prevPos = -1.00;
                                    while (pollProgress)
                                    {
                                        var length = metadata.Response.Size;
                                        // Progress is the bytes written locally divided by the
                                        // size Dropbox reports for the file.
                                        var pos = (double)localFile.Position / length;

                                        if (pos != prevPos)
                                            await progressBar.ProgressTo(pos, 200, Easing.Linear);
                                        prevPos = pos;

                                        await Task.Delay(500);
                                    }
                                });
                            }

                            // The whole body is copied before the metadata is returned; the
                            // polling loop keeps running until the finally block.
                            await fileContents.CopyToAsync(localFile);

                            return metadata.Response;
                        }
                    }
                }
            }
            catch (Exception e) when (e.Message.Contains("path/not_found/"))
            {
                // This filter is checked before the token filter, so a message containing both
                // texts is reported as not found.
                throw new Exception("Remote file not found!", e);
            }
            catch (Exception e) when (e.Message.Contains("expired_access_token"))
            {
                throw new Exception("Dropbox Access Token Expired! Please log in to Dropbox via the Settings page.", e);
            }
            finally
            {
                pollProgress = false;
            }
        }
        public static async Task<DateTime> GetFileModifiedTime(string remoteFileName)
        {
            if (String.IsNullOrWhiteSpace(UserSettings.DropboxApiToken))
                return DateTime.MaxValue;

            try
            {
                using (var client = DropboxAuthorization.AuthorizedDropboxClient())
                {
                    // ServerModified is the time Dropbox recorded for the file, not the local
                    // file's time.
                    return (await client.Files.GetMetadataAsync("/" + remoteFileName)).AsFile.ServerModified;
                }
            }
            catch (Exception e) when (e.Message.Contains("path/not_found/"))
            {
                throw new Exception("Remote file not found!", e);
            }
            catch (Exception e) when (e.Message.Contains("expired_access_token"))
            {
                throw new Exception("Dropbox Access Token Expired! Please log in to Dropbox via the Settings page.", e);
            }
        }
    }
}
