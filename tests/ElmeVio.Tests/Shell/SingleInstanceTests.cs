using System.Runtime.CompilerServices;
using Bunit;
using Bunit.Rendering;
using ElmeVio.Data.Cards;
using ElmeVio.Pages.Cards;
using ElmeVio.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.Windows.AppLifecycle;

namespace ElmeVio.Tests.Shell;

/// <summary>
/// J1: a second start with a .card argument hands it to the running app through the AppInstance stand-in and ends;
/// the running app opens the card in the designer.
/// </summary>
[Collection("WebApis")]
public sealed class SingleInstanceTests
{
    private static string SampleCard([CallerFilePath] string thisFile = "") =>
        Path.Combine(Path.GetDirectoryName(thisFile)!, "..", "..", "..", "002_ElmeVio", "src", "Resources", "CardSamples", "Visitor Pass.card");

    /// <summary>
    /// A copy of a sample card; the browser's converter (converter.js, out of bUnit's reach) finds it current.
    /// </summary>
    private static string Card(ShellApp app)
    {
        var card = Path.Combine(app.Folder, "Visitor Pass.card");
        File.Copy(SampleCard(), card);
        app.Context.JSInterop.SetupModule("./js/modules/converter.js")
            .Setup<string>("convertCardDesign", _ => true).SetResult(File.ReadAllText(card));
        return card;
    }

    /// <summary>Clicks the button, found again if a render from another thread replaced it meanwhile.</summary>
    private static async Task Click(IRenderedComponent<Main> main, string text)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                await main.FindAll("button").Single(b => b.TextContent.Trim() == text).ClickAsync(new());
                return;
            }
            catch (UnknownEventHandlerIdException) when (attempt < 10)
            {
                await Task.Delay(100);
            }
        }
    }

    private static async Task Eventually(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++)
            await Task.Delay(100);
        Assert.True(condition());
    }

    [Fact]
    public async Task SecondStartHandsItsCardToTheRunningAppWhichOpensItInTheDesigner()
    {
        await using var app = new ShellApp();
        var card = Card(app);
        var main = app.Context.Render<Main>();

        using var second = SecondInstance.Start(card);
        await SecondInstance.WaitForExit(second);
        Assert.True(second.ExitCode != 3, await second.StandardError.ReadToEndAsync());

        var navigation = app.Context.Services.GetService<NavigationManager>()!;
        await Eventually(() => navigation.Uri.EndsWith("/carddesign/designer") && CardEditor.Instance != null);
        Assert.Equal(card, app.Service<CardService>().CurrentOpenCard.path);
        // The second start gave up its key as it ended: only the running app is left.
        Assert.Equal([(uint)Environment.ProcessId], AppInstance.GetInstances().Select(i => i.ProcessId));
    }

    [Fact]
    public async Task SecondStartWhileTheDesignerHasChangesAsksToSaveThenOpensTheCard()
    {
        await using var app = new ShellApp();
        var card = Card(app);
        var main = app.Context.Render<Main>();
        app.Service<CardService>().OpenNew(CardType.AllTypes[0]);
        var navigation = app.Context.Services.GetService<NavigationManager>()!;
        await main.InvokeAsync(() => navigation.NavigateTo("/carddesign/designer"));
        await Eventually(() => CardEditor.Instance != null);
        await main.InvokeAsync(() => CardEditor.Instance!.SetDirty(true));

        using var second = SecondInstance.Start(card);
        await Eventually(() => main.Markup.Contains(Localizations.YouHaveUnsavedChanges));
        await Click(main, Localizations.No);

        // The editor opens the handed card, clean, and the second start ends.
        await Eventually(() => app.Service<CardService>().CurrentOpenCard.path == card);
        await Eventually(() => !app.Service<CardService>().IsDirty);
        await SecondInstance.WaitForExit(second);
    }
}
