using System.Text.Json;
using ElmeVio.Data.Cards;

namespace ElmeVio.Tests.Cards;

/// <summary>
/// CardService's rules for the recent designs (Home and the dashboard), rename, read and save, on files in a
/// temporary profile.
/// </summary>
[Collection(CardDesignerCollection.Name)]
public sealed class CardServiceTests : IDisposable
{
    private readonly CardProfile _profile = new();

    public void Dispose() => _profile.Dispose();

    private static string[] RecentJson() => JsonSerializer.Deserialize<string[]>(File.ReadAllText(CardService.RecentFilesPath))!;

    [Fact]
    public async Task RecentDesignsAreOpenedOnesAndTheDefaultFolderNewestFirst()
    {
        string harvested = _profile.WriteCard(_profile.DefaultFolder, "Harvested");
        string first = _profile.WriteCard(_profile.OtherFolder, "First");
        string second = _profile.WriteCard(_profile.OtherFolder, "Second");
        string gone = _profile.WriteCard(_profile.OtherFolder, "Gone");
        var service = new CardService();
        await service.LoadRecentFiles();
        service.Open(first);
        service.Open(second);
        service.Open(gone);
        File.Delete(gone);
        File.SetLastAccessTime(harvested, DateTime.Now.AddHours(-1));
        File.SetLastAccessTime(first, DateTime.Now.AddHours(-2));
        File.SetLastAccessTime(second, DateTime.Now.AddHours(-3));

        // Only the designs the user opened are kept in recent.json; the default folder is read again each time.
        Assert.Equal([first, second, gone], RecentJson());
        var reloaded = new CardService();
        await reloaded.LoadRecentFiles();

        Assert.Equal(["Harvested", "First", "Second"], reloaded.GetRecentFiles().Select(c => c.name));
        Assert.All(reloaded.GetRecentFiles(), c => Assert.Equal("data:image/png;base64,AAAA", c.base64preview));
    }

    [Fact]
    public async Task RenameMovesTheFileAndItsRecentEntry()
    {
        string path = _profile.WriteCard(_profile.OtherFolder, "Badge");
        var service = new CardService();
        await service.LoadRecentFiles();
        service.Open(path);

        service.RenameCardFile(service.GetRecentFiles().Single(), "Visitor badge");

        string renamed = Path.Combine(_profile.OtherFolder, "Visitor badge.card");
        Assert.False(File.Exists(path));
        Assert.True(File.Exists(renamed));
        var entry = Assert.Single(service.GetRecentFiles());
        Assert.Equal(("Visitor badge", renamed), (entry.name, entry.path));
        Assert.Equal([renamed], RecentJson());
        // The open design follows its file: saving it writes the renamed one.
        service.Save("{}");
        Assert.Equal("{}", File.ReadAllText(renamed));
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void ReadTakesJsonAndPreviewAndReportsADesignWithoutPreview()
    {
        string good = _profile.WriteCard(_profile.OtherFolder, "Good", "data:image/png;base64,GOOD");
        string bad = Path.Combine(_profile.OtherFolder, "Bad.card");
        File.WriteAllText(bad, """{"about":{"type":{"name":"CR80"}}}""");
        var service = new CardService();
        var errors = new List<string>();
        service.OnError += errors.Add;

        var card = service.Read(good);
        var broken = service.Read(bad);

        Assert.Equal(("Good", "data:image/png;base64,GOOD", File.ReadAllText(good)), (card.name, card.base64preview, card.json));
        Assert.Equal(("Bad", bad, string.Empty, string.Empty), (broken.name, broken.path, broken.json, broken.base64preview));
        Assert.Single(errors);
    }

    [Fact]
    public async Task SaveWritesTheOpenDesignWithItsNewPreview()
    {
        string path = _profile.WriteCard(_profile.OtherFolder, "Badge", "data:image/png;base64,OLD");
        var service = new CardService();
        int saved = 0;
        service.OnCardSaved += () => saved++;
        service.Open(path);
        service.IsDirty = true;
        string json = """{"about":{"format":1,"preview":"data:image/png;base64,NEW","type":{"name":"CR79"}},"front":{"objects":[]},"back":null}""";

        Assert.True(service.SaveOrSaveAs(json));

        Assert.Equal(1, saved);
        Assert.Equal(json, File.ReadAllText(path));
        var reloaded = new CardService();
        await reloaded.LoadRecentFiles();
        Assert.Equal("data:image/png;base64,NEW", reloaded.GetRecentFiles().Single().base64preview);
        Assert.Equal("CR79", CardType.ExtractFromJson(File.ReadAllText(path)).name);
    }

    [Fact]
    public void SaveAsWithANameTypedWithoutTheExtensionWritesADesignFile()
    {
        // The user types "badge" in the file dialog.
        Assert.True(SaveAsThroughZenity($"echo '{Path.Combine(_profile.OtherFolder, "badge")}'"));

        Assert.Equal(["badge.card"], Directory.GetFiles(_profile.OtherFolder).Select(Path.GetFileName));
    }

    [Fact]
    public void SaveAsAsksBeforeTheAddedExtensionNamesAnExistingFileAndKeepsADottedNamesType()
    {
        string existing = _profile.WriteCard(_profile.OtherFolder, "badge", "data:image/png;base64,KEPT");
        string before = File.ReadAllText(existing);

        // The user types "badge", answers No to replacing badge.card, and then types "badge.v2".
        Assert.True(SaveAsThroughZenity(
            $"case \"$1\" in --question) echo asked >> '{_profile.Root}/asked'; exit 1;; esac\n" +
            $"[ -e '{_profile.Root}/asked' ] && echo '{Path.Combine(_profile.OtherFolder, "badge.v2")}' || echo '{Path.Combine(_profile.OtherFolder, "badge")}'"));

        Assert.Equal(["asked"], File.ReadAllLines(Path.Combine(_profile.Root, "asked")));
        Assert.Equal(before, File.ReadAllText(existing));
        Assert.Equal(["badge.card", "badge.v2.card"], Directory.GetFiles(_profile.OtherFolder).Select(Path.GetFileName).Order());
    }

    /// <summary>
    /// Saves a new design with Save As, where the file dialog is a zenity script, first on PATH.
    /// </summary>
    private bool SaveAsThroughZenity(string script)
    {
        string zenity = Path.Combine(_profile.Root, "zenity");
        File.WriteAllText(zenity, "#!/bin/sh\n" + script + "\n");
        File.SetUnixFileMode(zenity, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        string? path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", _profile.Root + ":" + path);
        try
        {
            return new CardService().SaveAs(File.ReadAllText(_profile.WriteCard(_profile.DefaultFolder, "New")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public void SampleDesignsShipWithTheAppAndRead()
    {
        // Where the dashboard's Samples tab reads them (CardDashboard.LoadSampleDesigns).
        string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "CardSamples");
        var service = new CardService();

        var samples = Directory.GetFiles(folder, "*.card").Select(service.Read).ToList();

        Assert.True(samples.Count >= 2);
        Assert.All(samples, s => Assert.StartsWith("data:image/png;base64,", s.base64preview));
        Assert.All(samples, s => Assert.Contains(CardType.ExtractFromJson(s.json).name, CardType.AllTypes.Select(t => t.name)));
    }
}
