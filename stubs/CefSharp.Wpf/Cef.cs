// Stand-in for the CefSharp types that the program uses beside the browser control (the Chromium
// engine is not rebuilt here).
using System;

namespace CefSharp
{
    public static class Cef
    {
        public static void Shutdown()
        {
        }
    }

    public interface IFrame
    {
        bool IsMain { get; }
        void ExecuteJavaScriptAsync(string code, string scriptUrl);
    }

    public interface IMenuModel
    {
        bool Clear();
    }

    /// <summary>
    /// Called before the page's context menu is shown; what is left in the model is shown.
    /// </summary>
    public interface IContextMenuHandler
    {
        void OnBeforeContextMenu(IFrame frame, IMenuModel model);
    }

    public class FrameLoadStartEventArgs : EventArgs
    {
        public FrameLoadStartEventArgs(IFrame frame)
        {
            Frame = frame;
        }

        public IFrame Frame { get; }
    }

    public class JavascriptMessageReceivedEventArgs : EventArgs
    {
        public JavascriptMessageReceivedEventArgs(object message)
        {
            Message = message;
        }

        public object Message { get; }
    }
}
