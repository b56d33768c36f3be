// Stands in for MAUI's Windows-only lifecycle events (Microsoft.Maui.LifecycleEvents in the
// net*-windows build): the AddWindows builder whose OnWindowCreated, OnPlatformMessage and
// OnAppInstanceActivated register their delegates with ILifecycleBuilder.AddEvent, so that
// ILifecycleEventService invokes them; and the window extensions GetAppWindow and GetWindow
// (Microsoft.Maui.Platform).

using Microsoft.Maui.Hosting;
using Microsoft.Windows.AppLifecycle;

namespace Microsoft.Maui.LifecycleEvents
{
    public static class WindowsLifecycle
    {
        public delegate void OnWindowCreated(Microsoft.UI.Xaml.Window window);
        public delegate void OnPlatformMessage(Microsoft.UI.Xaml.Window window, WindowsPlatformMessageEventArgs args);
        public delegate void OnAppInstanceActivated(object? sender, AppActivationArguments args);
    }

    /// <summary>
    /// Carries only the message id; MAUI's class also gives the window handle, wParam and lParam,
    /// and has Handled and Result for the handler to set.
    /// </summary>
    public class WindowsPlatformMessageEventArgs(uint messageId) : EventArgs
    {
        public uint MessageId { get; } = messageId;
    }

    public interface IWindowsLifecycleBuilder : ILifecycleBuilder
    {
    }

    public static class WindowsLifecycleExtensions
    {
        public static ILifecycleBuilder AddWindows(this ILifecycleBuilder builder, Action<IWindowsLifecycleBuilder> configureDelegate)
        {
            configureDelegate(new WindowsLifecycleBuilder(builder));
            return builder;
        }

        public static IWindowsLifecycleBuilder OnWindowCreated(this IWindowsLifecycleBuilder builder, WindowsLifecycle.OnWindowCreated del)
        {
            builder.AddEvent(nameof(WindowsLifecycle.OnWindowCreated), del);
            return builder;
        }

        public static IWindowsLifecycleBuilder OnPlatformMessage(this IWindowsLifecycleBuilder builder, WindowsLifecycle.OnPlatformMessage del)
        {
            builder.AddEvent(nameof(WindowsLifecycle.OnPlatformMessage), del);
            return builder;
        }

        public static IWindowsLifecycleBuilder OnAppInstanceActivated(this IWindowsLifecycleBuilder builder, WindowsLifecycle.OnAppInstanceActivated del)
        {
            builder.AddEvent(nameof(WindowsLifecycle.OnAppInstanceActivated), del);
            return builder;
        }

        public static void OnAppInstanceActivated(this ILifecycleEventService service, object sender, AppActivationArguments e) =>
            service.InvokeEvents<WindowsLifecycle.OnAppInstanceActivated>(nameof(WindowsLifecycle.OnAppInstanceActivated), del => del(sender, e));

        private sealed class WindowsLifecycleBuilder(ILifecycleBuilder builder) : IWindowsLifecycleBuilder
        {
            public void AddEvent<TDelegate>(string eventName, TDelegate action) where TDelegate : Delegate =>
                builder.AddEvent(eventName, action);
        }
    }
}

namespace Microsoft.Maui.Platform
{
    public static class WinUIWindowExtensions
    {
        public static Microsoft.UI.Windowing.AppWindow GetAppWindow(this Microsoft.UI.Xaml.Window window) => window.AppWindow;

        /// <summary>The MAUI window whose handler shows this WinUI window.</summary>
        public static IWindow? GetWindow(this Microsoft.UI.Xaml.Window window) =>
            IPlatformApplication.Current?.Application.Windows.FirstOrDefault(w => w.Handler?.PlatformView == window);
    }
}
