using System.Globalization;
using Bunit;
using ElmeVio.Components;
using ElmeVio.Data.Settings;
using ElmeVio.Resources;

namespace ElmeVio.Tests.Shell;

/// <summary>
/// J5 and J11: the welcome dialog of a first run, and the settings panel, in the app rendered as the host serves it;
/// what they save is read back as the next start reads it (SettingsManager.LoadSettings).
/// </summary>
[Collection("WebApis")]
public sealed class SettingsTests
{
    [Fact]
    public async Task WelcomeDialogShowsOnFirstRunNotAgainOnceTurnedOffAndAgainAfterAnUpdate()
    {
        await using (var app = new ShellApp())
        {
            var main = app.Context.Render<Main>();

            main.WaitForAssertion(() => Assert.Contains(Localizations.Welcome2ElmeVio, main.Markup), TimeSpan.FromSeconds(10));
            Assert.True(MauiProgram.FirstLaunch);
            // "Don't show again", then Get started.
            main.Find(".modal input[type=checkbox]").Change(false);
            main.FindAll("button").Single(b => b.TextContent.Trim() == Localizations.GetStarted).Click();
            main.WaitForAssertion(() => Assert.DoesNotContain(Localizations.Welcome2ElmeVio, main.Markup));
        }

        // The next start of the same version: Home's condition for the dialog is false.
        MauiProgram.FirstLaunch = false;
        SettingsManager.LoadSettings();
        Assert.False(SettingsManager.Current.ShowWelcomeDialog || MauiProgram.FirstLaunch);

        // A start after an update.
        var settings = SettingsManager.Current;
        settings.LastRunVersion = "0.9.0";
        SettingsManager.SaveSettings(settings);
        SettingsManager.LoadSettings();
        Assert.True(SettingsManager.Current.ShowWelcomeDialog);
        Assert.False(MauiProgram.FirstLaunch);
    }

    [Fact]
    public async Task EachSettingOfThePanelAppliesAndIsReadBackOnTheNextStart()
    {
        await using (var app = new ShellApp())
        {
            var main = app.Context.Render<Main>();
            await main.InvokeAsync(() => MainLayout.Instance!.OnToggleSettings());

            await main.Find("#settings-language").ChangeAsync("fr");
            await main.Find("#settings-show-welcome-dialog").ChangeAsync(false);
            await main.Find("#settings-enable-print-to-file").ChangeAsync(true);
            await main.Find("#settings-units-of-measurement").ChangeAsync("in");
            await main.Find("#settings-snapping").ChangeAsync(false);
            await main.Find("#settings-show-jpeg-warning").ChangeAsync(false);
            await main.Find("#settings-show-all-card-sizes").ChangeAsync(true);

            // Applied: the language is the app's from now on.
            Assert.Equal("fr", CultureInfo.DefaultThreadCurrentUICulture?.Name);
            var french = Localizations.ResourceManager.GetString(nameof(Localizations.Language), new CultureInfo("fr"))!;
            Assert.NotEqual(Localizations.ResourceManager.GetString(nameof(Localizations.Language), new CultureInfo("en-GB")), french);
            Assert.Contains(french, main.Markup);
        }

        // The next start.
        SettingsManager.LoadSettings();
        var read = SettingsManager.Current;
        Assert.Equal(("fr", false, true, "in", false, false, true),
            (read.Language, read.ShowWelcomeDialog, read.PrintToFile, read.UnitsOfMeasurement, read.Snapping, read.ShowJPEGWarning, read.ShowAllCardSizes));
    }

    [Fact]
    public async Task PackagesDialogListsTheOpenSourcePackages()
    {
        await using var app = new ShellApp();
        var main = app.Context.Render<Main>();
        await main.InvokeAsync(() => MainLayout.Instance!.OnToggleSettings());

        main.FindAll("a").Single(a => a.TextContent.Trim() == Localizations.OpenSourcePartnersTitle).Click();

        main.WaitForAssertion(() => Assert.Contains("Azure.Data.Tables", main.Markup), TimeSpan.FromSeconds(10));
    }
}
