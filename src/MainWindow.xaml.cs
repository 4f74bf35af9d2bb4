/*
 * Hosts the Chromium browser that shows the account server's program page and connects it to the
 * rest of the app. The constructor loads the page and runs the telemetry and DLC check
 * synchronously, then starts the overlay and post manager. Download progress is pushed into the
 * page. Link clicks inside child frames come back as JavaScript messages and are handed to
 * NavManager.
 */
using CefSharp;
using CefSharp.Wpf;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace MelneTo
{
    public partial class MainWindow : Window
    {
        private readonly GraphicsOverlay _graphicsOverlay;
        private NavManager navManager;

        public MainWindow()
        {
            // Must run first: it creates the browser control that the following calls use.
            InitializeComponent();

            InitializeBrowser();
            // Runs on the UI thread before the constructor returns, so its registry, file and
            // network work delays the window.
            HashControl.TelemetryControl();
            // Not awaited, so the constructor carries on during the one-second delay.
            ExecuteShow();
            DownloadManager.ProgressUpdated += OnProgressUpdated;
            _graphicsOverlay = new GraphicsOverlay();
            var postManager = new PostManager(_graphicsOverlay);
            postManager.PMStart();
            this.Closing += postManager.MainWindow_Closing;
            navManager = new NavManager();
            browser.MenuHandler = new NoContextMenu();
        }

        /// <summary>
        /// Passes progress to the page's Progress function in invariant culture, so 42.5 is never
        /// written as 42,5, which JavaScript would read as two arguments. At 100 or more the app
        /// shuts down two seconds later. The continuation runs off the UI thread, so Shutdown goes
        /// through the dispatcher.
        /// </summary>
        private void OnProgressUpdated(object sender, double progress)
        {
            // Обновляем UI элементы с заданной задержкой
            browser.EvaluateScriptAsync($"Progress({progress.ToString(CultureInfo.InvariantCulture)});");
            if (progress >= 100)
            {
                Task.Delay(2000).ContinueWith(t =>
                {
                    Application.Current.Dispatcher.Invoke(Application.Current.Shutdown);
                });
            }
        }


        private async void ExecuteShow()
        {
            await Task.Delay(1000);
            // Resumes on the UI thread through WPF's synchronization context, which lets
            // Visibility be set here.
            browser.Visibility = Visibility.Visible;
        }

        private void InitializeBrowser()
        {
            try
            {
                browser.Load(AppSettings.SERVER_ACCOUNT + "page_program.php" + "?v=" + AppSettings.Version);
                Logging.Debug("NetCore", "Net start", Logging.VariationBug.Info);
                // IsBound stops either name from being registered twice; each name gets its own
                // Auch instance.
                if (!browser.JavascriptObjectRepository.IsBound("updPath"))
                {
                    browser.JavascriptObjectRepository.Register("updPath", new Auch(), isAsync: true);
                }
                if (!browser.JavascriptObjectRepository.IsBound("auchCorr"))
                {
                    browser.JavascriptObjectRepository.Register("auchCorr", new Auch(), isAsync: true);
                }

                browser.FrameLoadStart += Browser_FrameLoadStart;
                browser.JavascriptMessageReceived += Browser_JavascriptMessageReceived;
            }
            catch (ArgumentException ex)
            {
                Logging.Crash("NetCore:ghj4hjl07f", ex.ToString(), ex.TargetSite.ToString(), null, ex.TargetSite.Module.FullyQualifiedName, ex.HResult, ex.Source);
            }
        }
        /// <summary>
        /// Only child frames get the script. Because the frame has just started loading, the script
        /// waits for DOMContentLoaded. It then catches clicks, walks up from the clicked element to
        /// the nearest anchor, cancels the navigation and posts the href to the host; "about:blank"
        /// is only the script's source URL.
        /// </summary>
        private void Browser_FrameLoadStart(object sender, FrameLoadStartEventArgs e)
        {
            if (!e.Frame.IsMain)
            {
                e.Frame.ExecuteJavaScriptAsync(@"
                document.addEventListener('DOMContentLoaded', function() {
                    document.body.addEventListener('click', function(event) {
                        let target = event.target;
                        while (target && target !== this) {
                            if (target.tagName === 'A') {
                                event.preventDefault(); 
                                CefSharp.PostMessage(target.href); 
                                break;
                            }
                            target = target.parentNode;
                        }
                    });
                });
            ", "about:blank");
            }
        }

        private void Browser_JavascriptMessageReceived(object sender, JavascriptMessageReceivedEventArgs e)
        {
            // The message is the href posted by the script injected in Browser_FrameLoadStart.
            navManager.HandleClickedLink(e.Message.ToString());
        }

        /// <summary>
        /// The order matters: CefSharp needs browsers disposed before Cef.Shutdown, and the
        /// application shuts down last.
        /// </summary>
        public void BrowserClose()
        {
            _graphicsOverlay.Stop();
            if (browser != null)
            {
                browser.Dispose();
                browser = null;
            }
            Cef.Shutdown();
            Application.Current.Shutdown();
        }
    }
}
