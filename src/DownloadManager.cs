/*
 * Downloads one file from a URL into the temp folder, reports percent progress through the static
 * ProgressUpdated event, then opens the saved file with the shell. Auch.Update starts it on a pool
 * thread, so handlers run on that thread and not on the UI thread. Any failure lands in the catch,
 * which logs it and sends a crash report instead of throwing, whether it is a bad URL, a
 * non-success status or a disk error.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace MelneTo
{
    /// <summary>
    /// Downloads the update into the temp folder and starts it.
    /// </summary>
    public static class DownloadManager
    {
        private static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// Percent received so far, rising; 100 comes last and only once the file is saved and
        /// started.
        /// </summary>
        public static event EventHandler<double> ProgressUpdated;

        /// <summary>
        /// A failure is logged and raises no 100; nothing is thrown to the caller.
        /// </summary>
        public static async Task DownloadFileAsync(string url)
        {
            try
            {
                // The name is the last segment of the URL's path without the query, so
                // .../MelneToSetup.bin?x=1 saves as MelneToSetup.bin, and File.Create overwrites
                // any file of that name.
                string filePath = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(url).LocalPath));
                using (HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    // This is null when the server sends no length; then total > 0 is false and
                    // only the final 100 is raised.
                    long? total = response.Content.Headers.ContentLength;
                    using (Stream source = await response.Content.ReadAsStreamAsync())
                    using (FileStream target = File.Create(filePath))
                    {
                        byte[] buffer = new byte[81920];
                        long received = 0;
                        int read;
                        while ((read = await source.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            await target.WriteAsync(buffer, 0, read);
                            received += read;
                            // The read that reaches the total is skipped, so 100 comes only after
                            // the start. For 600000 bytes read in full 81920-byte chunks this
                            // gives about 13.65, 27.31, and so on.
                            if (total > 0 && received < total)
                            {
                                ProgressUpdated?.Invoke(null, received * 100.0 / total.Value);
                            }
                        }
                    }
                }
                Logging.Debug("Update", "Downloaded " + filePath, Logging.VariationBug.Info);
                // This runs after the using blocks have closed the file, so the started program
                // sees all of it.
                Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
                ProgressUpdated?.Invoke(null, 100);
            }
            catch (Exception ex)
            {
                Logging.Debug("Update", "Download failed: " + ex.Message, Logging.VariationBug.Error);
                Logging.Crash("Update:download", ex.ToString(), ex.TargetSite?.ToString(), null, ex.TargetSite?.Module.FullyQualifiedName, ex.HResult, ex.Source);
            }
        }
    }
}
