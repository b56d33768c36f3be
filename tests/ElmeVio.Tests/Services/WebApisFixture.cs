using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;
using WebApis;

namespace ElmeVio.Tests.Services;

/// <summary>
/// Starts the web API stand-in at the tests' own address, the one the tests' constants give the firmware service
/// (StandInConstants in ElmeVio.Tests.csproj), apart from the app's 5080 so a running app does not clash.
/// </summary>
public sealed class WebApisFixture : IAsyncLifetime
{
    public const string Url = "http://127.0.0.1:5081";

    private WebApplication? _app;

    public string AnalyticsLog { get; } = Path.Combine(Path.GetTempPath(), $"elmevio-analytics-{Guid.NewGuid():N}.log");

    public async Task InitializeAsync() => _app = await WebApisServer.StartAsync(Url, AnalyticsLog);

    public async Task DisposeAsync()
    {
        if (_app != null)
            await _app.DisposeAsync();
        File.Delete(AnalyticsLog);
    }

    /// <summary>
    /// Points the CRM and analytics addresses of every test in this assembly at the stand-in before any service
    /// reads them, so that no test sends anything off this machine.
    /// </summary>
    [ModuleInitializer]
    internal static void PointServicesAtStandIn()
    {
        Environment.SetEnvironmentVariable("ELMEVIO_CRM_URL", Url + "/rest/v11/");
        Environment.SetEnvironmentVariable("ELMEVIO_ANALYTICS_URL", Url + "/mp/collect");
    }
}

[CollectionDefinition("WebApis")]
public class WebApisCollection : ICollectionFixture<WebApisFixture>
{
}
