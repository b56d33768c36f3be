using System.Reflection;
using System.Text.Json.Nodes;
using Bunit;
using ElmeVio.APIServices;
using ElmeVio.Components;
using ElmeVio.Components.HubToasts;
using ElmeVio.Data;
using ElmeVio.Notifications;
using ElmeVio.Pages.Support;
using ElmeVio.Printer;
using ElmeVio.Resources;
using ElmeVio.Tests.Printers;
using ElmeVio.Tests.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using PrinterEmulator;
using WebApis;

namespace ElmeVio.Tests.Support;

/// <summary>
/// The support pages (bUnit) and the firmware check, with the app's services against the web API stand-in and
/// printers the emulator plays on 127.0.0.110-.119.
/// </summary>
[Collection("WebApis")]
public sealed class SupportTests : IAsyncLifetime
{
    private TestDatabase? _database;
    private readonly BunitContext _context = new();
    private readonly List<IAsyncDisposable> _disposables = new();
    private PrinterService _printerService = null!;
    private NotificationService _notifications = null!;
    private EmulatedPrinter? _emulator;

    public async Task InitializeAsync()
    {
        _database = new TestDatabase("support");
        _printerService = new PrinterService();
        // The service's polling is awaited before any test adds printers to it.
        await _printerService.WaitForPollingToFinish();
        var analytics = new AnalyticsService();
        _notifications = new NotificationService(new NotificationRepo(), analytics);
        // Loose mode makes unplanned JS calls return defaults instead of throwing, and still
        // records them in Invocations, which the troubleshooting tests read.
        _context.JSInterop.Mode = JSRuntimeMode.Loose;
        _context.Services.AddSingleton(_printerService);
        _context.Services.AddSingleton(analytics);
        _context.Services.AddSingleton(new PageHistoryState());
        _context.Services.AddSingleton<INotificationService<NotificationBase>>(_notifications);
    }

    public async Task DisposeAsync()
    {
        // The rendered components are disposed before the emulators and servers they talk to, and
        // the database folder goes last.
        await _context.DisposeAsync();
        foreach (var disposable in _disposables)
            await disposable.DisposeAsync();
        _database?.Dispose();
    }

    /// <summary>A printer the emulator plays, joined as PrinterService joins a set-up printer.</summary>
    private async Task<PrinterInfo> AddEmulatedPrinter(string address, string? errorCode = null)
    {
        // Only the most recently added emulator is kept here; the firmware test reads its Error
        // afterwards.
        _emulator = new EmulatedPrinter(address, errorCode: errorCode);
        _emulator.Start();
        _disposables.Add(_emulator);
        return await _printerService.AddSetUpPrinter(address);
    }

    private IRenderedComponent<T> OpenPage<T>(ICrmService crm, PrinterInfo printer) where T : IComponent
    {
        // bUnit's container can't take new services after the first render, so the CRM client is
        // added before anything renders. OpenPage can therefore run only once per test.
        _context.Services.AddSingleton(crm);
        _context.Render<Header>();
        var navigation = _context.Services.GetRequiredService<NavigationManager>();
        // This yields a URI such as "...?PrinterId=<guid>", which the page uses to look up the
        // printer in PrinterService.
        navigation.NavigateTo(navigation.GetUriWithQueryParameter("PrinterId", printer.Id));
        return _context.Render<T>();
    }

    [Fact]
    public async Task SupportPrinter_FreeTextSearchPagesTheResults_AndAResultOpensItsPage()
    {
        // The stand-in's own data with eight more articles in the printer's class, so that a search fills two pages.
        var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")),
            documentOptions: new() { CommentHandling = System.Text.Json.JsonCommentHandling.Skip })!;
        // With eight more articles the search yields 14 results: ten on page one and four on page
        // two, as the assertions below expect.
        for (var i = 1; i <= 8; i++)
        {
            data["crm"]!["kbArticles"]!.AsArray().Add(new JsonObject { ["id"] = $"kb-guide-{i}", ["name"] = $"Printing guide {i}", ["status"] = "published", ["deleted"] = false, ["description"] = "Printing on each card.", ["permalink_c"] = $"guide-{i}" });
            data["crm"]!["classes"]![0]!["kbArticleIds"]!.AsArray().Add($"kb-guide-{i}");
        }
        // The edited data is written into the database's temporary folder, so it is deleted along
        // with it.
        var dataFile = Path.Combine(_database!.Folder, "data.json");
        File.WriteAllText(dataFile, data.ToJsonString());
        var crmStandIn = WebApisServer.Create(["--urls", "http://127.0.0.1:5082", "--data", dataFile]);
        await crmStandIn.StartAsync();
        _disposables.Add(crmStandIn);
        Environment.SetEnvironmentVariable("ELMEVIO_CRM_URL", "http://127.0.0.1:5082/rest/v11/");
        ICrmService crm;
        try
        {
            crm = new CrmService();
        }
        finally
        {
            Environment.SetEnvironmentVariable("ELMEVIO_CRM_URL", WebApisFixture.Url + "/rest/v11/");
        }
        // Keyword searches answered a moment later, as over a slower network.
        var slowCrm = DispatchProxy.Create<ICrmService, SlowSearches>();
        ((SlowSearches)(object)slowCrm).Crm = crm;
        crm = slowCrm;
        var browser = new RecordingBrowser();
        // SetDefault is non-public and static. Swapping in the recorder captures opened links
        // instead of launching a browser.
        typeof(Browser).GetMethod("SetDefault", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [browser]);

