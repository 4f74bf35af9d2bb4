using CefSharp;

namespace MelneTo
{
    /// <summary>
    /// Empties the page's context menu, so none is shown.
    /// </summary>
    public class NoContextMenu : IContextMenuHandler
    {
        public void OnBeforeContextMenu(IFrame frame, IMenuModel model)
        {
            model.Clear();
        }
    }
}
