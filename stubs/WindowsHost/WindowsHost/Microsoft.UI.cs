// Stands in for the Windows App SDK's Microsoft.UI (WindowId, Win32Interop) and
// Microsoft.Windows.ApplicationModel.DynamicDependency (named by a using only).

namespace Microsoft.UI
{
    public struct WindowId
    {
        public ulong Value;
    }

    public static class Win32Interop
    {
        public static WindowId GetWindowIdFromWindow(nint hwnd) => new() { Value = (ulong)hwnd };
    }
}

namespace Microsoft.Windows.ApplicationModel.DynamicDependency
{
    // The app names this namespace in a using and calls nothing from it (an unpackaged app's
    // Windows App SDK bootstrapper).
    public static class Bootstrap
    {
    }
}
