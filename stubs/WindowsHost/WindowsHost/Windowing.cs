// Stands in for the Windows App SDK's Microsoft.UI.Windowing: AppWindow (size, presenter, Closing) and
// its presenter and event arguments. RequestClose is how the host closes a window, as a click on its
// close button does on Windows.

using Windows.Foundation;
using Windows.Graphics;

namespace Microsoft.UI.Windowing
{
    public class AppWindow
    {
        internal AppWindow(WindowId id)
        {
            Id = id;
        }

        public event TypedEventHandler<AppWindow, AppWindowClosingEventArgs>? Closing;

        public WindowId Id { get; }

        public AppWindowPresenter Presenter { get; } = new OverlappedPresenter();

        public SizeInt32 Size { get; private set; }

        public static AppWindow? GetFromWindowId(WindowId windowId) =>
            Xaml.Window.FromHandle((nint)windowId.Value)?.AppWindow;

        public void Resize(SizeInt32 size)
        {
            Size = size;
        }

        /// <summary>
        /// Raises Closing as the window's close button does; returns true when no handler cancelled it.
        /// </summary>
        public bool RequestClose()
        {
            var args = new AppWindowClosingEventArgs();
            Closing?.Invoke(this, args);
            return !args.Cancel;
        }
    }

    public class AppWindowClosingEventArgs
    {
        public bool Cancel { get; set; }
    }

    public class AppWindowChangedEventArgs
    {
        public bool DidPositionChange { get; init; }
        public bool DidSizeChange { get; init; }
    }

    public class AppWindowPresenter
    {
    }

    public class OverlappedPresenter : AppWindowPresenter
    {
        public bool IsAlwaysOnTop { get; set; }

        public void Restore()
        {
            // The window is a browser page here: it is never minimized or maximized, so it is
            // always in its restored state.
        }
    }
}
