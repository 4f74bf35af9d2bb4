using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace MelneTo
{
    /// <summary>
    /// Two lines of job text over the game: a borderless, transparent, topmost window at the top
    /// of the primary screen, on its own STA thread. PostManager calls it from the telemetry and
    /// timer threads, so every call goes through the overlay's own dispatcher.
    /// </summary>
    public class GraphicsOverlay
    {
        private volatile Dispatcher _dispatcher;
        private Window _window;
        private TextBlock _textLine;
        private TextBlock _jobLine;
        private volatile string _text = "";
        private volatile string _jobInfo = "";
        private volatile int _width = 36;

        public void Run()
        {
            var thread = new Thread(() =>
            {
                // Calls made from here on are queued and run once the window exists.
                _dispatcher = Dispatcher.CurrentDispatcher;
                _textLine = new TextBlock { Foreground = Brushes.White, FontSize = 14, TextTrimming = TextTrimming.CharacterEllipsis };
                _jobLine = new TextBlock { Foreground = Brushes.LightGray, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
                var lines = new StackPanel();
                lines.Children.Add(_textLine);
                lines.Children.Add(_jobLine);
                _window = new Window
                {
                    WindowStyle = WindowStyle.None,
                    AllowsTransparency = true,
                    Background = Brushes.Transparent,
                    Topmost = true,
                    ShowInTaskbar = false,
                    ShowActivated = false,
                    Focusable = false,
                    IsHitTestVisible = false,
                    SizeToContent = SizeToContent.Height,
                    Top = 0,
                    Content = new Border
                    {
                        Background = new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)),
                        Padding = new Thickness(8, 4, 8, 4),
                        Child = lines
                    }
                };
                ApplyText();
                ApplyWidth();
                _window.Show();
                Dispatcher.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Show()
        {
            Invoke(() => _window.Show());
        }

        public void Hide()
        {
            Invoke(() => _window.Hide());
        }

        /// <summary>
        /// Width as a percent of the primary screen's width.
        /// </summary>
        public void UpdateWindowWidth(int width)
        {
            _width = width;
            Invoke(ApplyWidth);
        }

        /// <summary>
        /// Before Run() the text is only kept for the window to show.
        /// </summary>
        public void SetOverlayText(string text, string jobInfo)
        {
            _text = text;
            _jobInfo = jobInfo;
            Invoke(ApplyText);
        }

        public void Stop()
        {
            Dispatcher dispatcher = _dispatcher;
            if (dispatcher != null)
            {
                dispatcher.Invoke(() => _window.Close());
                dispatcher.InvokeShutdown();
            }
        }

        private void Invoke(Action action)
        {
            _dispatcher?.BeginInvoke(action);
        }

        private void ApplyText()
        {
            _textLine.Text = _text;
            _jobLine.Text = _jobInfo;
        }

        private void ApplyWidth()
        {
            _window.Width = SystemParameters.PrimaryScreenWidth * _width / 100;
            _window.Left = (SystemParameters.PrimaryScreenWidth - _window.Width) / 2;
        }
    }
}
