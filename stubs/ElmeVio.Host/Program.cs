// Stands in for the Windows host of ElmeVio: WinUI, which starts ElmeVio.WinUI.App and its window, and WebView2, which
// shows MainPage's BlazorWebView. It installs the Essentials (Essentials.cs), starts the app as WinUI does (so the
// single-instance check and MauiProgram.CreateMauiApp run for real), and serves the BlazorWebView's root component Main
// to a browser with Blazor Server on 127.0.0.1 (DefaultUrl; --urls changes it), handing the components the services
// that CreateMauiApp registered. Ctrl+C or SIGTERM closes the window, as its close button does, so that the app's
// close flow runs; the host stops when the app quits. A link to another origin opens with the Launcher (HostPage).

using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Components.Server.Circuits;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.JSInterop;
using Microsoft.Maui.ApplicationModel;

namespace ElmeVio.Host;

public static class HostProgram
{
    public const string DefaultUrl = "http://127.0.0.1:5000";

    public static async Task Main(string[] args)
    {
        // The app reads files relative to the current directory (wwwroot\testcardimage.png), as from its folder on Windows.
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        Essentials.Install();
        // A second start hands its arguments to the first one and ends inside the constructor.
        var winApp = new ElmeVio.WinUI.App();
        winApp.Launch();
        var app = Create(args, winApp);

        // The first Ctrl+C closes the window; a second one, or one while no page is open, stops at once.
        var signals = 0;
        void Close(PosixSignalContext context)
        {
            context.Cancel = true;
            if (Interlocked.Increment(ref signals) == 1 && ElmeVio.Main.Instance != null && OpenPages.Count > 0)
                Task.Run(winApp.Close);
            else
                app.Lifetime.StopApplication();
        }
        using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, Close);
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Close);
        winApp.Exited += (_, _) => app.Lifetime.StopApplication();

        await app.StartAsync();
        Console.WriteLine($"ElmeVio: open {app.Urls.First()}");
        await app.WaitForShutdownAsync();
    }

    /// <summary>The web host that serves the launched app's window content, Main, with the app's services.</summary>
    public static WebApplication Create(string[] args, Microsoft.Maui.MauiWinUIApplication winApp)
    {
        var page = (MainPage)((Microsoft.Maui.Controls.Window)winApp.Application.Windows[0]).Page!;
        if (page.Content is not BlazorWebView)
            throw new InvalidOperationException($"{Resources.Localizations.WebView2MissingTitle}: no Chromium or Google Chrome.");

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            // The host's own name and folder, whichever program starts it (its static web assets manifests are named so).
            ApplicationName = typeof(HostProgram).Assembly.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory,
        });
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls(DefaultUrl);
        builder.WebHost.UseStaticWebAssets();
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.Services.AddSingleton<IHostLifetime, WindowLifetime>();
        // The host stops once the app has quit: the page's connections are cut at once, as the window's WebView ends.
        builder.Services.Configure<HostOptions>(options => options.ShutdownTimeout = TimeSpan.Zero);
        // A WebView2 takes messages of any size from the page (designs and rendered card sides are large).
        builder.Services.AddRazorComponents().AddInteractiveServerComponents().AddHubOptions(o => o.MaximumReceiveMessageSize = null);

        // The app's and its API clients' services come from the MauiApp, so its singletons are the same instances that
        // the app's close flow uses; Blazor.Bootstrap's are added here, per circuit (ToastService is scoped).
        var own = new[] { typeof(ElmeVio.Main).Assembly, typeof(APIServices.AnalyticsService).Assembly };
        foreach (var service in BlazorWebViewServiceCollectionExtensions.Services!.Where(d => own.Contains(d.ServiceType.Assembly)))
            builder.Services.Add(new ServiceDescriptor(service.ServiceType, _ => winApp.Services.GetRequiredService(service.ServiceType), service.Lifetime));
        builder.Services.AddBlazorBootstrap();
        builder.Services.AddScoped<CircuitHandler, OpenPages>();

        var app = builder.Build();
        // The app's wwwroot (copied beside the host by ElmeVio.csproj) at the root path, ahead of the endpoints.
        app.UseStaticFiles();
        app.UseRouting();
        app.UseAntiforgery();
        app.MapStaticAssets();
        app.MapRazorComponents<HostPage>().AddInteractiveServerRenderMode().AddAdditionalAssemblies(typeof(ElmeVio.Main).Assembly);
        return app;
    }

    /// <summary>Opens a link to another origin that the host page hands over, with the Launcher (Essentials.cs).</summary>
    [JSInvokable]
    public static Task<bool> OpenExternalLink(string url) => Launcher.Default.OpenAsync(new Uri(url));

    /// <summary>Counts the pages connected now: the window's content is gone when none is.</summary>
    private sealed class OpenPages : CircuitHandler
    {
        public static int Count;

        public override Task OnConnectionUpAsync(Circuit circuit, CancellationToken cancellationToken)
        {
            Interlocked.Increment(ref Count);
            return Task.CompletedTask;
        }

        public override Task OnConnectionDownAsync(Circuit circuit, CancellationToken cancellationToken)
        {
            Interlocked.Decrement(ref Count);
            return Task.CompletedTask;
        }
    }

    /// <summary>Leaves Ctrl+C and SIGTERM to the window's close (above) instead of ASP.NET's console lifetime.</summary>
    private sealed class WindowLifetime : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
