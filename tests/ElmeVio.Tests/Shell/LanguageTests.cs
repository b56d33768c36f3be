using Bunit;
using ElmeVio.Components;

namespace ElmeVio.Tests.Shell;

/// <summary>
/// Issue 15: a language chosen in the settings panel renders the whole window in it: the navigation, the page and
/// the layout's own text (the panel's title), from Localizations.de.resx.
/// </summary>
[Collection("WebApis")]
public sealed class LanguageTests
{
    [Fact]
    public async Task ChoosingGermanInTheSettingsRendersTheNavigationThePageAndTheLayoutInGerman()
    {
        // ShellApp restores the cultures the settings panel sets.
        await using var app = new ShellApp();
        var main = app.Context.Render<Main>();
        await main.InvokeAsync(() => MainLayout.Instance!.OnToggleSettings());

        main.Find("#settings-language").Change("de");

        main.WaitForAssertion(() =>
        {
            Assert.Equal("Drucker", main.Find("#nav-menu-printers").TextContent.Trim());
            Assert.Contains("Hinzugefügte Drucker", main.Markup);
            Assert.Equal("Einstellungen", main.FindAll(".notification-pane-title")[1].TextContent.Trim());
        });
    }
}
