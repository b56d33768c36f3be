using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Bunit;
using ElmeVio.APIServices;
using ElmeVio.Components;
using ElmeVio.Components.Dialogs;
using ElmeVio.Data;
using ElmeVio.Data.Cards;
using ElmeVio.Data.Settings;
using ElmeVio.Data.Spreadsheets;
using ElmeVio.Notifications;
using ElmeVio.Pages.Cards;
using ElmeVio.Platforms.Windows;
using ElmeVio.Printer;
using ElmeVio.Resources;
using ElmeVio.Tests.Host;
using MagSharp.Enums;
using Microsoft.Extensions.DependencyInjection;

namespace ElmeVio.Tests.Cards;

/// <summary>
/// The designer page (/carddesign/designer), and the dashboard beside it, rendered with bUnit under the header, as in
/// the app, with the calls to its JS modules answered by bUnit's JSInterop in place of card-editor.js and the modules
/// beside it.
/// </summary>
[Collection(CardDesignerCollection.Name)]
public sealed class CardEditorTests : IDisposable
{
    private const string SavedDesign = """{"about":{"format":1,"version":"1.0.0","preview":"data:image/png;base64,NEW","type":{"name":"CR80","widthPixels":1013,"heightPixels":642}},"front":{"objects":[{"type":"Textbox","text":"Hi","elementType":"Text"}]},"back":null}""";

    private readonly CardProfile _profile = new();
    private readonly CultureInfo _culture = CultureInfo.CurrentCulture;
    private readonly BunitContext _context = new();
    private readonly BunitJSModuleInterop _editor;
    private readonly BunitJSModuleInterop _zoom;
    private readonly BunitJSModuleInterop _analytics;
    private readonly BunitJSModuleInterop _converter;
    private readonly CardService _cards = new();
    private readonly PrinterService _printers;
    private IRenderedComponent<Header>? _header;

    public CardEditorTests()
    {
        // Analytics events of these jobs go to a closed port on this machine, unless the web API stand-in's
        // address is already set.
        if (Environment.GetEnvironmentVariable("ELMEVIO_ANALYTICS_URL") == null)
            Environment.SetEnvironmentVariable("ELMEVIO_ANALYTICS_URL", "http://127.0.0.1:9/mp/collect");
        // AnalyticsService needs a culture with a region (RegionInfo).
        CultureInfo.CurrentCulture = new CultureInfo("en-GB");
        MauiEssentials.SetAppInfo();

        _context.JSInterop.Mode = JSRuntimeMode.Loose;
        _editor = _context.JSInterop.SetupModule("./js/card-editor.js");
        _editor.Setup<string>("save").SetResult(SavedDesign);
        _zoom = _context.JSInterop.SetupModule("./js/modules/zoom.js");
        _analytics = _context.JSInterop.SetupModule("./js/modules/analytics.js");
        _analytics.Setup<string[]>("getCardContentForAnalytics", _ => true).SetResult(["Save_Card_Type", "CR80"]);
        _converter = _context.JSInterop.SetupModule("./js/modules/converter.js");

        _printers = new PrinterService();
        _context.Services.AddSingleton(_cards);
        _context.Services.AddSingleton(new SpreadsheetService());
        _context.Services.AddSingleton(_printers);
        _context.Services.AddSingleton(new AnalyticsService());
        _context.Services.AddSingleton(new PageHistoryState());
        _context.Services.AddSingleton<INotificationService<NotificationBase>>(new NoNotifications());
        _context.Services.AddSingleton<IEyeDropperTool>(new EyedropperTool());
    }

    public void Dispose()
    {
        // Leaving the page, as the app does, unhooks it from the settings (CardEditor.OnLocationChanged).
        _cards.IsDirty = false;
        _context.Services.GetRequiredService<Microsoft.AspNetCore.Components.NavigationManager>().NavigateTo("/");
        _context.Dispose();
        _printers.WaitForPollingToFinish().Wait();
        CardEditor.Features = null;
        MauiProgram.SetCloseFunction(null);
        CultureInfo.CurrentCulture = _culture;
        _profile.Dispose();
    }

    private IRenderedComponent<CardEditor> RenderEditor()
    {
        _header = _context.Render<Header>();
        var page = _context.Render<CardEditor>();
        page.WaitForAssertion(() => Assert.Contains(_editor.Invocations, i => i.Identifier == "setLocalisedStrings"), TimeSpan.FromSeconds(10));
        return page;
    }

    private static string StringArg(JSRuntimeInvocation invocation, int index) => (string)invocation.Arguments[index]!;

