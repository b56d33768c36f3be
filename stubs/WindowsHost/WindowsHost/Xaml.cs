// Stands in for WinUI's Microsoft.UI.Xaml: the window, the elements of its visual tree and the walk over
// that tree (VisualTreeHelper). There is no layout engine here: the browser that the host serves to lays
// out the page.

namespace Microsoft.UI.Xaml
{
    public class DependencyObject
    {
    }

    public class UIElement : DependencyObject
    {
        public void UpdateLayout()
        {
            // Nothing is measured or arranged on this machine; the browser lays the page out.
        }
    }

    public class FrameworkElement : UIElement
    {
        public Thickness Margin { get; set; }
    }

    public struct Thickness
    {
        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }

        public Thickness(double uniformLength)
        {
            Left = Top = Right = Bottom = uniformLength;
        }
    }

    public sealed class LaunchActivatedEventArgs
    {
    }

    /// <summary>A top-level window: its content, its AppWindow and the handle WindowNative hands out.</summary>
    public class Window
    {
        private static readonly Dictionary<nint, Window> windows = [];
        private static nint lastHandle;

        public Window()
        {
            lock (windows)
            {
                Handle = ++lastHandle;
                windows[Handle] = this;
            }
            AppWindow = new Windowing.AppWindow(Win32Interop.GetWindowIdFromWindow(Handle));
        }

        public UIElement? Content { get; set; }

        public Windowing.AppWindow AppWindow { get; }

        internal nint Handle { get; }

        internal static Window? FromHandle(nint handle)
        {
            lock (windows)
            {
                return windows.GetValueOrDefault(handle);
            }
        }
    }
}

namespace Microsoft.UI.Xaml.Controls
{
    /// <summary>An element holding child elements (the window's root).</summary>
    public class Panel : FrameworkElement
    {
        public IList<UIElement> Children { get; } = [];
    }
}

namespace Microsoft.UI.Xaml.Media
{
    public static class VisualTreeHelper
    {
        public static int GetChildrenCount(DependencyObject reference) =>
            (reference as Controls.Panel)?.Children.Count ?? 0;

        public static DependencyObject GetChild(DependencyObject reference, int childIndex) =>
            ((Controls.Panel)reference).Children[childIndex];
    }
}
