using Bunit;
using ElmeVio.Host;
using ElmeVio.Printer;
using ElmeVio.Resources;
using ElmeVio.Tests.Shell;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace ElmeVio.Tests.Host;

/// <summary>
/// The start on this machine: the host serves the launched app's window content, Main, at its address, and Main
/// renders with the services the host registered (the MauiApp's own instances).
/// </summary>
[Collection("WebApis")]
public sealed class HostTests
{
    private const string Url = "http://127.0.0.1:5083";

    [Fact]
    public async Task HostServesThePageAndMainRendersWithItsServices()
    {
        await using var app = new ShellApp();
        await using var host = HostProgram.Create(["--urls", Url], app.WinApp);
        await host.StartAsync();

        using var http = new HttpClient();
        var page = await http.GetStringAsync(Url + "/");
        Assert.Contains("<div id=\"app\"><!--Blazor:{\"type\":\"server\"", page);
        Assert.Contains("<script src=\"_framework/blazor.web.js\"></script>", page);

        Assert.Same(app.Service<PrinterService>(), host.Services.GetRequiredService<PrinterService>());
        await using var context = new BunitContext();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        context.Services.AddFallbackServiceProvider(host.Services);
        var main = context.Render<Main>();
        main.WaitForAssertion(() =>
        {
            Assert.NotNull(main.Find("#navigation"));
            Assert.Contains(Localizations.AddedPrinters, main.Markup);
        }, TimeSpan.FromSeconds(10));
    }
}