    [Fact]
    public void NewDesignDrawsBlankSidesOfTheChosenSizeWithItsFeatures()
    {
        // As the dashboard leaves it (CardDashboard.ClickedCardType, GoToDesignerBlank).
        _cards.OpenNew(CardType.AllTypes.First(t => t.CardSize == CardSize.CR80));
        CardEditor.Features = new Features { doubleSided = true, ISOstripe = true, smartChip8pin = true };

        var page = RenderEditor();

        Assert.Equal(
            ["reset", "setDotNetRef", "setHUBSettings", "setHUBVersion", "startDesigner", "setFeatures", "createBlankSides", "setupFeatures", "registerBlankCard", "setupZoom", "setLocalisedStrings"],
            _editor.Invocations.Select(i => i.Identifier).Take(11));
        using var features = JsonDocument.Parse(StringArg(_editor.Invocations["setFeatures"].Single(), 0));
        Assert.True(features.RootElement.GetProperty("doubleSided").GetBoolean());
        Assert.True(features.RootElement.GetProperty("ISOstripe").GetBoolean());
        Assert.True(features.RootElement.GetProperty("smartChip8pin").GetBoolean());
        var sides = _editor.Invocations["createBlankSides"].Single();
        Assert.Equal((1013, 642), ((int)sides.Arguments[0]!, (int)sides.Arguments[1]!));
        using var type = JsonDocument.Parse(StringArg(sides, 2));
        Assert.Equal("CR80", type.RootElement.GetProperty("name").GetString());
        Assert.Equal("mm", JsonDocument.Parse(StringArg(_editor.Invocations["setHUBSettings"].Single(), 0)).RootElement.GetProperty("UnitsOfMeasurement").GetString());

        Assert.Empty(page.FindAll(".designer-loading"));
        Assert.Equal("86mm x 54mm", page.Find(".card-size-readout").TextContent);
        Assert.Equal(15, page.FindAll(".toggle-color-tile").Count);
        Assert.Contains($"{Localizations.NewCardDesign} ({Localizations.Unsaved})", _header!.Markup);
        Assert.True(_cards.IsDirty);
    }

    [Fact]
    public void ToolbarColoursZoomAndCardTypeReachTheDesigner()
    {
        _cards.OpenNew(CardType.AllTypes.First(t => t.CardSize == CardSize.CR80));
        var page = RenderEditor();
        JSRuntimeInvocation Last(BunitJSModuleInterop module) => module.Invocations.Last();

        page.FindAll("button").First(b => b.TextContent.Trim() == Localizations.Text).Click();
        Assert.Equal(("addElement", "text"), (Last(_editor).Identifier, StringArg(Last(_editor), 0)));
        page.FindAll("button").First(b => b.TextContent.Trim() == Localizations.Barcode).Click();
        page.FindAll(".designer-menu button").Single(b => b.TextContent == "EAN-13").Click();
        Assert.Equal(("addElement", "barcode", "ean13"), (Last(_editor).Identifier, StringArg(Last(_editor), 0), StringArg(Last(_editor), 1)));
        Assert.Empty(page.FindAll(".designer-menu"));

        // A preset colour of the text picker goes to the selected element in the designer.
        page.Find("#color-tile-text-color-input-ed1c24").Click();
        var colour = _editor.Invocations["colorChanged"].Last();
        Assert.Equal(("text-color-input", "#ed1c24"), (StringArg(colour, 0), StringArg(colour, 1)));

        page.Find(".bi-zoom-in").ParentElement!.Click();
        Assert.Equal("zoomIn", Last(_zoom).Identifier);

        page.Find(".bi-aspect-ratio").ParentElement!.Click();
        page.FindAll(".card-type-option").Single(o => o.QuerySelector("span")!.TextContent == "Xtended").Click();
        var resize = _editor.Invocations["setCardType"].Single();
        Assert.Equal((1288, 642, "Xtended"), ((int)resize.Arguments[0]!, (int)resize.Arguments[1]!, JsonDocument.Parse(StringArg(resize, 2)).RootElement.GetProperty("name").GetString()));
        Assert.Equal(CardSize.Xtended, _cards.CurrentCardType.CardSize);
        Assert.Equal("109mm x 54mm", page.Find(".card-size-readout").TextContent);
    }

