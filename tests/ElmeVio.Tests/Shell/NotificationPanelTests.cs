/*
 * Drives the rendered app's notification panel through bUnit over a ShellApp. Notifications are
 * seeded straight into the INotificationService, and each test checks both the rendered list and
 * what the service still stores. The printer tests start EmulatedPrinter instances on loopback
 * addresses, add them to PrinterService once polling has finished, and read the emulators' log to
 * see which error-clear command arrived. One test renders HubToastStack alone in a BunitContext.
 * The last test sets a private static field of PackageUpdater and the Updates folder to control
 * whether "Update now" queues an install for the window's close.
 */
using System.Reflection;
using IElement = AngleSharp.Dom.IElement;
using Bunit;
using BlazorBootstrap;
using ElmeVio.Components;
using ElmeVio.Components.HubToasts;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using ElmeVio.Notifications;
using ElmeVio.Printer;
using ElmeVio.Resources;
using ElmeVio.Tests.Printers;
using PrinterEmulator;

namespace ElmeVio.Tests.Shell;

/// <summary>
/// J9: the notification panel of the app rendered as the host serves it, opened with the header's bell, over the
/// notifications the app's NotificationService stores; printer errors are cleared on emulated printers.
/// </summary>
[Collection("WebApis")]
public sealed class NotificationPanelTests
{
    /// <summary>
    /// Panel finds a panel by its title, so each test gives its notifications distinct titles. The
    /// serial ties a notification to the emulated printer that its buttons act on.
    /// </summary>
    private static ErrorNotification Error(string title, string serial) => new()
    {
        Id = Guid.NewGuid(),
        CreationDateTime = DateTime.Now,
        DeletionDateTime = DateTime.Now.AddDays(30),
        NotificationTitle = title,
        NotificationMessage = "Ribbon out",
        PrinterSerialNumber = serial,
        DeviceName = "300",
        Major = 3,
        Minor = 7,
    };

    /// <summary>An app update, with the action PackageUpdater gives it.</summary>
    private static UpdateNotification Update(string title) => new()
    {
        Id = Guid.NewGuid(),
        CreationDateTime = DateTime.Now.AddMinutes(-5),
        NotificationTitle = title,
        NotificationMessage = "A new version is ready",
        NewVersion = "9.0.0",
        OldVersion = "1.0.0",
        ComponentName = "ElmeVio",
        UpdateType = UpdateType.Software,
        Action = $"{Localizations.UpdateNow}|{typeof(PackageUpdater).AssemblyQualifiedName}|TriggerWindowClose",
    };

    /// <summary>
    /// The offcanvas "show" class in the markup is the sign that the panel has finished opening
    /// after the bell click.
    /// </summary>
    private static async Task<IRenderedComponent<Main>> OpenPanel(ShellApp app)
    {
        var main = app.Context.Render<Main>();
        await main.Find(".notification-bell-content").ClickAsync(new());
        main.WaitForAssertion(() => Assert.Contains("offcanvas offcanvas-end show", main.Markup));
        return main;
    }

    /// <summary>
    /// Single throws when no panel or more than one panel carries the title. The ! assumes every
    /// panel has a title element.
    /// </summary>
    private static IElement Panel(IRenderedComponent<Main> main, string title) =>
        main.FindAll(".notification-list-panel").Single(p => p.QuerySelector(".notification-item-title")!.TextContent == title);

    private static IElement Button(IElement panel, string text) =>
        panel.QuerySelectorAll("button").Single(b => b.TextContent.Trim() == text);

