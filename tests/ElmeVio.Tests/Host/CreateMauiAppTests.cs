using System.Globalization;
using ElmeVio.APIServices;
using ElmeVio.Data;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ElmeVio.Tests.Shell;

namespace ElmeVio.Tests.Host;

/// <summary>
/// The start of the program: MauiProgram.CreateMauiApp() on this machine, with the database migrated and every
/// service it registers (the app's, the API clients', Blazor.Bootstrap's) resolvable from the built app.
/// </summary>
[Collection("WebApis")]
public sealed class CreateMauiAppTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), $"elmevio-host-{Guid.NewGuid():N}");
    private readonly CultureInfo _culture = CultureInfo.CurrentCulture;

    public void Dispose()
    {
        CultureInfo.CurrentCulture = _culture;
        MauiProgram.AppDataPath = null;
        ShellApp.DeleteFolder(_folder);
    }

    [Fact]
    public void CreateMauiApp_MigratesDatabaseAndResolvesEveryRegisteredService()
    {
        MauiEssentials.SetAppInfo();
        MauiProgram.AppDataPath = _folder;
        // AnalyticsService needs a culture with a region (RegionInfo), as a Windows user always has.
        CultureInfo.CurrentCulture = new CultureInfo("en-GB");

        var app = MauiProgram.CreateMauiApp();

        Assert.Equal(Path.Combine(_folder, "ElmeVio.db"), RepositoryBase.DefaultDbPath);
        using (var db = new RalroViaDataContext(RepositoryBase.DefaultDbPath))
        {
            Assert.NotEmpty(db.Database.GetAppliedMigrations());
            Assert.Empty(db.Database.GetPendingMigrations());
            Assert.Equal(0, db.Notifications.Count());
        }

        var ownAssemblies = new[] { typeof(MauiProgram).Assembly, typeof(AnalyticsService).Assembly, typeof(BlazorBootstrap.ToastService).Assembly };
        var registered = BlazorWebViewServiceCollectionExtensions.Services!
            .Where(d => !d.ServiceType.IsGenericTypeDefinition)
            .Where(d => ownAssemblies.Contains(d.ServiceType.Assembly) || ownAssemblies.Contains(d.ImplementationType?.Assembly))
            .ToList();
        Assert.NotEmpty(registered);
        using var scope = app.Services.CreateScope();
        foreach (var descriptor in registered)
        {
            Assert.NotNull(scope.ServiceProvider.GetService(descriptor.ServiceType));
        }
    }
}
