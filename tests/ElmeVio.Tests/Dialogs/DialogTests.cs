/*
 * Renders one DialogManager per test in a bUnit context holding real AnalyticsService, CardService
 * and SpreadsheetService instances, then opens dialogs through its Show methods on the renderer's
 * dispatcher. A Show call returns a task that stays pending until a rendered button is clicked or
 * a dialog callback is invoked. Tests therefore start the call, act on the markup, and only then
 * await the task with a ten-second limit, so a dialog that never answers fails instead of hanging.
 * The rename tests work on files written into a temp folder that Dispose deletes after restoring
 * the culture.
 */
using System.Globalization;
using Bunit;
using ElmeVio.APIServices;
using ElmeVio.Components;
using ElmeVio.Components.Dialogs;
using ElmeVio.Data.Cards;
using ElmeVio.Data.Spreadsheets;
using ElmeVio.Resources;
using Microsoft.Extensions.DependencyInjection;
using ElmeVio.Tests.Shell;

namespace ElmeVio.Tests.Dialogs;

/// <summary>
/// The dialogs as the app opens them: through DialogManager's methods, rendered with bUnit.
/// </summary>
public class DialogTests : IDisposable
{
    /// <summary>
    /// A new GUID for each test instance keeps runs apart in the shared temp directory.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "elmevio-dialogs-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Captured before the constructor switches to en-GB, so Dispose can put it back.
    /// </summary>
    private readonly CultureInfo _culture = CultureInfo.CurrentCulture;
    private readonly BunitContext _context = new();
    private readonly IRenderedComponent<DialogManager> _manager;

    public DialogTests()
    {
        Directory.CreateDirectory(_folder);
        // AnalyticsService needs a culture with a region (RegionInfo).
        CultureInfo.CurrentCulture = new CultureInfo("en-GB");
        _context.Services.AddSingleton(new AnalyticsService());
        _context.Services.AddSingleton(new CardService());
        _context.Services.AddSingleton(new SpreadsheetService());
        // Rendered only after the services are added. Every step of a test then works on this one
        // rendered manager.
        _manager = _context.Render<DialogManager>();
    }

    public void Dispose()
    {
        _context.Dispose();
        CultureInfo.CurrentCulture = _culture;
        ShellApp.DeleteFolder(_folder);
    }

    /// <summary>
    /// Single throws when no button, or more than one, has exactly this text, so a dialog left
    /// behind in the markup also fails the test.
    /// </summary>
    private AngleSharp.Dom.IElement Button(string text) => _manager.FindAll("button").Single(b => b.TextContent == text);

    [Theory]
    [InlineData(ConfirmationResult.Yes)]
    [InlineData(ConfirmationResult.No)]
    [InlineData(ConfirmationResult.Cancel)]
    public async Task ConfirmDialogReturnsTheAnswerToItsCaller(ConfirmationResult answer)
    {
        // Not awaited yet: the task completes only once a button answers.
        var result = _manager.InvokeAsync(() => _manager.Instance.ShowConfirmationDialog("Delete printer", "Are you sure?"));

        // The theory value picks which localized button to click; Cancel is the fallback arm of
        // the switch.
        Button(answer switch { ConfirmationResult.Yes => Localizations.Yes, ConfirmationResult.No => Localizations.No, _ => Localizations.Cancel }).Click();

        Assert.Equal(answer, await result.WaitAsync(TimeSpan.FromSeconds(10)));
        // The message leaving the markup shows that the dialog is hidden after it answers.
        Assert.DoesNotContain("Are you sure?", _manager.Markup);
    }

