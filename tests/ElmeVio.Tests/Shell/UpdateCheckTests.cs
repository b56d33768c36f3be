using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ElmeVio.APIServices;
using ElmeVio.APIServices.Utilities;
using ElmeVio.Components.HubToasts;
using ElmeVio.Notifications;
using Microsoft.AspNetCore.Builder;
using Microsoft.Maui.ApplicationModel;
using WebApis;

namespace ElmeVio.Tests.Shell;

/// <summary>
/// J3: PackageUpdater's check through AzureStorageService, against Azurite (the update storage, on loopback ports of
/// this test) and the web API stand-in's Entra sign-in and Key Vault over HTTPS, whose certificate only this test
/// process trusts (SSL_CERT_FILE), reached through the stand-in's proxy (HTTPS_PROXY), which refuses outside hosts.
/// </summary>
[Collection("WebApis")]
public sealed class UpdateCheckTests : IAsyncLifetime
{
    private const int ProxyPort = 5089;
    private static readonly string[] Variables = ["ELMEVIO_TABLE_URL", "ELMEVIO_BLOB_URL", "ELMEVIO_VAULT_URL", "AZURE_AUTHORITY_HOST"];

    private static readonly string CaBundle = Path.Combine(Path.GetTempPath(), $"elmevio-ca-{Environment.ProcessId}.pem");
    private Process? _azurite;
    private WebApplication? _webApis;
    private UpdateStorage? _storage;

    [DllImport("libc", SetLastError = true)]
    private static extern int setenv(string name, string value, int overwrite);

    /// <summary>
    /// .NET reads SSL_CERT_FILE once, from the process's native environment, when it first loads the trusted
    /// certificates; it reloads that file when it changes. Until this test writes it, the system's CAs alone are trusted.
    /// HTTPS_PROXY is read at the first request: every HTTPS request of this test process goes to the stand-in's proxy.
    /// </summary>
    [ModuleInitializer]
    internal static void TrustStandInCertificate()
    {
        setenv("SSL_CERT_FILE", CaBundle, 1);
        Environment.SetEnvironmentVariable("HTTPS_PROXY", $"http://127.0.0.1:{ProxyPort}");
    }

    private static string ThisFile([CallerFilePath] string path = "") => path;

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public async Task InitializeAsync()
    {
        var root = Path.GetFullPath(Path.Combine(ThisFile(), "../../../.."));
        int blob = FreePort(), queue = FreePort(), table = FreePort(), https = FreePort();
        _azurite = Process.Start(new ProcessStartInfo("node",
        [
            Path.Combine(root, "stubs/Azurite/node_modules/azurite/dist/src/azurite.js"),
            "--blobHost", "127.0.0.1", "--blobPort", $"{blob}", "--queueHost", "127.0.0.1", "--queuePort", $"{queue}",
            "--tableHost", "127.0.0.1", "--tablePort", $"{table}", "--inMemoryPersistence", "--skipApiVersionCheck", "--disableTelemetry",
        ]) { RedirectStandardOutput = true })!;
        while (await _azurite.StandardOutput.ReadLineAsync() is { } line && !line.Contains($"Table service is successfully listening"))
        {
        }
        string tableUrl = $"http://127.0.0.1:{table}/devstoreaccount1", blobUrl = $"http://127.0.0.1:{blob}/devstoreaccount1";

        var authority = $"https://127.0.0.1:{https}";
        _webApis = await WebApisServer.StartAsync(authority, null,
            "ca-bundle", CaBundle, "proxy", $"{ProxyPort}", "update-table", tableUrl, "update-blob", blobUrl);
        _storage = new UpdateStorage(WebApisServer.ReadData()["updateStorage"]!.AsObject(), tableUrl, blobUrl);
        // .NET looks at the bundle again some seconds after its last load.
        for (var trusted = false; !trusted; await Task.Delay(500))
        {
            using var client = new HttpClient();
            try { await client.GetAsync(authority); trusted = true; }
            catch (HttpRequestException) { }
        }
        Environment.SetEnvironmentVariable("ELMEVIO_TABLE_URL", tableUrl);
        Environment.SetEnvironmentVariable("ELMEVIO_BLOB_URL", blobUrl);
        Environment.SetEnvironmentVariable("ELMEVIO_VAULT_URL", $"https://{ConstantsHelper.GetConstant("a_vn")}.localhost:{https}");
        Environment.SetEnvironmentVariable("AZURE_AUTHORITY_HOST", authority);
    }

    /// <summary>Runs one check of the app's PackageUpdater; returns the toasts it raised.</summary>
    private static async Task<List<HubToastMessage>> Check(ShellApp app)
    {
        var toasts = new List<HubToastMessage>();
        Func<HubToastMessage, Task> onUpdate = toast => { toasts.Add(toast); return Task.CompletedTask; };
        PackageUpdater.UpdateDetected += onUpdate;
        var updater = new PackageUpdater();
        updater.Start(app.Service<INotificationService<NotificationBase>>(), app.Service<AnalyticsService>());
        try
        {
            await (Task)typeof(PackageUpdater).GetMethod("CheckForUpdate", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(updater, null)!;
        }
        finally
        {
            PackageUpdater.UpdateDetected -= onUpdate;
            ((Timer)typeof(PackageUpdater).GetField("_dailyTimer", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(updater)!).Dispose();
        }
        return toasts;
    }

    private static async Task<List<UpdateNotification>> Updates(ShellApp app) =>
        (await app.Service<INotificationService<NotificationBase>>().GetAllNotifications()).OfType<UpdateNotification>().ToList();

    [Fact]
    public async Task NewerVersionIsDownloadedAndNotified()
    {
        await using var app = new ShellApp();
        var current = new Version(AppInfo.Current.Version.ToString(3));
        var newer = new Version(current.Major, current.Minor, current.Build + 1).ToString();
        var content = await _storage!.PublishAsync(newer);

        var toasts = await Check(app);

        var update = Assert.Single(await Updates(app));
        Assert.Equal((newer, current.ToString(), UpdateType.Software), (update.NewVersion, update.OldVersion, update.UpdateType));
        Assert.Single(toasts);
        var file = Path.Combine(Data.Constants.GetLocalApplicationDataDirectory("Updates"), $"{newer}_ElmeVio-{newer}.msix");
        Assert.Equal(content, File.ReadAllBytes(file));
    }

    [Fact]
    public async Task EqualVersionIsNoUpdate()
    {
        await using var app = new ShellApp();
        await _storage!.PublishAsync(AppInfo.Current.Version.ToString(3));

        var toasts = await Check(app);

        Assert.Empty(await Updates(app));
        Assert.Empty(toasts);
    }

    public async Task DisposeAsync()
    {
        foreach (var variable in Variables)
            Environment.SetEnvironmentVariable(variable, null);
        if (_webApis != null)
            await _webApis.DisposeAsync();
        if (_azurite != null)
        {
            _azurite.Kill();
            await _azurite.WaitForExitAsync();
        }
        File.Delete(CaBundle);
    }
}
