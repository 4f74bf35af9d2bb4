/*
 * Tests the page-facing bridge classes Auch, DownloadManager and NavManager against a LocalServer
 * and RecordingOpener, so no real network or browser takes part.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace MelneTo.Tests
{
    public class PageBridgeTests
    {
        private static async Task<List<double>> DownloadRecordingProgress(string url)
        {
            var progress = new List<double>();
            void Record(object sender, double percent) => progress.Add(percent);
            DownloadManager.ProgressUpdated += Record;
            try
            {
                await DownloadManager.DownloadFileAsync(url);
            }
            finally
            {
                // Removing the handler in finally keeps the static event from feeding this list in
                // later tests.
                DownloadManager.ProgressUpdated -= Record;
            }
            return progress;
        }

        [Fact]
        public void SignIn_StoresTheKeyAndOverlaySettings()
        {
            new Auch().SetUser("k-1234", 1, 1, 1);

            Assert.Equal("k-1234", AppSettings.KeyId);
            Assert.Equal(1, AppSettings.overlay_disactive);
            Assert.Equal(1, AppSettings.overlay_size);
            Assert.Equal(1, AppSettings.overlay_sound);
        }

        [Fact]
        public async Task Update_SavesTheFileWithRisingProgressToHundredAndStartsIt()
        {
            // 600000 bytes take several reads, so progress below 100 is reported before the final
            // 100.
            byte[] installer = Enumerable.Range(0, 600000).Select(i => (byte)(i * 7)).ToArray();
            using var server = new LocalServer(path => (200, installer));
            string opened = RecordingOpener.Install();
            List<double> progress = await DownloadRecordingProgress(server.Url + "MelneToSetup.bin");

            string saved = Path.Combine(Path.GetTempPath(), "MelneToSetup.bin");
            Assert.Equal(installer, File.ReadAllBytes(saved));
            Assert.Equal(100, progress.Last());
            Assert.Equal(1, progress.Count(p => p >= 100));
            // The list must equal its sorted copy and hold no duplicates, so progress must
            // strictly rise.
            Assert.Equal(progress.OrderBy(p => p), progress);
            Assert.Equal(progress.Count, progress.Distinct().Count());
            // The opener must receive the same path that the file was saved to.
            Assert.Equal(saved, RecordingOpener.WaitForOpened(opened));
        }

        [Fact]
        public async Task Update_NotFound_ReportsNoHundredAndThrowsNothing()
        {
            using var server = new LocalServer(path => (404, new byte[0]));
            // The crash report goes to the same server, so its request is recorded beside the
            // download.
            AppSettings.SERVER_ACCOUNT = server.Url;
            List<double> progress = await DownloadRecordingProgress(server.Url + "missing.bin");

            // A 404 makes the download throw, and that skips the 100.
            Assert.DoesNotContain(100.0, progress);
            Assert.Contains(server.Requests.ToArray(), r => r.Path == "/api_tracking_crash.php");
        }

        [Fact]
        public void ChildFrameLink_IsHandedToTheSystemOpener()
        {
            string opened = RecordingOpener.Install();

            new NavManager().HandleClickedLink("https://example.org/help?page=2&lang=ru");

            // The query, ampersand included, must reach the opener unchanged.
            Assert.Equal("https://example.org/help?page=2&lang=ru", RecordingOpener.WaitForOpened(opened));
        }
    }
}
