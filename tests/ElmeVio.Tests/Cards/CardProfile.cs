using ElmeVio.Data.Settings;
using ElmeVio.Tests.Shell;

namespace ElmeVio.Tests.Cards;

/// <summary>
/// The card designer's tests change the process environment (the profile folder) and the app's static settings,
/// so they run alone, after the parallel ones.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class CardDesignerCollection
{
    public const string Name = "CardDesigner";
}

/// <summary>
/// A temporary profile: %LocalAppData% (XDG_DATA_HOME here), where CardService keeps recent.json and
/// SettingsManager settings.json, plus a default card folder and another folder for designs.
/// </summary>
public sealed class CardProfile : IDisposable
{
    private readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly APIServices.AnalyticsService? _settingsAnalytics = SettingsManager.AnalyticsService;

    public string Root { get; } = Path.Combine(Path.GetTempPath(), $"elmevio-cards-{Guid.NewGuid():N}");
    public string DefaultFolder => Path.Combine(Root, "Designs");
    public string OtherFolder => Path.Combine(Root, "Elsewhere");

    public CardProfile()
    {
        Directory.CreateDirectory(DefaultFolder);
        Directory.CreateDirectory(OtherFolder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        // No analytics for the settings written here.
        SettingsManager.AnalyticsService = null;
        SettingsManager.SaveSettings(new HubSettings { DefaultCardFolder = DefaultFolder, UnitsOfMeasurement = "mm" });
    }

    public string WriteCard(string folder, string name, string preview = "data:image/png;base64,AAAA")
    {
        string path = Path.Combine(folder, name + Data.Cards.CardService.FileExtension);
        File.WriteAllText(path, $$$"""{"about":{"format":1,"preview":"{{{preview}}}","type":{"name":"CR80"}},"front":{"objects":[]},"back":null}""");
        return path;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        SettingsManager.AnalyticsService = _settingsAnalytics;
        ShellApp.DeleteFolder(Root);
    }
}
