using System.Text.Json;
using System.Threading.Tasks;
using ElmeVio.FilePickers;

namespace ElmeVio.Data.Spreadsheets;

/// <summary>
/// Manages spreadsheet-related functionality, including recent files and file dialog operations.
/// </summary>
public class SpreadsheetService
{
    /// <summary>
    /// Raised when the recent spreadsheets list has been updated.
    /// </summary>
    public event Action? RecentSpreadsheetsUpdated;

    /// <summary>
    /// The currently selected spreadsheet in the designer.
    /// </summary>
    public RecentSpreadsheetEntry? DesignerSelectedSpreadsheet { get; set; }
    
    /// <summary>
    /// The currently loaded spreadsheet.
    /// </summary>
    public Spreadsheet? CurrentSpreadsheet { get; set; }

    /// <summary>
    /// The file extension for spreadsheets managed by this service.
    /// </summary>
    public const string FileExtension = ".mcss";

    /// <summary>
    /// The path to the file that stores recently accessed spreadsheet metadata.
    /// </summary>
    public static string RecentFilesPath => Constants.GetLocalApplicationDataDirectory("recent_spreadsheets.json");

    /// <summary>
    /// Gets the list of recently accessed spreadsheet entries, sorted by last opened date.
    /// </summary>
    public List<RecentSpreadsheetEntry> RecentSpreadsheets { get; private set; } = [];

    /// <summary>
    /// Loads recent spreadsheet entries from the disk, filters out non-existent files, and sorts them by last opened.
    /// </summary>
    public void LoadRecentFiles()
    {
        if (!File.Exists(RecentFilesPath))
        {
            RecentSpreadsheets = [];
            return;
        }

        var json = File.ReadAllText(RecentFilesPath);

        var entries = JsonSerializer.Deserialize<List<RecentSpreadsheetEntry>>(json);
        // Sorting newest first keeps that order for the list built below. Entries whose files no
        // longer exist are dropped but are not rewritten to disk until the next save.
        entries?.Sort((a, b) => b.LastOpened.CompareTo(a.LastOpened));
        
        RecentSpreadsheets = entries?.Where(f => File.Exists(f.Path)).ToList() ?? [];
    }

    /// <summary>
    /// Opens the file dialog to allow the user to select and open a spreadsheet file.
    /// Adds the selected file to the known entries.
    /// </summary>
    /// <returns>The <see cref="RecentSpreadsheetEntry"/> for the selected file, or <c>null</c> if no file was selected.</returns>
    public RecentSpreadsheetEntry? ShowOpenDialog()
    {
        string path = FileOpenPicker.Show(["*.mcss"]);

        if (string.IsNullOrWhiteSpace(path))
            return null;

        return AddRecentSpreadsheet(path);
    }

    /// <summary>
    /// Adds <paramref name="path"/> to the list of recent spreadsheet entries and updates the underlying file.
    /// </summary>
    /// <param name="path">The path to the spreadsheet file.</param>
    /// <exception cref="InvalidDataException">Thrown when the file does not exist or has the wrong extension.</exception>
    public RecentSpreadsheetEntry AddRecentSpreadsheet(string path)
    {
        // Extension comparison is case sensitive, so ".MCSS" is rejected.
        if (!File.Exists(path) || Path.GetExtension(path) != FileExtension)
            throw new InvalidDataException("Invalid path string: " + path);

        // Paths match by exact string, so differently cased or formatted paths to one file count
        // as separate entries.
        int ix = RecentSpreadsheets.FindIndex(r => r.Path == path);

        if (ix != -1)
            RecentSpreadsheets.RemoveAt(ix);
        
        var newInstance = new RecentSpreadsheetEntry
        {
            Path = path,
            Name = Path.GetFileNameWithoutExtension(path),
            LastOpened = DateTime.Now
        };
        
        // The new entry goes to the front, so the list stays newest first.
        RecentSpreadsheets.Insert(0, newInstance);
        SaveRecentSpreadsheets();
        return newInstance;
    }

    /// <summary>
    /// Removes the specified spreadsheet from the recent files list and updates the underlying file.
    /// </summary>
    /// <param name="spreadsheet">The spreadsheet entry to remove.</param>
    public void RemoveRecentSpreadsheet(RecentSpreadsheetEntry spreadsheet)
    {
        int ix = RecentSpreadsheets.FindIndex(r => r.Path == spreadsheet.Path);

        if (ix != -1)
        {
            RecentSpreadsheets.RemoveAt(ix);
            SaveRecentSpreadsheets();
        }
    }

    /// <summary>
    /// Renames the specified spreadsheet file on disk and updates the recent files list accordingly.
    /// </summary>
    /// <param name="spreadsheet">The spreadsheet entry to rename.</param>
    /// <param name="newName">The new name for the file (without extension).</param>
    public void RenameSpreadsheet(RecentSpreadsheetEntry spreadsheet, string newName)
    {
        if (!File.Exists(spreadsheet.Path) || Path.GetExtension(spreadsheet.Path) != FileExtension)
            throw new InvalidDataException("Invalid path string: " + spreadsheet.Path);

        string newPath = Path.Combine(Path.GetDirectoryName(spreadsheet.Path) ?? string.Empty, newName + FileExtension);

        // File.Move throws if newPath already exists, so an existing file is never overwritten.
        // The list is left unchanged when the move fails.
        File.Move(spreadsheet.Path, newPath);

        int ix = RecentSpreadsheets.FindIndex(r => r.Path == spreadsheet.Path);

        if (ix != -1)
        {
            RecentSpreadsheets.RemoveAt(ix);
            // Keeping the old LastOpened time means a rename does not move the entry up the recent
            // order.
            RecentSpreadsheets.Add(new RecentSpreadsheetEntry
            {
                Path = newPath,
                Name = newName,
                LastOpened = spreadsheet.LastOpened
            });

            SaveRecentSpreadsheets();
        }
    }

    /// <summary>
    /// Saves the current recent spreadsheets list to disk and triggers the update event.
    /// </summary>
    private void SaveRecentSpreadsheets()
    {
        var json = JsonSerializer.Serialize(RecentSpreadsheets);
        File.WriteAllText(RecentFilesPath, json);
        // Listeners are notified only after the file is written, so they can reload from disk.
        RecentSpreadsheetsUpdated?.Invoke();
    }

    /// <summary>
    /// Loads a spreadsheet and its JSON data from disk.
    /// </summary>
    /// <param name="filePath">File path to the spreadsheet.</param>
    /// <returns>The parsed spreadsheet data model.</returns>
    public static async Task<SpreadsheetDataModel> LoadSpreadsheetAsync(string filePath)
    {
        using var spreadsheet = new Spreadsheet(filePath);
        // Reading the JSON runs on a worker thread so a large sheet does not block the caller.
        return SpreadsheetDataModel.FromJson(await Task.Run(spreadsheet.GetJson));
    }
}