        // A printer the app knows from printers.json (not connected), with a serial the CRM has.
        var printer = new PrinterInfo
        {
            Model = new PrinterModel { Manufacturer = "Ralrovia", DeviceName = "300", Name = "Front desk", Serial = "EMU000002" },
            ModelInfo = PrinterModelInfo.GetPrinterModelInfo("Ralrovia", "300"),
            Id = Guid.NewGuid(),
            Setup = true,
        };
        // The printer is added straight to the list, with no connection, so only its serial links
        // it to the CRM.
        _printerService.AllPrinters.Add(printer);
        var page = OpenPage<SupportPrinter>(crm, printer);

        await page.FindAll("button").First(b => b.TextContent == Localizations.ResourceSearchGuide_PrinterTrouble).ClickAsync(new());
        page.WaitForAssertion(() => Assert.NotEmpty(page.FindAll(".resource-search-top-choices .resource-search-result-tile")), TimeSpan.FromSeconds(20));
        page.Find("input.resource-search-textbox").Input("card");
        // Pressed twice: the second search starts while the first still waits for the CRM.
        var first = page.FindAll("button").First(b => b.TextContent == Localizations.ResourceSearchGuide_Search).ClickAsync(new());
        await page.FindAll("button").First(b => b.TextContent == Localizations.ResourceSearchGuide_Search).ClickAsync(new());
        await first;

        // Exactly ten tiles must appear, which is one full page after both searches have finished.
        page.WaitForAssertion(() => Assert.Equal(10, page.FindAll("a.resource-search-result-tile").Count), TimeSpan.FromSeconds(20));
        // Names that hold the searched word come first.
        Assert.Equal(["White spots on the printed card", "01:05 Card feed failure", "03:07 Card jam"],
            page.FindAll("a.resource-search-result-tile").Take(3).Select(t => t.TextContent));
        await page.FindAll(".resource-search-pagination .page-link").First(a => a.TextContent == "2").ClickAsync(new());
        var secondPage = page.FindAll("a.resource-search-result-tile");
        Assert.Equal(["Printing guide 6", "Printing guide 7", "Printing guide 8", "02:01 Dye film run out"], secondPage.Select(t => t.TextContent));