    [Fact]
    public async Task ASecondPressBeforeTheDialogHidesIsIgnored()
    {
        var message = _manager.InvokeAsync(() => _manager.Instance.ShowMessageDialog(MessageDialog.MessageType.Error, "Printer", "Card jam", Localizations.Continue));
        // The callback is taken once and invoked twice in a row, with no re-render awaited between
        // the presses.
        var button = _manager.FindComponent<MessageDialog>().Instance.OnButton;
        await _manager.InvokeAsync(() => button.InvokeAsync());
        await _manager.InvokeAsync(() => button.InvokeAsync());
        await message.WaitAsync(TimeSpan.FromSeconds(10));

        // A fresh dialog after the double press. Yes followed by No must still answer Yes, so the
        // first answer is the one returned.
        var answer = _manager.InvokeAsync(() => _manager.Instance.ShowConfirmationDialog("Delete printer", "Are you sure?"));
        var confirm = _manager.FindComponent<DismissibleConfirmDialog>().Instance;
        await _manager.InvokeAsync(() => confirm.OnYes.InvokeAsync());
        await _manager.InvokeAsync(() => confirm.OnNo.InvokeAsync());
        Assert.Equal(ConfirmationResult.Yes, await answer.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task ProgressDialogShowsReportedProgressAndCancels()
    {
        // The Show call is awaited here because it hands back the progress sink and the token
        // rather than waiting for the dialog to close.
        var (progress, token) = await _manager.InvokeAsync(() => _manager.Instance.ShowProgressDialog(true))
            .WaitAsync(TimeSpan.FromSeconds(10));

        // Percent and text are reported as one tuple; 40 is expected to appear as "40%".
        progress.Report((40, "Card 2 of 5"));
        // WaitForAssertion retries until the markup catches up with the report.
        _manager.WaitForAssertion(() =>
        {
            Assert.Contains("40%", _manager.Markup);
            Assert.Contains("Card 2 of 5", _manager.Markup);
        });
        Assert.False(token.IsCancellationRequested);

        Button(Localizations.Cancel).Click();
        // Checked right after the click, with no wait, so the Cancel click must cancel the token
        // during the click itself.
        Assert.True(token.IsCancellationRequested);
    }

    [Fact]
    public async Task RenameCardDialogRefusesAnEmptyOrTakenName()
    {
        // Minimal card JSON with an empty preview, enough for CardService.Read to give a card.
        string first = WriteFile("First" + CardService.FileExtension, "{\"about\":{\"preview\":\"\"}}");
        string taken = WriteFile("Taken" + CardService.FileExtension, "{\"about\":{\"preview\":\"\"}}");
        var card = _context.Services.GetRequiredService<CardService>().Read(first);
        await _manager.InvokeAsync(() => _manager.Instance.ShowRenameCardDialog(card));

        // An empty name shows its own error before the name clash is tried.
        _manager.Find("input").Input("");
        Assert.Equal(Localizations.NameCannotBeEmpty, _manager.Find(".error-message-container p").TextContent);
        _manager.Find("input").Input("Taken");
        Assert.Equal(Localizations.FileAlreadyExists, _manager.Find(".error-message-container p").TextContent);
        // Rename stays disabled while an error is shown.
        Assert.True(Button(Localizations.Rename).HasAttribute("disabled"));

        _manager.Find("input").Input("Renamed");
        Button(Localizations.Rename).Click();

        // The renamed file lands in the original's folder, the original is gone, and the clashing
        // file is still there.
        Assert.True(File.Exists(Path.Combine(_folder, "Renamed" + CardService.FileExtension)));
        Assert.False(File.Exists(first));
        Assert.True(File.Exists(taken));
    }

    [Fact]
    public async Task RenameSpreadsheetDialogRefusesATakenName()
    {
        string first = WriteFile("First" + SpreadsheetService.FileExtension, "{}");
        string taken = WriteFile("Taken" + SpreadsheetService.FileExtension, "{}");
        var entry = new RecentSpreadsheetEntry { Path = first, Name = "First" };
        await _manager.InvokeAsync(() => _manager.Instance.ShowRenameSpreadsheetDialog(entry));

        _manager.Find("input").Input("Taken");
        Assert.Equal(Localizations.FileAlreadyExists, _manager.Find(".error-message-container p").TextContent);
        Assert.True(Button(Localizations.Rename).HasAttribute("disabled"));

        _manager.Find("input").Input("Renamed");
        Button(Localizations.Rename).Click();

        Assert.True(File.Exists(Path.Combine(_folder, "Renamed" + SpreadsheetService.FileExtension)));
        Assert.False(File.Exists(first));
        // The unchanged content shows the taken file was not overwritten.
        Assert.Equal("{}", File.ReadAllText(taken));
    }

    /// <summary>
    /// Writes into this test's own folder and returns the full path.
    /// </summary>
    private string WriteFile(string name, string text)
    {
        string path = Path.Combine(_folder, name);
        File.WriteAllText(path, text);
        return path;
    }
}
