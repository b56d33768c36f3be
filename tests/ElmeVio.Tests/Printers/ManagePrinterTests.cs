using Bunit;
using ElmeVio.APIServices;
using ElmeVio.Components;
using ElmeVio.Data;
using ElmeVio.Notifications;
using ElmeVio.Pages.Printers;
using ElmeVio.Printer;
using ElmeVio.Resources;
using ElmeVio.Tests.Services;
using MagSharp.Connections;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using PrinterEmulator;

namespace ElmeVio.Tests.Printers;

/// <summary>
/// The Manage printer page rendered with bUnit for a printer the emulator plays over TCP, with the header it sets
/// its title on; the warranty lookup and analytics go to the web API stand-in.
/// </summary>
[Collection("WebApis")]
public sealed class ManagePrinterTests : IAsyncLifetime
{
    private TestDatabase? _database;
    private readonly BunitContext _context = new();
    private EmulatedPrinter? _emulator;

    public Task InitializeAsync()
    {
        _database = new TestDatabase("manageprinter");
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        await _context.DisposeAsync();
        if (_emulator != null)
            await _emulator.DisposeAsync();
        _database?.Dispose();
    }

    /// <summary>
    /// Starts the emulator, joins its printer as PrinterService does for a set-up printer, and opens the page
    /// for it.
    /// </summary>
    private async Task<IRenderedComponent<ManagePrinter>> OpenPage(string address, string? errorCode = null)
    {
        _emulator = new EmulatedPrinter(address, errorCode: errorCode);
        _emulator.Start();

        var printerService = new PrinterService();
        await printerService.WaitForPollingToFinish();
        var info = await printerService.AddSetUpPrinter(address);

        var analytics = new AnalyticsService();
        _context.JSInterop.Mode = JSRuntimeMode.Loose;
        _context.Services.AddSingleton(printerService);
        _context.Services.AddSingleton(analytics);
        _context.Services.AddSingleton<ICrmService>(new CrmService());
        _context.Services.AddSingleton(new PageHistoryState());
        _context.Services.AddSingleton<INotificationService<NotificationBase>>(new NotificationService(new NotificationRepo(), analytics));
        _context.Render<Header>();

        var navigation = _context.Services.GetRequiredService<NavigationManager>();
        navigation.NavigateTo(navigation.GetUriWithQueryParameter(nameof(ManagePrinter.PrinterId), info.Id));
        var page = _context.Render<ManagePrinter>();
        // The warranty, looked up last, shows once the page has loaded.
        page.WaitForAssertion(() => Assert.Contains(Localizations.WarrantyStatus, page.Markup), TimeSpan.FromSeconds(10));
        return page;
    }

    [Fact]
    public async Task ShowsThePrintersSettingsAndApplyWritesThemToThePrinter()
    {
        var page = await OpenPage("127.0.0.71");

        Assert.Equal("60", page.Find("#standby-after").GetAttribute("value"));
        Assert.Equal("240", page.Find("#shutdown-after").GetAttribute("value"));
        Assert.Equal("en", page.Find("#printer-language").GetAttribute("value"));
        Assert.Contains(_emulator!.SerialNumber, page.Markup);
        Assert.Contains("1.10.2", page.Markup);

        await page.Find("#standby-after").ChangeAsync("120");
        await page.Find("#printer-language").ChangeAsync("de");
        // The browser raises no click on a disabled button; an edit is what enables Apply.
        Assert.False(page.Find("#apply-printer-settings").HasAttribute("disabled"));
        await page.Find("#apply-printer-settings").ClickAsync(new());

        var check = new MagSharp.Printer(new TcpConnection("127.0.0.71"));
        Assert.Equal("120", await check.Read("power-standby-timeout"));
        Assert.Equal("240", await check.Read("power-off-timeout"));
        Assert.Equal("de", await check.Read("ui-language"));
    }

    [Fact]
    public async Task JoinsAnOpenWiFiNetworkWithoutAPassword()
    {
        var page = await OpenPage("127.0.0.76");

        // Found and used in one step: the page still renders what the CRM sends.
        await page.InvokeAsync(() => page.FindAll("select").Single(s => s.InnerHtml.Contains("Workshop")).Change("Workshop"));
        await page.InvokeAsync(() =>
        {
            var connect = page.FindAll("button").Single(b => b.TextContent == Localizations.Connect);
            Assert.False(connect.HasAttribute("disabled"));
            return connect.ClickAsync(new());
        });

        Assert.StartsWith("576f726b73686f70,", await new MagSharp.Printer(new TcpConnection("127.0.0.76")).Read("wifi-connection-status"));
    }

    [Fact]
    public async Task ListsTheConsumablesOfThePrintersClassFromTheCrm()
    {
        // EMU000004, a Rio Pro 360 in the stand-in's records.
        var page = await OpenPage("127.0.0.4");

        page.WaitForAssertion(() => Assert.Contains("YMCKO colour dye film (350 prints) (R3511)", page.Markup), TimeSpan.FromSeconds(10));
        Assert.DoesNotContain("R3617", page.Markup);
        Assert.DoesNotContain(Localizations.LoadingConsumableInfo, page.Markup);
        Assert.EndsWith("/9e41b6d0-2f7a-4c85-8d39-360ymcko.png", page.Find("img[alt^='YMCKO']").GetAttribute("src"));
    }

    [Fact]
    public async Task CancelOfTheShownErrorClearsItOnThePrinter()
    {
        var page = await OpenPage("127.0.0.72", EmulatedPrinter.DefaultErrorCode);

        var cancel = page.FindAll(".error-btn").Single(b => b.TextContent == Localizations.Cancel);
        Assert.Contains("03:07", page.Markup);
        await cancel.ClickAsync(new());

        Assert.Null(_emulator!.Error);
    }
}