    [Fact]
    public void OpenedDesignShowsItsEncodingAndSaveKeepsPreviewAndEncoding()
    {
        // Track 2 takes digits only, so the manual text "ABC" fails validation.
        string path = Path.Combine(_profile.OtherFolder, "Staff.card");
        string opened = """{"about":{"format":1,"preview":"data:image/png;base64,OLD","type":{"name":"CR80"}},"front":{"objects":[]},"back":null,"encoding":{"type":"magstripe (iso)","tracks":{"track2":{"titles":["ABC"],"template":"{ABC}"}},"manualTextEntries":["ABC"]}}""";
        File.WriteAllText(path, opened);
        _converter.Setup<string>("convertCardDesign", _ => true).SetResult(opened);
        _cards.Open(path);

        var page = RenderEditor();

        Assert.Equal(opened, StringArg(_editor.Invocations["fileOpened"].Single(), 0));
        page.WaitForAssertion(() => Assert.NotEmpty(page.FindAll(".encoding-error-icon")));
        Assert.Empty(page.FindAll(".encoding-valid-icon"));
        Assert.False(string.IsNullOrWhiteSpace(page.Find(".encoding-error-icon").GetAttribute("title")));

        page.FindAll("button").First(b => b.TextContent.Trim() == Localizations.Save).Click();

        page.WaitForAssertion(() => Assert.Contains("NEW", File.ReadAllText(path)));
        using var saved = JsonDocument.Parse(File.ReadAllText(path));
        Assert.Equal("data:image/png;base64,NEW", saved.RootElement.GetProperty("about").GetProperty("preview").GetString());
        Assert.Equal("Hi", saved.RootElement.GetProperty("front").GetProperty("objects")[0].GetProperty("text").GetString());
        Assert.Equal("{ABC}", saved.RootElement.GetProperty("encoding").GetProperty("tracks").GetProperty("track2").GetProperty("template").GetString());
        Assert.Equal("data:image/png;base64,NEW", new CardService().Read(path).base64preview);
        Assert.False(_cards.IsDirty);
        Assert.Contains($"Staff ({Localizations.Saved})", _header!.Markup);
        Assert.Single(_analytics.Invocations["getCardContentForAnalytics"]);
    }

    [Fact]
    public void RelinkAfterTheSpreadsheetChangedSendsItsNewStructure()
    {
        string sheet = Path.Combine(_profile.OtherFolder, "staff" + Spreadsheet.FileExtension);
        var model = new SpreadsheetDataModel { Titles = { ["A"] = "Name", ["B"] = "Photo" }, Columns = { ["A"] = "text", ["B"] = SpreadsheetImporter.ImageColumnType } };
        using (var spreadsheet = new Spreadsheet(model))
            spreadsheet.SaveAs(sheet);
        // The design was linked while column B held text.
        string path = Path.Combine(_profile.OtherFolder, "Staff.card");
        string opened = $$$$"""{"about":{"format":1,"preview":"","type":{"name":"CR80"}},"front":{"objects":[]},"back":null,"spreadsheet":{"path":{{{{JsonSerializer.Serialize(sheet)}}}},"columns":{"A":"text","B":"text"},"titles":{"A":"Name","B":"Photo"}}}""";
        File.WriteAllText(path, opened);
        _converter.Setup<string>("convertCardDesign", _ => true).SetResult(opened);
        _editor.Setup<List<CardElement>>("getCardElements", _ => true).SetResult([]);
        _cards.Open(path);
        var manager = _context.Render<DialogManager>();
        RenderEditor();

        manager.WaitForAssertion(() => manager.FindAll("button").Single(b => b.TextContent == Localizations.Yes).Click(), TimeSpan.FromSeconds(10));
        manager.WaitForAssertion(() => manager.FindAll("button").Single(b => b.TextContent == Localizations.Continue).Click(), TimeSpan.FromSeconds(10));

        manager.WaitForAssertion(() => Assert.Contains(_editor.Invocations, i => i.Identifier == "relinkSpreadsheetColumns"), TimeSpan.FromSeconds(10));
        using var layout = JsonDocument.Parse(StringArg(_editor.Invocations["relinkSpreadsheetColumns"].Single(), 1));
        Assert.Equal(SpreadsheetImporter.ImageColumnType, layout.RootElement.GetProperty("columns").GetProperty("B").GetString());
    }

    [Fact]
    public async Task DashboardShowsTheRecentDesignsAgainOnceASettingChanges_AndTheLeftPagesNoLongerHearTheCardService()
    {
        _cards.Open(_profile.WriteCard(_profile.OtherFolder, "Visitor"));
        _cards.OpenNew(CardType.AllTypes.First(t => t.CardSize == CardSize.CR80));
        RenderEditor();
        var dashboard = _context.Render<CardDashboard>();
        dashboard.WaitForAssertion(() => Assert.Contains("Visitor", dashboard.Markup));

        await dashboard.InvokeAsync(() =>
        {
            var settings = SettingsManager.Current;
            settings.UnitsOfMeasurement = "in";
            SettingsManager.SaveSettings(settings);
        });
        dashboard.WaitForAssertion(() => Assert.Contains("Visitor", dashboard.Markup), TimeSpan.FromSeconds(5));

        await _context.DisposeComponentsAsync();
        Assert.Null(typeof(CardService).GetField(nameof(CardService.OnError), BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_cards));
        Assert.Null(typeof(CardService).GetField(nameof(CardService.OnCardSaved), BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_cards));
    }

    private sealed class NoNotifications : INotificationService<NotificationBase>
    {
        public Task DeleteNotification<TNotification>(INotification notification) where TNotification : NotificationBase => Task.CompletedTask;
        public Task<IEnumerable<INotification>> GetAllNotifications() => Task.FromResult<IEnumerable<INotification>>([]);
        public Task NewNotificationToAdd(INotification notification) => Task.CompletedTask;
        public Task UpdateExistingNotification(INotification notification) => Task.CompletedTask;
    }
}
