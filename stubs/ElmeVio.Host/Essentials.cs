// Stands in for the Windows implementations of the MAUI Essentials the app calls (AppInfo, Browser, Launcher,
// Clipboard). MAUI's plain net10.0 build has none; a platform sets them through the internal SetCurrent/SetDefault.

using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace ElmeVio.Host;

internal static class Essentials
{
    public static void Install()
    {
        Set(typeof(AppInfo), "SetCurrent", new ElmeVioAppInfo());
        Set(typeof(Browser), "SetDefault", new XdgOpen());
        Set(typeof(Launcher), "SetDefault", new XdgOpen());
        Set(typeof(Clipboard), "SetDefault", new TextClipboard());
    }

    private static void Set(Type essential, string setter, object implementation) =>
        essential.GetMethod(setter, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [implementation]);

    /// <summary>The app's name and version, from the ElmeVio assembly (ElmeVio.csproj).</summary>
    private sealed class ElmeVioAppInfo : IAppInfo
    {
        private static readonly Assembly App = typeof(ElmeVio.Main).Assembly;

        public string PackageName => App.GetName().Name!;
        public string Name => App.GetCustomAttribute<AssemblyTitleAttribute>()!.Title;
        public string VersionString => App.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion.Split('+')[0];
        public Version Version => new(VersionString);
        public string BuildString => App.GetName().Version!.Revision.ToString();
        /// <summary>
        /// This stub always reports Light, whereas the Windows AppInfo reports the theme that the
        /// system or app requests.
        /// </summary>
        public AppTheme RequestedTheme => AppTheme.Light;
        public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
        public void ShowSettingsUI() => throw new NotSupportedException("The app does not call it.");
    }

    /// <summary>Opens addresses with the desktop's handler (xdg-open), where there is one, and logs them.</summary>
    private sealed class XdgOpen : IBrowser, ILauncher
    {
        public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options) => Task.FromResult(Open(uri));
        /// <summary>
        /// This stub always reports true, even where nothing can open the address, unlike the
        /// Windows Launcher, which asks the system.
        /// </summary>
        public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
        public Task<bool> OpenAsync(Uri uri) => Task.FromResult(Open(uri));
        public Task<bool> OpenAsync(OpenFileRequest request) => Task.FromResult(Open(new Uri(request.File!.FullPath)));
        public Task<bool> TryOpenAsync(Uri uri) => Task.FromResult(Open(uri));
    }

    private static bool Open(Uri uri)
    {
        Console.WriteLine($"ElmeVio opens {uri}");
        try
        {
            Process.Start(new ProcessStartInfo("xdg-open", uri.AbsoluteUri))?.Dispose();
            return true;
        }
        catch (Win32Exception)
        {
            Console.WriteLine("  (no xdg-open here)");
            return false;
        }
    }

    /// <summary>A clipboard that keeps the text.</summary>
    private sealed class TextClipboard : IClipboard
    {
        /// <summary>
        /// The text lives only in this object in this stub, unlike MAUI's Windows clipboard, which
        /// uses the system clipboard.
        /// </summary>
        private string? text;

        public event EventHandler<EventArgs>? ClipboardContentChanged;

        public bool HasText => !string.IsNullOrEmpty(text);

        public Task SetTextAsync(string? text)
        {
            this.text = text;
            ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }

        public Task<string?> GetTextAsync() => Task.FromResult(text);
    }
}
