using System.Globalization;
using ElmeVio.Data;
using ElmeVio.Tests.Shell;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace ElmeVio.Tests;

/// <summary>
/// A test's own app database, migrated as MauiProgram.SetupDatabase does it (RepositoryBase.DefaultDbPath, then
/// Database.Migrate()), in a temporary folder, under a culture with a region (AnalyticsService needs RegionInfo).
/// Disposing restores the path and the culture and deletes the folder.
/// </summary>
public sealed class TestDatabase : IDisposable
{
    private readonly CultureInfo _culture = CultureInfo.CurrentCulture;
    private readonly string? _dbPath = RepositoryBase.DefaultDbPath;

    public TestDatabase(string name)
    {
        Folder = Path.Combine(Path.GetTempPath(), $"elmevio-{name}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(Folder);
        RepositoryBase.DefaultDbPath = Path.Combine(Folder, "ElmeVio.db");
        using (var dbContext = new RalroViaDataContext(RepositoryBase.DefaultDbPath))
        {
            dbContext.Database.Migrate();
        }
        CultureInfo.CurrentCulture = new CultureInfo("en-GB");
    }

    public string Folder { get; }

    public void Dispose()
    {
        CultureInfo.CurrentCulture = _culture;
        RepositoryBase.DefaultDbPath = _dbPath;
        SqliteConnection.ClearAllPools();
        ShellApp.DeleteFolder(Folder);
    }
}
