/*
 * Drives the app's printer pages and PrinterService against emulated printers reached over TCP on
 * loopback addresses, and checks both what the UI shows and what the emulator receives.
 * SetUpPrinters joins a running emulator as a set-up printer. PrinterPageTests builds a bUnit
 * context with the services the pages inject, a per-test database and a PrinterService whose first
 * polling pass has ended before any page renders. Header tests use ShellApp instead, and the
 * polling test leaves PrinterService running. Tests in this file use distinct emulator addresses,
 * and printers saved to the printer file are deleted in finally blocks.
 */
using Bunit;
using ElmeVio.APIServices;
using ElmeVio.APIServices.Interfaces;
using ElmeVio.Components;
using ElmeVio.Components.Dialogs;
using ElmeVio.Data;
using ElmeVio.Notifications;
using ElmeVio.Pages.Printers;
using ElmeVio.Pages.Printers.AddPrinter;
using ElmeVio.Printer;
using ElmeVio.Resources;
using ElmeVio.Tests.MagSharpTests;
using MagSharp.Connections;
using MagSharp.Scanning;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using PrinterEmulator;
using ElmeVio.Tests.Shell;

namespace ElmeVio.Tests.Printers;

/// <summary>
/// Extension used by several test classes to add a printer without going through a page.
/// </summary>
public static class SetUpPrinters
{
    /// <summary>The printer at the address as the app joins it, set up by the user and known to PrinterService.</summary>
    public static async Task<PrinterInfo> AddSetUpPrinter(this PrinterService printers, string address)
    {
        // Opens its own MagSharp connection. Initialize is awaited so the printer is initialized
        // before CreatePrinterInfo reads from it.
        var printer = new global::MagSharp.Printer(new TcpConnection(address));
        await printer.Initialize();
        var info = await printers.CreatePrinterInfo(printer);
        // Setup is set directly and the info is added straight to AllPrinters; nothing here saves
        // it to the repository.
        info.Setup = true;
        printers.AllPrinters.Add(info);
        return info;
    }
}

/// <summary>
/// The app's pages as bUnit renders them, with the services the program gives them, an empty notification store
/// of their own, and the app's PrinterService (its polling stopped after the first pass).
/// </summary>
public abstract class PrinterPageTests : IAsyncLifetime
{
    /// <summary>
    /// Nullable because it is created in InitializeAsync rather than the constructor, which is why
    /// DisposeAsync uses ?. on it.
    /// </summary>
    private TestDatabase? _database;
    protected readonly BunitContext Context = new();
    /// <summary>
    /// Assigned in InitializeAsync; null! only silences the nullable warning until then.
    /// </summary>
    protected PrinterService PrinterService = null!;
    /// <summary>
    /// Kept so tests can assert on dialogs that pages open through the manager instead of in their
    /// own markup.
    /// </summary>
    protected IRenderedComponent<DialogManager> Dialogs = null!;

    public virtual async Task InitializeAsync()
    {
        // Created before any service or repository below is constructed.
        _database = new TestDatabase("printerjobs");
        PrinterService = new PrinterService();
        // Awaited before services are registered, so the pass started when PrinterService is built
        // is over before a test edits AllPrinters or calls PrinterScanComplete.
        await PrinterService.WaitForPollingToFinish();

        var analytics = new AnalyticsService();
        // Loose mode makes JS interop calls from components return defaults instead of failing for
        // lack of a setup.
        Context.JSInterop.Mode = JSRuntimeMode.Loose;
        Context.Services.AddSingleton(PrinterService);
        Context.Services.AddSingleton(analytics);
        Context.Services.AddSingleton<ICrmService>(new CrmService());
        Context.Services.AddSingleton<IHKWebAPIService>(new HKWebAPIService());
        Context.Services.AddSingleton(new PageHistoryState());
        // The same AnalyticsService instance is registered as a singleton and passed to the
        // notification service.
        Context.Services.AddSingleton<INotificationService<NotificationBase>>(new NotificationService(new NotificationRepo(), analytics));
        // Rendered before any page, so a page that sets its title on the header finds one.
        Context.Render<Header>();
        // Dialogs that pages open appear in this component's markup, which is why several tests
        // assert on Dialogs rather than on the page.
        Dialogs = Context.Render<DialogManager>();
    }

