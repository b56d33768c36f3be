/*
 * Tracks the single card design being edited and the list of recently used .card files, reading
 * and writing those files as JSON text. Open, Save, SaveAs, OpenNew and Close change the shared
 * current-card state in CurrentOpenCard, CurrentCardType, IsSavedCardOpen and IsDirty, and Open
 * also records the card in the recent list. That list mixes cards found by scanning the default
 * folder, which are never written to recent.json, with paths kept in recent.json; LoadRecentFiles
 * rebuilds it, and each change that calls SaveRecentFiles rewrites the persisted part. Recency
 * order comes from each file's last access time, so Read restores that time and Open sets it to
 * now.
 */
using ElmeVio.Data.Settings;
using ElmeVio.FilePickers;
using ElmeVio.Resources;
using MagSharp.Enums;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading.Tasks;

namespace ElmeVio.Data.Cards;

/// <summary>
/// Value type compared by all four members; json holds the whole file text and base64preview the
/// about.preview value read from it.
/// </summary>
public record struct CardFile(string json, string path, string name, string base64preview);

public class CardService
{
    /// <summary>
    /// Set by the constructor, so it refers to the most recently constructed CardService.
    /// </summary>
    public static CardService Instance { get; private set; } = null!;
    public const string FileExtension = ".card";
    /// <summary>
    /// True after Open or OpenSampleCard and false after OpenNew or Close; Save writes only while
    /// it is true and the current path is not blank.
    /// </summary>
    public bool IsSavedCardOpen = false;
    /// <summary>
    /// Open clears it and OpenSampleCard sets it; nothing else in this class changes it.
    /// </summary>
    public bool IsDirty = false;
    public CardFile CurrentOpenCard;
    public CardType CurrentCardType;
    public static string RecentFilesPath => Constants.GetLocalApplicationDataDirectory("recent.json");