    /// <summary>
    /// Polls up to 100 times, 100 ms apart (about ten seconds), then asserts once more, so a
    /// condition that never holds fails the test with false.
    /// </summary>
    private static async Task Eventually(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++)
            await Task.Delay(100);
        Assert.True(condition());
    }

    /// <summary>
    /// Reads the service rather than the markup, so a dismissed notification can be told apart from
    /// a deleted one.
    /// </summary>
    private static async Task<List<INotification>> Stored(ShellApp app) =>
        (await app.Service<INotificationService<NotificationBase>>().GetAllNotifications()).ToList();

    [Fact]
    public async Task OpenRefreshDismissOneAndDismissAll()
    {
        await using var app = new ShellApp();
        var notifications = app.Service<INotificationService<NotificationBase>>();
        await notifications.NewNotificationToAdd(Error("Error on the first printer", "EMU000001"));
        await notifications.NewNotificationToAdd(Update("Update available"));

        var main = await OpenPanel(app);
        // The error is expected first even though the update's CreationDateTime is five minutes
        // earlier.
        Assert.Equal(["Error on the first printer", "Update available"],
            main.FindAll(".notification-item-title").Select(t => t.TextContent));

        // Added after the panel opened. The refresh click below reloads the list from the service
        // so that it shows.
        await notifications.NewNotificationToAdd(Error("Error on the second printer", "EMU000002"));
        await main.Find(".notification-pane-refresh").ClickAsync(new());
        main.WaitForAssertion(() => Assert.Contains("Error on the second printer", main.Markup));

        await Panel(main, "Error on the first printer").QuerySelector(".btn-close")!.ClickAsync(new());
        main.WaitForAssertion(() => Assert.DoesNotContain("Error on the first printer", main.Markup));
        // The close button only dismisses the notification: the record stays stored with
        // IsDismissed set.
        Assert.True((await Stored(app)).Single(n => n.NotificationTitle == "Error on the first printer").IsDismissed);

        await main.FindAll("button").Single(b => b.TextContent == Localizations.DismissAllNotifications).ClickAsync(new());
        main.WaitForAssertion(() => Assert.Contains(Localizations.NoNotificationsToShow, main.Markup));
        // Errors stay stored, dismissed; the update is deleted.
        Assert.All(await Stored(app), n => Assert.True(n is ErrorNotification { IsDismissed: true }));
        Assert.Equal(2, (await Stored(app)).Count);
    }

    [Fact]
    public async Task RetryAndCancelClearThePrintersError()
    {
        await using var app = new ShellApp();
        var log = new StringWriter();
        // Both emulators write to one StringWriter through TextWriter.Synchronized, so lines from
        // different threads do not interleave. Each line starts with the emulator's address, as
        // the assertions below expect.
        await using var first = new EmulatedPrinter("127.0.0.73", errorCode: EmulatedPrinter.DefaultErrorCode, log: TextWriter.Synchronized(log));
        await using var second = new EmulatedPrinter("127.0.0.74", errorCode: EmulatedPrinter.DefaultErrorCode, log: TextWriter.Synchronized(log));
        var main = app.Context.Render<Main>();
        // The printers as a scan joins them, with polling stopped so that no scan replaces them.
        var printers = app.Service<PrinterService>();
        await printers.WaitForPollingToFinish();
        var notifications = app.Service<INotificationService<NotificationBase>>();
        foreach (var emulator in new[] { first, second })
        {
            // The emulator is started before AddSetUpPrinter, so it can answer when it is added.
            emulator.Start();
            await printers.AddSetUpPrinter(emulator.Address);
            await notifications.NewNotificationToAdd(Error("Error on " + emulator.SerialNumber, emulator.SerialNumber));
        }

        await main.Find(".notification-bell-content").ClickAsync(new());
        main.WaitForAssertion(() => Assert.Equal(2, main.FindAll(".notification-list-panel").Count));

        // Waited for without blocking: the handlers' awaits go on on the renderer's thread, which bUnit's
        // WaitForAssertion would hold.
        await Button(Panel(main, "Error on " + first.SerialNumber), Localizations.Retry).ClickAsync(new());
        // The emulator's own Error turning null shows that the command reached the printer, not
        // just that the panel changed.
        await Eventually(() => first.Error == null);
        await Button(Panel(main, "Error on " + second.SerialNumber), Localizations.Cancel).ClickAsync(new());
        await Eventually(() => second.Error == null);

        await Eventually(() => main.FindAll(".notification-list-panel").Count == 0);
        // Retry sends retry-current-print-job and Cancel sends cancel-current-print-job, each to
        // its own printer's address.
        Assert.Contains("127.0.0.73: error-clear retry-current-print-job", log.ToString());
        Assert.Contains("127.0.0.74: error-clear cancel-current-print-job", log.ToString());
        // The notification is deleted once the printer has answered.
        for (var i = 0; i < 50 && (await Stored(app)).Count > 0; i++)
            await Task.Delay(100);
        // The store may empty some time after the panel does; the loop above allows up to five
        // seconds for that.
        Assert.Empty(await Stored(app));
    }

    [Fact]
    public async Task ARetryOfAPrinterThatIsGone_LeavesTheErrorForTheNextScanToListAgain()
    {
        await using var app = new ShellApp();
        // This emulator has no await using because the test disposes it itself, partway through,
        // to take the printer away.
        var emulator = new EmulatedPrinter("127.0.0.75", errorCode: EmulatedPrinter.DefaultErrorCode);
        var main = app.Context.Render<Main>();
        var printers = app.Service<PrinterService>();
        await printers.WaitForPollingToFinish();
        emulator.Start();
        await printers.AddSetUpPrinter(emulator.Address);
        await app.Service<INotificationService<NotificationBase>>().NewNotificationToAdd(Error("Error on the desk printer", emulator.SerialNumber));
        await main.Find(".notification-bell-content").ClickAsync(new());
        main.WaitForAssertion(() => Assert.Single(main.FindAll(".notification-list-panel")));
        // The printer is switched off before the user retries.
        await emulator.DisposeAsync();

        await Button(Panel(main, "Error on the desk printer"), Localizations.Retry).ClickAsync(new());
        // The panel removes the notification even though the printer never answered the retry.
        main.WaitForAssertion(() => Assert.Empty(main.FindAll(".notification-list-panel")));

        await Task.Delay(500);
        // Raises PrinterScanComplete by hand on the renderer's dispatcher with the current printer
        // list, since polling has finished and will not raise it. The panel showing the error
        // again is what the test checks.
        await main.InvokeAsync(() => printers.PrinterScanComplete!(printers.AllPrinters));
        main.WaitForAssertion(() => Assert.Single(main.FindAll(".notification-list-panel")), TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task ClosingAToastKeepsTheOthersTheirOwnState_AndDoesNotRunItsClickFunction()
    {
        await using var context = new BunitContext();
        // Loose mode makes unplanned JS calls from the toasts return defaults instead of failing
        // the render. AddBlazorBootstrap registers the ToastService used below.
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        context.Services.AddBlazorBootstrap();
        var stack = context.Render<HubToastStack>();
        var toasts = context.Services.GetRequiredService<ToastService>();
        var clicks = 0;
        // clicks counts runs of the first toast's ClickFunction, which closing that toast must
        // leave at 0.
        await stack.InvokeAsync(() => toasts.Notify(new HubToastMessage { Title = "Update available", ClickFunction = () => Task.FromResult(clicks++) }));
        await stack.InvokeAsync(() => toasts.Notify(new HubToastMessage { Title = "Firmware update available" }));
        // The pointer rests on the second toast, which stops its countdown.
        await stack.FindAll(".hubtoast")[1].TriggerEventAsync("onmouseenter", new MouseEventArgs());

        // Index 0 is the first toast notified, the one with the click function.
        await stack.FindAll(".toast-close-btn")[0].ClickAsync(new());

        var left = Assert.Single(stack.FindAll(".hubtoast"));
        Assert.Equal("Firmware update available", left.QuerySelector(".toast-title")!.TextContent);
        // The remaining toast still has its progress bar placeholder, so closing the other toast
        // did not reset the state that the mouse enter gave it.
        Assert.NotNull(left.QuerySelector(".hubtoast-progressbar-placeholder"));
        Assert.Equal(0, clicks);
    }

    [Fact]
    public async Task UpdatesActionClosesTheAppThroughTheQueuedUpdateOnlyWithADownloadedInstaller()
    {
        await using var app = new ShellApp();
        // A notification kept from an earlier run: this run's check has downloaded nothing.
        typeof(PackageUpdater).GetField("_updateFilePath", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, string.Empty);
        var updates = Data.Constants.GetLocalApplicationDataDirectory("Updates");
        // Clears any installer left by another run, so the first click finds an empty folder.
        ShellApp.DeleteFolder(updates);
        var notifications = app.Service<INotificationService<NotificationBase>>();
        await notifications.NewNotificationToAdd(Update("Update available"));
        var main = await OpenPanel(app);

        // With no installer in the Updates folder, the app stays open.
        await Button(Panel(main, "Update available"), Localizations.UpdateNow).ClickAsync(new());
        main.WaitForAssertion(() => Assert.Contains(Localizations.NoNotificationsToShow, main.Markup));
        // The notification goes away, but no update is queued for the close.
        Assert.False(MauiProgram.RunUpdatesOnClose);

        // The installer that the earlier run downloaded for that version is the one that runs.
        Directory.CreateDirectory(updates);
        // The name carries 9.0.0, the NewVersion that Update gives the notification. The file's
        // content does not matter to this test.
        File.WriteAllText(Path.Combine(updates, "9.0.0_ElmeVio-9.0.0.msix"), "installer");
        await notifications.NewNotificationToAdd(Update("Update available"));
        await main.Find(".notification-pane-refresh").ClickAsync(new());
        main.WaitForAssertion(() => Assert.Contains("Update available", main.Markup));
        await Button(Panel(main, "Update available"), Localizations.UpdateNow).ClickAsync(new());

        main.WaitForAssertion(() => Assert.Contains(Localizations.NoNotificationsToShow, main.Markup));
        Assert.Empty(await Stored(app));
        Assert.True(MauiProgram.RunUpdatesOnClose);
        // Exactly one update function is queued, and it is the one the window's close will run.
        Assert.Single(MauiProgram.UpdateFunctions);

        // The window's close runs the queued update (ShutdownApp's dialog, then the installer) and the app quits.
        main.WaitForAssertion(() => Assert.Contains(Localizations.Update_PreparingTitle, main.Markup), TimeSpan.FromSeconds(10));
        // Single requires exactly one button with this trimmed text.
        await main.FindAll("button").Single(b => b.TextContent.Trim() == Localizations.Update_ShutDownButton).ClickAsync(new());
        await app.Exited.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Removes the installer file written above, so later tests start with no installer.
        ShellApp.DeleteFolder(updates);
    }
}