    public virtual async Task DisposeAsync()
    {
        // Components are disposed first, then the database.
        await Context.DisposeAsync();
        _database?.Dispose();
    }

    protected void NavigateWithQuery(string query)
    {
        var navigation = Context.Services.GetRequiredService<NavigationManager>();
        // Keeps only the base URI and appends the query as given, with no encoding; pages read
        // their parameters from it.
        navigation.NavigateTo(navigation.BaseUri + "?" + query);
    }

    /// <summary>
    /// Matches on trimmed text. First throws when no button matches, so the helper also works
    /// inside WaitForAssertion as a wait for the button to appear.
    /// </summary>
    protected static AngleSharp.Dom.IElement Button<T>(IRenderedComponent<T> page, string text) where T : IComponent =>
        page.FindAll("button").First(b => b.TextContent.Trim() == text);
}

/// <summary>
/// Adding by IP, Quickstart, and a printer error, against emulated printers; the firmware and warranty lookups
/// go to the web API stand-in.
/// </summary>
[Collection("WebApis")]
public sealed class PrinterJobsTests : PrinterPageTests
{
    [Fact]
    public async Task AddPrinterDialog_RefusesBadAndKnownAddresses_SaysWhenNothingIsThere_AndFindsThePrinter()
    {
        // The manufacturer and model arguments set the model whose display name is compared at the
        // end.
        await using var emulator = new EmulatedPrinter("127.0.0.80", "Ralrovia", "E+");
        emulator.Start();
        PrinterService.AllPrinters.Add(new PrinterInfo { Model = new PrinterModel { Ip = "127.0.0.81", Serial = "KNOWN" } });
        var dialog = Context.Render<AddPrinterDialog>();

        // Only three octets, so the address is refused and Connect stays disabled.
        await dialog.Find("input").InputAsync("127.0.0");
        Assert.Contains(Localizations.InvalidIPAddress, dialog.Markup);
        Assert.True(Button(dialog, Localizations.Connect).HasAttribute("disabled"));
        await dialog.Find("input").InputAsync("127.0.0.81");
        Assert.Contains(Localizations.PrinterAlreadyAvailable, dialog.Markup);

        // A valid, unknown address with nothing listening, so the dialog must report within five
        // seconds that the printer did not connect.
        await dialog.Find("input").InputAsync("127.0.0.82");
        await Button(dialog, Localizations.Connect).ClickAsync(new());
        dialog.WaitForAssertion(() => Assert.Contains(Localizations.PrinterNotConnectedTryAgain, dialog.Markup), TimeSpan.FromSeconds(5));

        await Button(dialog, Localizations.Retry).ClickAsync(new());
        await dialog.Find("input").InputAsync("127.0.0.80");
        // The parent renders again meanwhile: the typed address stays.
        dialog.Render();
        // Reads the rendered value attribute, so a re-render that reset the input would fail here.
        Assert.Equal("127.0.0.80", dialog.Find("input").GetAttribute("value"));
        await Button(dialog, Localizations.Connect).ClickAsync(new());
        var display = PrinterModelInfo.GetPrinterModelInfo("Ralrovia", "E+").DisplayName;
        // The model title appears once the dialog has read the emulator, up to five seconds later.
        dialog.WaitForAssertion(() => Assert.Contains(display, dialog.Find(".printer-model-title").TextContent), TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task Quickstart_RefusesADuplicateName_AndSavesTheNamedPrinterToPrintersJson()
    {
        await using var emulator = new EmulatedPrinter("127.0.0.83");
        emulator.Start();
        // A set-up printer with another serial but the same name, which the duplicate-name warning
        // is tested against.
        PrinterService.AllPrinters.Add(new PrinterInfo { Setup = true, Model = new PrinterModel { Name = "Front desk", Serial = "OTHER" } });
        // Opens the wizard at the naming step for the emulator's address.
        NavigateWithQuery("IpAddress=127.0.0.83&Step=NamePrinter");
        var page = Context.Render<Quickstart>();
        // Waits up to 15 seconds for the name input, the sign that the page has loaded.
        page.WaitForAssertion(() => page.Find("input.text-input"), TimeSpan.FromSeconds(15));
        try
        {
            await page.Find("input.text-input").InputAsync("Front desk");
            Assert.Contains(string.Format(Localizations.DuplicatePrinterWarning, "Front desk"), page.Markup);
            await Button(page, Localizations.Next).ClickAsync(new());
            // Next with the duplicate name must have saved nothing for the emulator's serial.
            Assert.Null(new PrinterRepository().GetPrinterBySerial(emulator.SerialNumber, true));

            await page.Find("input.text-input").InputAsync("Badge printer");
            await Button(page, Localizations.Next).ClickAsync(new());
            var saved = new PrinterRepository().GetPrinterBySerial(emulator.SerialNumber, true);
            // One tuple assertion checks the name, the IP taken from the query and the Ethernet
            // connection; the null-conditional accesses make a missing record a tuple mismatch
            // instead of a NullReferenceException.
            Assert.Equal(("Badge printer", "127.0.0.83", ConnectionType.Ethernet), (saved?.Name, saved?.Ip, saved?.Connection));
        }
        finally
        {
            // Runs even if an assertion failed; the record is identified by its serial and
            // DeviceName.
            new PrinterRepository().DeletePrinter(new PrinterModel { Serial = emulator.SerialNumber, DeviceName = "300" });
        }
    }

    [Fact]
    public async Task Quickstart_GoesThroughFirmwareAndRegistration_AndPrintsTheTestCard()
    {
        await using var emulator = new EmulatedPrinter("127.0.0.84");
        emulator.Start();
        NavigateWithQuery("IpAddress=127.0.0.84&Step=NamePrinter");
        var page = Context.Render<Quickstart>();
        page.WaitForAssertion(() => page.Find("input.text-input"), TimeSpan.FromSeconds(15));
        try
        {
            // Next is pressed without typing a name.
            await Button(page, Localizations.Next).ClickAsync(new());
            // The stand-in publishes 1.11.0 for this model, newer than the emulator's 1.10.2; the serial is not registered.
            page.WaitForAssertion(() => Assert.Contains(Localizations.FirmwareUpdateAvailable, page.Markup), TimeSpan.FromSeconds(10));
            Assert.Contains("1.11.0", page.Markup);
            // Back to the name, as the back arrow goes, and Next again: the update is shown again.
            NavigateWithQuery("IpAddress=127.0.0.84&Step=NamePrinter");
            // No timeout is given, so the default applies; the input reappearing shows the step
            // changed back.
            page.WaitForAssertion(() => page.Find("input.text-input"));
            await Button(page, Localizations.Next).ClickAsync(new());
            Assert.Contains(Localizations.FirmwareUpdateAvailable, page.Markup);
            // Skips the update; the following Next goes past registration to the step with the
            // test print.
            await Button(page, Localizations.Next).ClickAsync(new());
            Assert.Contains(Localizations.RegisterYourPrinter, page.Markup);
            await Button(page, Localizations.Next).ClickAsync(new());
            // The page goes home once the card is printed; the router would then drop it, so the test stops it there.
            var home = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The handler records the target path and cancels navigation so the page stays
            // rendered; using removes it at the end of the scope. RunContinuationsAsynchronously
            // keeps the awaiting test from continuing inside this handler.
            using var stayHere = Context.Services.GetRequiredService<NavigationManager>().RegisterLocationChangingHandler(context =>
            {
                // TrySetResult, because a second navigation attempt would make SetResult throw.
                home.TrySetResult(new Uri(context.TargetLocation).AbsolutePath);
                context.PreventNavigation();
                return ValueTask.CompletedTask;
            });
            await Button(page, Localizations.PrintTestCard).ClickAsync(new());

            // Waits up to ten seconds; Assert.Single also fails if more than one job arrived.
            var job = Assert.Single(await emulator.WaitForJobs(1, TimeSpan.FromSeconds(10)));
            Assert.True(job.ChecksumOk);
            // The test card must be one side printed with the ymcko panels.
            Assert.Equal("ymcko", Assert.Single(job.Sides).Panels);
            Assert.True(job.PayloadSize > 0);
            // Navigation was blocked above, so this checks only that it was attempted, to the root
            // path.
            Assert.Equal("/", await home.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        }
        finally
        {
            new PrinterRepository().DeletePrinter(new PrinterModel { Serial = emulator.SerialNumber, DeviceName = "300" });
        }
    }

    [Fact]
    public async Task Quickstart_APrinterGoneAtTheTestPrintShowsTheDisconnectedError()
    {
        // No await using, because the emulator is disposed midway to make the printer vanish
        // before the print.
        var emulator = new EmulatedPrinter("127.0.0.90");
        emulator.Start();
        NavigateWithQuery("IpAddress=127.0.0.90&Step=NamePrinter");
        var page = Context.Render<Quickstart>();
        page.WaitForAssertion(() => page.Find("input.text-input"), TimeSpan.FromSeconds(15));
        // Jumps to the confirmation step once the page has loaded.
        NavigateWithQuery("IpAddress=127.0.0.90&Step=Confirmation");
        page.WaitForAssertion(() => Button(page, Localizations.PrintTestCard));
        await Task.Delay(500);
        await emulator.DisposeAsync();

        // The print waits for the user to acknowledge the message.
        _ = Button(page, Localizations.PrintTestCard).ClickAsync(new());

        // The click task above is discarded since it only ends when the user acknowledges the
        // message, which appears in DialogManager's markup.
        Dialogs.WaitForAssertion(() => Assert.Contains(Localizations.PrinterNotConnectedTryAgain, Dialogs.Markup), TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task AddWiFiPrinter_JoinsTheChosenNetworkAndOffersThePrinterThere_AndSaysEachTimeItIsGone()
    {
        await using var emulator = new EmulatedPrinter("127.0.0.92");
        emulator.Start();
        // Joined as set up so it is in AllPrinters, which is handed to the scan callback below.
        await PrinterService.AddSetUpPrinter("127.0.0.92");
        var page = Context.Render<AddWiFiPrinter>();
        // Raises the scan result directly instead of waiting for a real scan; the null-forgiving
        // operator assumes the page has subscribed, or the call throws NullReferenceException.
        PrinterService.PrinterScanComplete!(PrinterService.AllPrinters);
        page.WaitForAssertion(() => page.Find(".printer-model-title"), TimeSpan.FromSeconds(10));

        // Clicks the element around the model title to choose the listed printer.
        await page.Find(".printer-model-title").ParentElement!.ClickAsync(new());
        page.WaitForAssertion(() => Button(page, "Enable Wi-Fi"), TimeSpan.FromSeconds(10));
        await Button(page, "Enable Wi-Fi").ClickAsync(new());
        await page.Find("select").ChangeAsync("Workshop");
        await page.Find("input[type=password]").InputAsync("secret");
        await Button(page, Localizations.Connect).ClickAsync(new());

        page.WaitForAssertion(() => Assert.Contains("Workshop - " + Localizations.Connected, page.Markup), TimeSpan.FromSeconds(10));
        // Read over a new connection to confirm the page wrote the network to the printer; only
        // the part before the comma is compared.
        Assert.StartsWith("576f726b73686f70,", await new global::MagSharp.Printer(new TcpConnection("127.0.0.92")).Read("wifi-connection-status"));
        await page.Find(".printer-model-title").ParentElement!.ClickAsync(new());
        // A second click on the printer leads to the naming step with its address in the query.
        Assert.EndsWith("IpAddress=127.0.0.92&Step=NamePrinter", Context.Services.GetRequiredService<NavigationManager>().Uri);

        // A scan without the printer, then one with printers again: the printer is gone both times.
        PrinterService.PrinterScanComplete!([]);
        // A single assertion follows both calls and waits for the not-connected message.
        PrinterService.PrinterScanComplete!(PrinterService.AllPrinters);
        Dialogs.WaitForAssertion(() => Assert.Contains(Localizations.PrinterNotConnectedTryAgain, Dialogs.Markup));
    }

    [Fact]
    public async Task PrintersSavedAtTheSameTimeAreAllKeptInPrintersJson()
    {
        // Forty serials, SAVED01 to SAVED40; the two-digit format makes string order match numeric
        // order, which the Order() comparison depends on.
        var serials = Enumerable.Range(1, 40).Select(i => $"SAVED{i:00}").ToList();
        try
        {
            // Each save runs on a thread-pool thread at the same time, so concurrent writes to the
            // printer file are exercised.
            await Task.WhenAll(serials.Select(serial => Task.Run(() => PrinterService.PrinterRepository.SavePrinter(new PrinterModel { Serial = serial, DeviceName = "300" }))));

            // Filtered to these serials so other printers in the file do not matter, and sorted
            // because concurrent saves keep no order.
            Assert.Equal(serials, new PrinterRepository().GetAllPrintersFromFile().Select(p => p.Serial).Where(serials.Contains).Order());
        }
        finally
        {
            // Deletes in finally, so a failed assertion still leaves the file without these
            // entries.
            serials.ForEach(serial => PrinterService.PrinterRepository.DeletePrinter(new PrinterModel { Serial = serial, DeviceName = "300" }));
        }
    }

    [Fact]
    public async Task PrintersPage_ShowsThePrintersError_AndRetryClearsIt()
    {
        // DefaultErrorCode starts the emulator in an error, which the page shows as Card jam.
        await using var emulator = new EmulatedPrinter("127.0.0.85", errorCode: EmulatedPrinter.DefaultErrorCode);
        emulator.Start();
        var info = await PrinterService.AddSetUpPrinter("127.0.0.85");
        // The error is already read while the info is created, so the status is Error before the
        // page renders.
        Assert.Equal(PrinterStatus.Error, info.PrinterStatus);
        var page = Context.Render<ElmeVio.Pages.Printers.Printers>();

        Assert.Contains("Card jam", page.Find(".error-panel").TextContent);
        await page.FindAll(".error-btn").First(b => b.TextContent.Trim() == Localizations.Retry).ClickAsync(new());

        // The handler is async void and renders nothing when it is done, so the emulator and the printer's reply are polled.
        for (var i = 0; i < 100 && (emulator.Error != null || info.Printer.Error.MajorCode != 0); i++)
            await Task.Delay(50);
        // The loop above polls at most 100 times, 50 ms apart (about five seconds), and stops once
        // both the emulator and the printer report no error.
        Assert.Null(emulator.Error);
        Assert.Equal(0, info.Printer.Error.MajorCode);
        // Only after this manual render can the error panel's absence be checked.
        page.Render();
        Assert.Empty(page.FindAll(".error-panel"));
    }
}

/// <summary>
/// The header bubble of the app as the host serves it (Main, its layout and header), for a printer in error.
/// </summary>
[Collection("WebApis")]
public sealed class HeaderErrorTests
{
    [Fact]
    public async Task TheHeaderShowsTheSavedPrintersError_RetryClearsIt_AndThePageIsNoLongerCovered()
    {
        // Declared first, so await using disposes it after the emulator.
        await using var app = new ElmeVio.Tests.Shell.ShellApp();
        await using var emulator = new EmulatedPrinter("127.0.0.87", errorCode: EmulatedPrinter.DefaultErrorCode);
        emulator.Start();
        // Saved to the printer file rather than added to AllPrinters, so the app's own polling has
        // to find it.
        new PrinterRepository().SavePrinter(new PrinterModel { Name = "Back office", Manufacturer = "Ralrovia", DeviceName = "300", Serial = emulator.SerialNumber, Ip = emulator.Address, Connection = ConnectionType.Ethernet });
        var main = app.Context.Render<Main>();
        try
        {
            // Twenty seconds leaves room for polling to reach the printer and read its error.
            main.WaitForAssertion(() => Assert.Contains("Card jam", main.Find(".header-print-status").TextContent), TimeSpan.FromSeconds(20));
            // d-show on the overlay means the error covers the page.
            Assert.Contains("d-show", main.Find(".notification-background").ClassName);
            // A few more polling passes, as a user takes to read the error.
            await Task.Delay(3000);
            await main.FindAll("button.cancel-retry").First(b => b.TextContent == Localizations.Retry).ClickAsync(new());

            // Both conditions are retried together until the overlay is hidden and the error text
            // is gone.
            main.WaitForAssertion(() =>
            {
                Assert.Contains("d-none", main.Find(".notification-background").ClassName);
                Assert.DoesNotContain("Card jam", main.Find(".header-print-status").TextContent);
            }, TimeSpan.FromSeconds(20));
            Assert.Null(emulator.Error);
        }
        finally
        {
            // Polling ends before await using disposes the app and the emulator.
            await app.Service<PrinterService>().WaitForPollingToFinish();
        }
    }

    /// <summary>
    /// Main for a set-up printer in error, once the header shows the error; the scans are the test's own, and none
    /// follows.
    /// </summary>
    private static async Task<IRenderedComponent<Main>> ShowThePrintersError(ShellApp app, EmulatedPrinter emulator)
    {
        var printers = app.Service<PrinterService>();
        // Polling is waited out before the emulator starts, so only the scans this loop triggers
        // reach it.
        await printers.WaitForPollingToFinish();
        emulator.Start();
        await printers.AddSetUpPrinter(emulator.Address);
        var main = app.Context.Render<Main>();
        // At most 20 rounds of one scan plus half a second (about ten seconds), stopping once the
        // markup shows the error.
        for (var i = 0; i < 20 && !main.Markup.Contains("Card jam"); i++)
        {
            // InvokeAsync runs the callback on the renderer's dispatcher, where components expect
            // their updates.
            await main.InvokeAsync(() => printers.PrinterScanComplete!(printers.AllPrinters));
            await Task.Delay(500);
        }
        Assert.Contains("Card jam", main.Find(".header-print-status").TextContent);
        return main;
    }

    [Theory]
    [InlineData("retry-current-print-job")]
    [InlineData("cancel-current-print-job")]
    public async Task RetryAndCancelOfTheShownErrorDeleteItsNotificationAndClose_BeforeAnotherScan(string action)
    {
        await using var app = new ElmeVio.Tests.Shell.ShellApp();
        var log = new StringWriter();
        // The emulator writes its log through a synchronized writer; the test searches it
        // afterwards for the command the button sent.
        await using var emulator = new EmulatedPrinter("127.0.0.88", errorCode: EmulatedPrinter.DefaultErrorCode, log: TextWriter.Synchronized(log));
        var main = await ShowThePrintersError(app, emulator);

        // The InlineData value is both the expected log entry and, by its prefix, the choice of
        // button.
        var button = action.StartsWith("retry") ? Localizations.Retry : Localizations.Cancel;
        await main.FindAll("button.cancel-retry").First(b => b.TextContent == button).ClickAsync(new());

        main.WaitForAssertion(() => Assert.Contains("d-none", main.Find(".notification-background").ClassName), TimeSpan.FromSeconds(10));
        // The notification must be deleted, not only hidden.
        Assert.Empty(await app.Service<INotificationService<NotificationBase>>().GetAllNotifications());
        // The log entry carries the emulator address and the command, showing the clear reached
        // the printer.
        Assert.Contains("127.0.0.88: error-clear " + action, log.ToString());
    }

    [Fact]
    public async Task OkayClosesTheShownError_AndAScanWithNoPrintersEmptiesTheSummary()
    {
        await using var app = new ElmeVio.Tests.Shell.ShellApp();
        await using var emulator = new EmulatedPrinter("127.0.0.89", errorCode: EmulatedPrinter.DefaultErrorCode);
        var main = await ShowThePrintersError(app, emulator);

        await main.FindAll("button.cancel-retry").First(b => b.TextContent == Localizations.Okay).ClickAsync(new());
        main.WaitForAssertion(() => Assert.Contains("d-none", main.Find(".notification-background").ClassName), TimeSpan.FromSeconds(10));
        // After Okay the header still shows an error summary, and the notification stays stored.
        Assert.Contains(Localizations.Error + " - ", main.Find(".header-print-status").TextContent);
        Assert.Single(await app.Service<INotificationService<NotificationBase>>().GetAllNotifications());

        // A scan with an empty list must empty the summary text.
        await main.InvokeAsync(() => app.Service<PrinterService>().PrinterScanComplete!([]));
        main.WaitForAssertion(() => Assert.Equal("", main.Find(".header-print-status p").TextContent), TimeSpan.FromSeconds(10));
    }
}

/// <summary>
/// The background polling of PrinterService, left running, for a saved printer whose emulator goes away and comes back.
/// </summary>
[Collection("WebApis")]
public sealed class PrinterPollingTests
{
    [Fact]
    public async Task ASavedPrinterThatGoesAway_StaysSetUpButDisconnected_AndIsConnectedWhenItComesBack()
    {
        // No await using, because the variable is replaced by a second emulator; finally disposes
        // whichever one is current.
        var emulator = new EmulatedPrinter("127.0.0.86");
        emulator.Start();
        var serial = emulator.SerialNumber;
        var repository = new PrinterRepository();
        // Only saved, so the service built next has to reach the printer through its own polling.
        repository.SavePrinter(new PrinterModel { Name = "Back office", Manufacturer = "Ralrovia", DeviceName = "300", Serial = serial, Ip = "127.0.0.86", Connection = ConnectionType.Ethernet });
        var service = new PrinterService();
        // Looked up on each call instead of held, so every check sees the service's current entry.
        PrinterInfo? Saved() => service.AllPrinters.FirstOrDefault(p => p.Model.Serial == serial);
        try
        {
            await Until(() => Saved()?.IsConnected == true);
            await emulator.DisposeAsync();
            await Until(() => Saved()?.IsConnected == false);
            // Losing the connection must not clear Setup.
            Assert.True(Saved()!.Setup);

            // Same address, so the saved IP reaches the new emulator.
            emulator = new EmulatedPrinter("127.0.0.86");
            emulator.Start();
            await Until(() => Saved()?.IsConnected == true);
            Assert.Equal(("Back office", true), (Saved()!.Model.Name, Saved()!.Setup));
        }
        finally
        {
            // Polling is finished before the emulator and the saved record are removed.
            await service.WaitForPollingToFinish();
            await emulator.DisposeAsync();
            repository.DeletePrinter(new PrinterModel { Serial = serial, DeviceName = "300" });
        }
    }

    private static async Task Until(Func<bool> condition)
    {
        // At most 300 checks 50 ms apart, about 15 seconds; the final Assert turns a timeout into
        // a failed condition.
        for (var i = 0; i < 300 && !condition(); i++)
            await Task.Delay(50);
        Assert.True(condition());
    }
}

/// <summary>
/// The Ethernet page's scan, over a subnet of the emulators' own; sets MAGSHARP_SCAN_SUBNET, so it runs alone.
/// </summary>
[Collection(nameof(NetworkScanCollection))]
public sealed class PrinterScanTests : PrinterPageTests
{
    /// <summary>
    /// Read when the instance is constructed so DisposeAsync can restore it; restoring null removes
    /// the variable.
    /// </summary>
    private readonly string? _subnet = Environment.GetEnvironmentVariable(NetworkScanner.ScanSubnetVariable);

    public override async Task InitializeAsync()
    {
        // Set before base.InitializeAsync creates PrinterService and starts its first polling
        // pass.
        Environment.SetEnvironmentVariable(NetworkScanner.ScanSubnetVariable, "127.0.8");
        await base.InitializeAsync();
    }

    public override async Task DisposeAsync()
    {
        await base.DisposeAsync();
        Environment.SetEnvironmentVariable(NetworkScanner.ScanSubnetVariable, _subnet);
    }

    [Fact]
    public async Task AddEthernetPrinter_ListsThePrintersTheScanFinds_ExceptThoseSetUp()
    {
        await using var setUp = new EmulatedPrinter("127.0.8.2");
        await using var found = new EmulatedPrinter("127.0.8.3", "Ralrovia", "E+");
        setUp.Start();
        found.Start();
        await PrinterService.AddSetUpPrinter("127.0.8.2");

        var page = Context.Render<AddEthernetPrinter>();

        // Assert.Single inside the wait also rejects a second entry, for up to 20 seconds.
        page.WaitForAssertion(() => Assert.Single(page.FindAll(".printer-model-title")), TimeSpan.FromSeconds(20));
        Assert.Equal(PrinterModelInfo.GetPrinterModelInfo("Ralrovia", "E+").DisplayName, page.Find(".printer-model-title").TextContent.Trim());
    }
}
