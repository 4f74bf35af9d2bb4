// Stand-in for CefSharp's WPF browser control (the Chromium engine is not rebuilt here): it loads
// and renders nothing and runs no script, but keeps the objects bound for the page.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace CefSharp.Wpf
{
    public class ChromiumWebBrowser : Control, IDisposable
    {
        // Never raised: no page is loaded.
#pragma warning disable CS0067
        public event EventHandler<FrameLoadStartEventArgs> FrameLoadStart;
        public event EventHandler<JavascriptMessageReceivedEventArgs> JavascriptMessageReceived;
#pragma warning restore CS0067

        public JavascriptObjectRepository JavascriptObjectRepository { get; } = new JavascriptObjectRepository();

        public IContextMenuHandler MenuHandler { get; set; }

        public void Load(string url)
        {
        }

        public Task EvaluateScriptAsync(string script)
        {
            return Task.CompletedTask;
        }

        public void ExecuteScriptAsync(string script)
        {
        }

        public void Dispose()
        {
        }
    }

    public class JavascriptObjectRepository
    {
        private readonly Dictionary<string, object> _objects = new Dictionary<string, object>();

        public bool IsBound(string name)
        {
            return _objects.ContainsKey(name);
        }

        /// <summary>
        /// Throws ArgumentException when the name is already bound.
        /// </summary>
        public void Register(string name, object objectToBind, bool isAsync)
        {
            _objects.Add(name, objectToBind);
        }
    }
}