        await secondPage[3].ClickAsync(new());
        // The ':' in the error code appears percent-encoded as %3A in the link the page opens.
        Assert.Equal("https://support.ralrovia.example/errors/2%3A1-dye-film-run-out", browser.Opened.Single().AbsoluteUri);
    }

    [Fact]
    public async Task TroubleshootingGuide_ShowsTheCrmSolutionOfThePrintersError()
    {
        // The emulator's default error code has a CRM solution, so the guide shows it and never
        // asks JS for the offline QR code.
        var printer = await AddEmulatedPrinter("127.0.0.110", EmulatedPrinter.DefaultErrorCode);
        var page = OpenPage<TroubleshootGuide>(new CrmService(), printer);

        page.WaitForAssertion(() => Assert.Contains("A card is jammed in the printer.", page.Markup), TimeSpan.FromSeconds(10));
        Assert.StartsWith("<ol><li>Open the lid", page.Find(".troubleshooting-sandbox").InnerHtml);
        Assert.Empty(_context.JSInterop.Invocations["generateOfflineBarcode"]);
    }

    [Fact]
    public async Task TroubleshootingGuide_WithoutACrmRecord_DrawsTheOfflineQrCode()
    {
        // The code "09:09" has no CRM record, so the page falls back to the offline view.
        var printer = await AddEmulatedPrinter("127.0.0.111", "09:09");
        var page = OpenPage<TroubleshootGuide>(new CrmService(), printer);

        page.WaitForAssertion(() => Assert.Contains(Localizations.Troubleshooting_OfflineHeader, page.Markup), TimeSpan.FromSeconds(10));
        // The offline QR code receives exactly one argument, the localized support base URL.
        page.WaitForAssertion(() => Assert.Equal(Localizations.Troubleshooting_SupportErrorCodeBaseURL,
            _context.JSInterop.Invocations["generateOfflineBarcode"].Single().Arguments.Single()), TimeSpan.FromSeconds(10));
        Assert.NotNull(page.Find("img#offline-qr"));
    }

    [Fact]
    public void TroubleshootingGuide_ForAPrinterNoLongerKnown_SaysNoSolutionWasFound()
    {
        // This printer is never added to PrinterService, so the page can't find it by its id.
        var gone = new PrinterInfo { Model = new PrinterModel { Serial = "GONE" }, Id = Guid.NewGuid() };
        var page = OpenPage<TroubleshootGuide>(new CrmService(), gone);

        page.WaitForAssertion(() => Assert.Contains(Localizations.Troubleshooting_NotFoundHeader, page.Markup), TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task FirmwareCheck_OlderPrinterFirmwareGivesANotificationAndAToast_AndLeavesThePrintersJobAlone()
    {
        // The printer waits in an error for the user to retry or cancel its job.
        var printer = await AddEmulatedPrinter("127.0.0.112", EmulatedPrinter.DefaultErrorCode);
        var toasts = new List<HubToastMessage>();
        Func<HubToastMessage, UpdateNotification, Task> onUpdate = (toast, _) => { toasts.Add(toast); return Task.CompletedTask; };
        // UpdateDetected is a non-public static event, so its handler is attached through the
        // non-public add accessor. A list of toasts collects what it raises.
        var updateDetected = typeof(FirmwareUpdateNotifier).GetEvent("UpdateDetected", BindingFlags.NonPublic | BindingFlags.Static)!;
        updateDetected.GetAddMethod(true)!.Invoke(null, [onUpdate]);
        var notifier = new FirmwareUpdateNotifier();
        try
        {
            // The notifier is started with the test's services, and CheckForUpdate is then awaited
            // directly rather than waiting for the daily timer.
            Invoke(notifier, "Start", _notifications, _printerService, new HKWebAPIService(), new CrmService());
            await (Task)Invoke(notifier, "CheckForUpdate")!;
        }
        finally
        {
            // The static event outlives the test, so the handler is removed, and the timer created
            // by Start is disposed so that no later check runs.
            updateDetected.GetRemoveMethod(true)!.Invoke(null, [onUpdate]);
            ((Timer?)typeof(FirmwareUpdateNotifier).GetField("_dailyTimer", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(notifier))?.Dispose();
        }

        var notification = Assert.IsType<UpdateNotification>(Assert.Single(await _notifications.GetAllNotifications()));
        // The component name combines "Firmware_" with the printer's serial.
        Assert.Equal(("1.10.2", "1.11.0", $"Firmware_{printer.Model.Serial}"), (notification.OldVersion, notification.NewVersion, notification.ComponentName));
        Assert.Equal(string.Format(Localizations.FWUpdateToastMessage, "1.11.0", printer.Model.Name), Assert.Single(toasts).Message);
        // The emulated printer's error is still set, which shows the check neither retried nor
        // cancelled the waiting job.
        Assert.NotNull(_emulator!.Error);
    }

    /// <summary>
    /// This finds only non-public instance methods and passes args to them in order.
    /// </summary>
    private static object? Invoke(object target, string method, params object[] args) =>
        target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(target, args);

    /// <summary>The CRM client, each keyword search answered 300 ms later.</summary>
    public class SlowSearches : DispatchProxy
    {
        public ICrmService Crm = null!;

        /// <summary>
        /// Every call is forwarded to Crm. Only methods whose names start with KeywordSearchRequest
        /// are wrapped, and their result is cast to Task&lt;ISearchResponse?&gt;.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            var result = method!.Invoke(Crm, args);
            return method.Name.StartsWith("KeywordSearchRequest") ? Later((Task<ISearchResponse?>)result!) : result;
        }

        private static async Task<ISearchResponse?> Later(Task<ISearchResponse?> search)
        {
            // The real request has already started, so the caller gets the answer no sooner than
            // 300 ms after the call.
            await Task.Delay(300);
            return await search;
        }
    }

    /// <summary>
    /// It records every opened URI and reports success without opening anything.
    /// </summary>
    private sealed class RecordingBrowser : IBrowser
    {
        public List<Uri> Opened { get; } = new();

        public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options)
        {
            Opened.Add(uri);
            return Task.FromResult(true);
        }
    }
}
