using System.Reflection;
using Microsoft.Maui.ApplicationModel;

namespace ElmeVio.Tests.Host;

/// <summary>
/// MAUI Essentials throw on plain net10.0 until an implementation is set through their internal SetCurrent,
/// as the host does; the tests set AppInfo the same way, from the app assembly's version.
/// </summary>
internal static class MauiEssentials
{
    public static void SetAppInfo() =>
        typeof(AppInfo).GetMethod("SetCurrent", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [new AssemblyAppInfo()]);

    private sealed class AssemblyAppInfo : IAppInfo
    {
        public string PackageName => "ElmeVio";
        public string Name => "ElmeVio";
        public Version Version => typeof(MauiProgram).Assembly.GetName().Version!;
        public string VersionString => Version.ToString(3);
        public string BuildString => Version.Build.ToString();
        public AppTheme RequestedTheme => AppTheme.Light;
        public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
        public void ShowSettingsUI() => throw new NotSupportedException();
    }
}