    public static string DefaultFolderLocation => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), Localizations.DefaultFolderName);

    public event Action? OnCardSaved;
    public event Action<string>? OnError;
    private readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(CardService));
    /// <summary>
    /// Entries from the default folder scan have HarvestedFromDefault true, entries from
    /// recent.json or Open have it false, and only the latter are persisted.
    /// </summary>
    private List<RecentCardEntry> recentFileEntries = [];
    public CardService()
    {
        Instance = this;
    }

    public void RenameCardFile(CardFile file, string newName)
    {
        if (File.Exists(file.path))
        {
            string? directory = Path.GetDirectoryName(file.path) ?? string.Empty;
            string newFilePath = Path.Combine(directory, newName + FileExtension);
            File.Move(file.path, newFilePath);
            // The open card follows its file, so a later save writes the renamed file.
            if (CurrentOpenCard.path == file.path)
                CurrentOpenCard = CurrentOpenCard with { path = newFilePath, name = newName };
            // Re-reading from the new path refreshes name and path in the entry while keeping
            // whether it came from the folder scan; file is a copy, so changing its path affects
            // only this method.
            int index = recentFileEntries.FindIndex(x => x.CardFile.path == file.path);
            if (index > -1)
            {
                file.path = newFilePath;
                bool harvestedFromDefault = recentFileEntries[index].HarvestedFromDefault;
                recentFileEntries[index] = new(Read(file.path), harvestedFromDefault);
                // Only files outside the default folder need recent.json rewritten, since files
                // inside it are found again by the next folder scan; the comparison is an exact
                // string match.
                if (directory != SettingsManager.Current.DefaultCardFolder)
                    SaveRecentFiles();
            }
        }
    }

    public static string SelectDefaultFolderLocation()
    {
        if (FolderPicker.Show() is string path && !string.IsNullOrWhiteSpace(path))
        {
            return path;
        }
        return SettingsManager.Current.DefaultCardFolder;
    }

    public void Open(string path)
    {
        Open(Read(path));
    }
    public void Open(CardFile card)
    {
        CurrentOpenCard = card;
        IsSavedCardOpen = true;
        IsDirty = false;
        // Setting the access time to now moves this card to the top of GetRecentFiles.
        File.SetLastAccessTime(card.path, DateTime.Now);
        int index = recentFileEntries.FindIndex(f => f.CardFile.path == CurrentOpenCard.path);
        if (index > -1)
        {
            // Marking the entry as not harvested puts a card opened from the default folder into
            // recent.json as well.
            recentFileEntries[index] = new(CurrentOpenCard, false);
        }
        else
        {
            recentFileEntries.Add(new(CurrentOpenCard, false));
        }
        // Empty or unparsable json falls back to the first type in CardType.AllTypes.
        CurrentCardType = CardType.ExtractFromJson(CurrentOpenCard.json);
        SaveRecentFiles();
    }

    public void OpenSampleCard(CardFile card)
    {
        CurrentOpenCard = card;
        IsSavedCardOpen = true;
        // A sample card starts dirty and is not added to the recent list, so nothing is persisted
        // until it is saved.
        IsDirty = true;
        CurrentCardType = CardType.ExtractFromJson(CurrentOpenCard.json);
    }

    public void OpenNew(CardType cardType)
    {
        IsSavedCardOpen = false;
        // default leaves path null, which SaveOrSaveAs treats as unsaved and routes to SaveAs.
        CurrentOpenCard = default;
        CurrentCardType = cardType;
    }

    public void OpenNew(CardSize cardSize)
    {
        IsSavedCardOpen = false;
        CurrentOpenCard = default;
        // For example CardSize.Xtended140 selects the "Xtended (140mm)" type; a size with no
        // listed type falls back to AllTypes[0], the CR80 type.
        var selectedCardType = CardType.AllTypes.FirstOrDefault(ct => ct.CardSize == cardSize, CardType.AllTypes[0]);
        CurrentCardType = selectedCardType;
    }

    public CardFile Read(string path)
    {
        try
        {
            // Reading a .card file updates its last access time, which is used to order the
            // recent file history. Reading alone should not change that order, especially when
            // harvesting a .card file from the default folder, so the original time is restored.
            DateTime fileLastAccessTime = File.GetLastAccessTime(path);
            string jsonFile = File.ReadAllText(path);
            try
            {
                File.SetLastAccessTime(path, fileLastAccessTime);
            }
            catch (UnauthorizedAccessException ex)
            {
                log.Error("An error occurred while trying to update the last access time of the file: " + ex.Message, ex);
            }
            using JsonDocument document = JsonDocument.Parse(jsonFile);
            // The file must be a JSON object with an about object holding a preview property; its
            // text becomes base64preview, and a missing property throws into the catch below.
            JsonElement root = document.RootElement.GetProperty("about");
            JsonElement previewProperty = root.GetProperty("preview");

            return new CardFile(
                json: jsonFile,
                path: path,
                name: Path.GetFileNameWithoutExtension(path),
                base64preview: previewProperty.ToString()
            );
        }
        catch (Exception ex)
        {
            // Read does not throw: any failure logs, raises OnError and returns a card with empty
            // json and preview but the requested path and name.
            log.Error("An error occurred while trying to read the file.", ex);
            OnError?.Invoke("Error opening file");
            return new()
            {
                json = string.Empty,
                path = path,
                name = Path.GetFileNameWithoutExtension(path),
                base64preview = string.Empty
            };
        }
    }

    /// <summary>
    /// Save the file, if no file is open, call the save as...
    /// </summary>
    public bool SaveOrSaveAs(string json)
    {
        // Returns false only when Save As was cancelled; the else branch already passes Save's own
        // guard, so Save writes there.
        bool wasSaved = true;
        if (!IsSavedCardOpen || string.IsNullOrWhiteSpace(CurrentOpenCard.path))
        {
            wasSaved = SaveAs(json);
        }
        else
        {
            Save(json);
        }
        return wasSaved;
    }

    public void Save(string json)
    {
        if (!IsSavedCardOpen || string.IsNullOrWhiteSpace(CurrentOpenCard.path))
        {
            return;
        }
        // Keeps the in-memory copy equal to the file just written.
        CurrentOpenCard.json = json;
        File.WriteAllText(CurrentOpenCard.path, json);
        OnCardSaved?.Invoke();
    }
    public bool SaveAs(string json)
    {
        if (FileSavePicker.Show(FileExtension, $"{Localizations.NewCardDesign}{FileExtension}") is string path && !string.IsNullOrWhiteSpace(path))
        {
            File.WriteAllText(path, json);
            // Re-reading through Open makes the new file the current card and adds it to the
            // persisted recent list.
            Open(path);
            OnCardSaved?.Invoke();
            return true;
        }
        return false;
    }

    public void Close()
    {
        CurrentOpenCard = default;
        IsSavedCardOpen = false;
    }

    public List<CardFile> GetRecentFiles()
    {
        // One card per path, newest last access time first, with the times read from disk on each
        // call.
        return recentFileEntries
            .Select(r => r.CardFile)
            .GroupBy(x => x.path)
            .Select(g => g.OrderByDescending(x => File.GetLastAccessTime(x.path)).First())
            .OrderByDescending(x => File.GetLastAccessTime(x.path))
            .ToList();
    }
    /// <summary>
    /// Only Open the files, fill the list, don't add to recent
    /// </summary>
    /// <returns></returns>
    public async Task LoadRecentFiles()
    {
        recentFileEntries = [];
        #region defaultFolder

        if (Directory.Exists(SettingsManager.Current.DefaultCardFolder))
        {
            // Only top-level .card files are scanned; they are flagged harvested so
            // SaveRecentFiles leaves them out of recent.json.
            var defaultCardFilePaths = Directory.GetFiles(SettingsManager.Current.DefaultCardFolder, $"*{FileExtension}", SearchOption.TopDirectoryOnly);

            foreach (var filePath in defaultCardFilePaths)
            {
                try
                {
                    CardFile cardFile = Read(filePath);
                    recentFileEntries.Add(new(cardFile, true));
                }
                catch (JsonException ex)
                {
                    log.Error("An error occurred while trying to load card file from default folder: " + ex.Message, ex);
                    continue;
                }
            }
        }
        #endregion
        if (File.Exists(RecentFilesPath))
        {
            try
            {
                var files = JsonSerializer.Deserialize<List<string>>(await File.ReadAllTextAsync(RecentFilesPath)) ?? [];
                foreach (var file in files)
                {
                    if (File.Exists(file))
                    {
                        try
                        {
                            // A path listed in recent.json that was also found in the default
                            // folder replaces the harvested entry with a persisted one, so it
                            // stays in recent.json on the next save.
                            var index = recentFileEntries.FindIndex(f => f.CardFile.path == file);
                            if (index < 0)
                            {
                                recentFileEntries.Add(new(Read(file), false));
                                continue;
                            }
                            recentFileEntries[index] = new(Read(file), false);
                        }
                        catch (JsonException ex)
                        {
                            log.Error("An error occurred while trying to load recent files: " + ex.Message, ex);
                        }
                    }
                }
            }
            catch (JsonException ex)
            {
                log.Error("An error occurred while trying to load recent files: " + ex.Message, ex);
                // A malformed recent.json discards the whole list, including cards already
                // harvested from the default folder.
                recentFileEntries = [];
            }
        }
        // Keeps the first entry for each path.
        recentFileEntries = [.. recentFileEntries.GroupBy(x => x.CardFile.path).Select(g => g.First())];
    }

    public void RemoveRecentCard(CardFile file)
    {
        // Matches on all four CardFile members, not just the path, and the list is persisted even
        // when nothing matched; a harvested card removed here returns on the next folder scan.
        var index = recentFileEntries.FindIndex(x => x.CardFile == file);
        if (index != -1)
        {
            recentFileEntries.RemoveAt(index);
        }
        SaveRecentFiles();
    }

    public (bool success, DateTime fileLastAccessTime) OpenFromFile()
    {
        DateTime fileLastAccessTime = DateTime.MinValue;
        // The picker result must still end in .card, compared case-insensitively.
        if (FileOpenPicker.Show(["*.card"]) is string selectedFile && !string.IsNullOrWhiteSpace(selectedFile) && selectedFile.EndsWith(FileExtension, StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // Captured before Open sets the access time to now, so the caller gets the time
                // the file was last used before this open.
                fileLastAccessTime = File.GetLastAccessTime(selectedFile);
                Open(selectedFile);
                OnCardSaved?.Invoke();
            }
            catch (JsonException ex)
            {
                log.Error("An error occurred while trying to open the file: " + ex.Message, ex);
                OnError?.Invoke("Error opening file");
                return (false, DateTime.MinValue);
            }
            return (true, fileLastAccessTime);
        }
        return (false, DateTime.MinValue);
    }

    private void SaveRecentFiles()
    {
        // Writes paths in list order as an indented JSON array of strings, the format
        // LoadRecentFiles reads back.
        var entries = recentFileEntries.Where(r => !r.HarvestedFromDefault).Select(x => x.CardFile.path).ToArray();
        File.WriteAllText(RecentFilesPath, JsonSerializer.Serialize(entries, new JsonSerializerOptions() { WriteIndented = true }));
    }
}
