using System.Collections.Concurrent;
using Bunit;
using ElmeVio.Components;
using ElmeVio.Data.Cards;
using ElmeVio.Pages.Cards;
using ElmeVio.Printer;
using ElmeVio.Resources;
using Microsoft.AspNetCore.Components;

namespace ElmeVio.Tests.Shell;

/// <summary>
/// J2: the window's Closing event, raised through the WinUI stand-in as the host's Ctrl+C does, with the designer
/// open on a changed card: MauiProgram's handler asks CardEditor.AskToSave, then shows the closing dialog, stops
/// printer polling, runs the queued updates and quits.
/// </summary>
[Collection("WebApis")]
public sealed class CloseFlowTests
{
    /// <summary>Opens the designer in the rendered app and marks its card changed, as the editor's JS does.</summary>
    private static async Task<IRenderedComponent<Main>> OpenChangedCard(ShellApp app)
    {
        var main = app.Context.Render<Main>();
        // A new design, as the dashboard's "new" starts it.
        app.Service<CardService>().OpenNew(CardType.AllTypes[0]);
        var navigation = app.Context.Services.GetService<NavigationManager>()!;
        await main.InvokeAsync(() => navigation.NavigateTo("/carddesign/designer"));
        main.WaitForAssertion(() => Assert.NotNull(CardEditor.Instance), TimeSpan.FromSeconds(10));
        await main.InvokeAsync(() => CardEditor.Instance!.SetDirty(true));
        return main;
    }

    private static AngleSharp.Dom.IElement Button(IRenderedComponent<Main> main, string text) =>
        main.FindAll("button").Single(b => b.TextContent.Trim() == text);

    [Fact]
    public async Task CancelAtTheSavePromptKeepsTheAppOpenAndPolling()
    {
        await using var app = new ShellApp();
        var main = await OpenChangedCard(app);
        var scans = 0;
        app.Service<PrinterService>().PrinterScanComplete += _ => Interlocked.Increment(ref scans);

        Assert.False(await Task.Run(app.WinApp.Close));
        main.WaitForAssertion(() => Assert.Contains(Localizations.YouHaveUnsavedChanges, main.Markup), TimeSpan.FromSeconds(10));
        var scansAtCancel = Volatile.Read(ref scans);
        Button(main, Localizations.Cancel).Click();

        // Polling goes on: another scan completes, and the app neither shows the closing dialog nor quits.
        main.WaitForAssertion(() => Assert.True(Volatile.Read(ref scans) > scansAtCancel), TimeSpan.FromSeconds(20));
        Assert.False(app.Exited.Task.IsCompleted);
        Assert.DoesNotContain(Localizations.Closing, main.Markup);
        Assert.DoesNotContain(Localizations.YouHaveUnsavedChanges, main.Markup);
    }

    [Fact]
    public async Task AnsweredSavePromptShowsClosingDialogStopsPollingRunsQueuedUpdateThenQuits()
    {
        await using var app = new ShellApp();
        var main = await OpenChangedCard(app);
        var events = new ConcurrentQueue<string>();
        app.Service<PrinterService>().PrinterScanComplete += _ => events.Enqueue("scan");
        app.Exited.Task.ContinueWith(_ => events.Enqueue("quit")).GetAwaiter();
        var updates = MauiProgram.UpdateFunctions;
        MauiProgram.UpdateFunctions = [() =>
        {
            events.Enqueue(main.Markup.Contains(Localizations.Closing) ? "update, closing dialog shown" : "update");
            return Task.FromResult(ConfirmationResult.Yes);
        }];
        MauiProgram.RunUpdatesOnClose = true;
        try
        {
            Assert.False(await Task.Run(app.WinApp.Close));
            main.WaitForAssertion(() => Assert.Contains(Localizations.YouHaveUnsavedChanges, main.Markup), TimeSpan.FromSeconds(10));
            Button(main, Localizations.No).Click();

            await app.Exited.Task.WaitAsync(TimeSpan.FromSeconds(30));
            // No scan completes once the app has quit: polling ended before the update ran.
            await Task.Delay(TimeSpan.FromSeconds(3));
            Assert.Equal(["update, closing dialog shown", "quit"], events.SkipWhile(e => e == "scan"));
        }
        finally
        {
            MauiProgram.UpdateFunctions = updates;
            MauiProgram.RunUpdatesOnClose = false;
        }
    }
}
