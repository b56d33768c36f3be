// Stands in for WebView2: the WinUI control (Microsoft.UI.Xaml.Controls.WebView2) and its core
// (Microsoft.Web.WebView2.Core). Here the page is shown by the browser the host serves to, so the core's
// settings, profile and environment are plain state, EnsureCoreWebView2Async and OpenDevToolsWindow have
// nothing to do, and GetAvailableBrowserVersionString reports that browser (Chromium or Google Chrome).

using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Microsoft.UI.Xaml.Controls
{
    public class WebView2 : FrameworkElement
    {
        public Microsoft.Web.WebView2.Core.CoreWebView2 CoreWebView2 { get; } = new();

        public Task EnsureCoreWebView2Async() => Task.CompletedTask;
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        public CoreWebView2Environment Environment { get; } = new();

        public CoreWebView2Profile Profile { get; } = new();

        public CoreWebView2Settings Settings { get; } = new();

        public void OpenDevToolsWindow()
        {
            // The browser the host serves to has its own developer tools (F12).
        }
    }

    public class CoreWebView2Environment
    {
        /// <summary>The folder named by WEBVIEW2_USER_DATA_FOLDER when the environment was created.</summary>
        public string? UserDataFolder { get; } = System.Environment.GetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER");

        /// <summary>The version of the installed Chromium or Google Chrome, or null when neither is installed.</summary>
        public static string? GetAvailableBrowserVersionString()
        {
            foreach (var browser in new[] { "chromium", "chromium-browser", "google-chrome" })
            {
                string output;
                try
                {
                    // Debian's launcher script also writes shell warnings to stderr; only stdout is read.
                    using var process = Process.Start(new ProcessStartInfo(browser, "--version") { RedirectStandardOutput = true, RedirectStandardError = true })!;
                    var errors = process.StandardError.ReadToEndAsync();
                    output = process.StandardOutput.ReadToEnd();
                    errors.Wait();
                    process.WaitForExit();
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    continue; // not installed
                }
                var version = Regex.Match(output, @"\d+(\.\d+)+");
                if (version.Success)
                {
                    return version.Value;
                }
            }
            return null;
        }
    }

    public enum CoreWebView2PermissionKind
    {
        ClipboardRead,
    }

    public enum CoreWebView2PermissionState
    {
        Allow,
    }

    public class CoreWebView2Profile
    {
        /// <summary>The permission states set, by kind and origin.</summary>
        public Dictionary<(CoreWebView2PermissionKind Kind, string Origin), CoreWebView2PermissionState> PermissionStates { get; } = [];

        public Task SetPermissionStateAsync(CoreWebView2PermissionKind permissionKind, string origin, CoreWebView2PermissionState state)
        {
            PermissionStates[(permissionKind, origin)] = state;
            return Task.CompletedTask;
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;

        public bool IsGeneralAutofillEnabled { get; set; } = true;

        public bool IsZoomControlEnabled { get; set; } = true;
    }
}
