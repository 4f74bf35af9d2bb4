using System.Threading.Tasks;

namespace MelneTo
{
    /// <summary>
    /// Bound for the account page's scripts as auchCorr and updPath; the browser exposes its
    /// methods camel-cased (setUser, update).
    /// </summary>
    public class Auch
    {
        /// <summary>
        /// The signed-in user's key and overlay settings; posts wait until the key is not "0".
        /// </summary>
        public void SetUser(string keyId, int overlay_disactive, int overlay_size, int overlay_sound)
        {
            AppSettings.KeyId = keyId;
            AppSettings.overlay_disactive = overlay_disactive;
            AppSettings.overlay_size = overlay_size;
            AppSettings.overlay_sound = overlay_sound;
            Logging.Debug("Auch", "User key received", Logging.VariationBug.Info);
        }

        /// <summary>
        /// Starts the download of the update and returns at once; the page follows it through
        /// Progress(x).
        /// </summary>
        public void Update(string url)
        {
            Task.Run(() => DownloadManager.DownloadFileAsync(url));
        }
    }
}
