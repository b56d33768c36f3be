/*
 * Checks SpreadsheetService's recent-file list the way a later start reads it back. Each test
 * instance points XDG_DATA_HOME at its own temporary folder and saves real sheet files there. It
 * records them through one service instance, then reloads through new instances, so only what
 * reached disk can be seen. Dispose restores the earlier value and deletes the folder.
 */
using ElmeVio.Data.Spreadsheets;
using ElmeVio.Tests.Shell;

namespace ElmeVio.Tests.Spreadsheets;

/// <summary>
/// Runs alone, because it points %LocalAppData% (XDG_DATA_HOME here) at a folder of its own for
/// the whole process.
/// </summary>
[CollectionDefinition(nameof(LocalAppDataCollection), DisableParallelization = true)]
public class LocalAppDataCollection
{
}

[Collection(nameof(LocalAppDataCollection))]
public class RecentSpreadsheetsTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "elmevio-recent-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Kept so Dispose can put back the value that was in place before this test, such as the one
    /// ShellApp's module initializer sets; null if none was set.
    /// </summary>
    private readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public RecentSpreadsheetsTests()
    {
        Directory.CreateDirectory(_folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _folder);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        ShellApp.DeleteFolder(_folder);
    }

    [Fact]
    public void RecentListKeepsOpenedSheetsNewestFirstAndFollowsRenameAndRemove()
    {
        string first = SaveSheet("first"), second = SaveSheet("second"), gone = SaveSheet("gone");
        var service = new SpreadsheetService();
        service.AddRecentSpreadsheet(first);
        // The pauses keep the three entries apart in time, so the newest-first order checked below
        // cannot rest on a tie.
        Thread.Sleep(20);
        service.AddRecentSpreadsheet(gone);
        Thread.Sleep(20);
        service.AddRecentSpreadsheet(second);
        // Deleted after it was recorded: the reload is expected to drop the entry whose file is
        // gone, leaving second then first.
        File.Delete(gone);

        var reloaded = new SpreadsheetService();
        reloaded.LoadRecentFiles();
        Assert.Equal(new[] { "second", "first" }, reloaded.RecentSpreadsheets.Select(e => e.Name));
        Assert.True(File.Exists(SpreadsheetService.RecentFilesPath));
        Assert.StartsWith(_folder, SpreadsheetService.RecentFilesPath);

        // Index 1 is first, renamed with its file. Removing second drops only its entry, and its
        // file is still there at the end.
        reloaded.RenameSpreadsheet(reloaded.RecentSpreadsheets[1], "renamed");
        reloaded.RemoveRecentSpreadsheet(reloaded.RecentSpreadsheets.Single(e => e.Name == "second"));

        var after = new SpreadsheetService();
        after.LoadRecentFiles();
        var entry = Assert.Single(after.RecentSpreadsheets);
        Assert.Equal(("renamed", Path.Combine(_folder, "renamed" + Spreadsheet.FileExtension)), (entry.Name, entry.Path));
        Assert.True(File.Exists(second));
    }

    private string SaveSheet(string name)
    {
        string path = Path.Combine(_folder, name + Spreadsheet.FileExtension);
        using var sheet = new Spreadsheet();
        sheet.SaveAs(path);
        return path;
    }
}
