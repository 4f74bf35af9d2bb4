using System.Diagnostics;

namespace MelneTo
{
    /// <summary>
    /// Links clicked in the page's child frames, whose own navigation is cancelled.
    /// </summary>
    public class NavManager
    {
        /// <summary>
        /// Opens the link in the system's default browser.
        /// </summary>
        public void HandleClickedLink(string url)
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
    }
}
