using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using Bunit;
using ElmeVio.APIServices;
using ElmeVio.Data.Settings;
using ElmeVio.Tests.Host;
using MagSharp.Scanning;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace ElmeVio.Tests.Shell;

/// <summary>
/// The app started as the host starts it: ElmeVio.WinUI.App constructed (the single-instance check) and launched
/// through the WinUI stand-in (MauiProgram.CreateMauiApp, the window and its Closing handler), with its components
/// rendered by bUnit from the services CreateMauiApp registered, as the host hands them to Blazor.
/// </summary>
public sealed class ShellApp : IAsyncDisposable
{
    private readonly CultureInfo _culture = CultureInfo.CurrentCulture;
    private readonly CultureInfo _uiCulture = CultureInfo.CurrentUICulture;

    public ShellApp()
    {
        Directory.CreateDirectory(Folder);
        MauiEssentials.SetAppInfo();
        MauiProgram.AppDataPath = Folder;
        // AnalyticsService needs a culture with a region (RegionInfo), as a Windows user always has.
        CultureInfo.CurrentCulture = new CultureInfo("en-GB");

        // Each app starts as on a machine it never ran on: no settings, no saved printers.
        File.Delete(SettingsManager.SettingsPath);
        File.Delete(Printer.PrinterRepository.PrintersFilePath);
        MauiProgram.FirstLaunch = false;
        SettingsManager.WelcomeDialogDisplayed = false;

        WinApp = new ElmeVio.WinUI.App();
        WinApp.Exited += (_, _) => Exited.TrySetResult();
        WinApp.Launch();

        Context.JSInterop.Mode = JSRuntimeMode.Loose;
        var own = new[] { typeof(Main).Assembly, typeof(AnalyticsService).Assembly };
        foreach (var service in BlazorWebViewServiceCollectionExtensions.Services!.Where(d => own.Contains(d.ServiceType.Assembly)))
            Context.Services.Add(new ServiceDescriptor(service.ServiceType, _ => WinApp.Services.GetRequiredService(service.ServiceType), service.Lifetime));
        Context.Services.AddBlazorBootstrap();
    }

    /// <summary>The local app data of this test process (XDG_DATA_HOME).</summary>
    public static string DataHome { get; } = Path.Combine(Path.GetTempPath(), $"elmevio-tests-{Environment.ProcessId}");

    public string Folder { get; } = Path.Combine(Path.GetTempPath(), $"elmevio-shell-{Guid.NewGuid():N}");

    public ElmeVio.WinUI.App WinApp { get; }

    public BunitContext Context { get; } = new();

    /// <summary>Completed when the app quits (Application.Quit).</summary>
    public TaskCompletionSource Exited { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public T Service<T>() where T : notnull => WinApp.Services.GetRequiredService<T>();

    public async ValueTask DisposeAsync()
    {
        await Context.DisposeAsync();
        // The app's printer polling ends with it, so that no later test shares the machine with its scans.
        await Service<Printer.PrinterService>().WaitForPollingToFinish();
        // The components of this app, gone with its renderer, no longer hear settings changes (CardEditor leaves its
        // handler there until the user navigates away).
        typeof(SettingsManager).GetField(nameof(SettingsManager.OnSettingsUpdated), BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
        MauiProgram.SetCloseFunction(null!);
        MauiProgram.UpdateFunctions = [];
        MauiProgram.RunUpdatesOnClose = false;
        MauiProgram.AppDataPath = null;
        CultureInfo.CurrentCulture = _culture;
        CultureInfo.CurrentUICulture = _uiCulture;
        // MainLayout and the settings panel set these for the whole process.
        CultureInfo.DefaultThreadCurrentCulture = null;
        CultureInfo.DefaultThreadCurrentUICulture = null;
        SqliteConnection.ClearAllPools();
        log4net.LogManager.ShutdownRepository(typeof(MauiProgram).Assembly);
        DeleteFolder(Folder);
    }

    /// <summary>Deletes a test's folder, where the app's background work (notifications, printer polling) may still write for a moment.</summary>
    public static void DeleteFolder(string folder)
    {
        for (var attempt = 0; Directory.Exists(folder); attempt++)
        {
            try { Directory.Delete(folder, true); }
            catch (IOException) when (attempt < 20) { Thread.Sleep(100); }
        }
    }

    /// <summary>
    /// Keeps every test's local app data (settings.json, printers.json, the AppInstance stand-in's file) out of the
    /// user's, in a folder of this test process; and keeps the printer polling of the app's PrinterService on a
    /// loopback subnet.
    /// </summary>
    [ModuleInitializer]
    internal static void IsolateLocalAppData()
    {
        if (Environment.GetEnvironmentVariable(SecondInstance.Variable) != null)
            return;
        var dataHome = DataHome;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(NetworkScanner.ScanSubnetVariable)))
            Environment.SetEnvironmentVariable(NetworkScanner.ScanSubnetVariable, "127.0.16");
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(dataHome, true); } catch (IOException) { }
        };
    }
}
