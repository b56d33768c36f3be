/*
 * A routed Blazor page at /spreadsheets that draws, through a hand-written render tree, a row of
 * four tiles (new, recent, import, open) above a panel listing recent spreadsheet entries, or a
 * message when there are none. On initialization it sets the header title, has the spreadsheet
 * service load the recent files, and then subscribes StateHasChanged to the settings and
 * recent-list events so the page redraws when either changes. Dispose removes both handlers. Three
 * of the tiles lead to the editor route: one directly, one after an import dialog stores its
 * result as the service's current spreadsheet, and one with the chosen file path in the query
 * string.
 */
using ElmeVio.Components;
using ElmeVio.Data.Settings;
using ElmeVio.Data.Spreadsheets;
using ElmeVio.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ElmeVio.Pages.Spreadsheets;

[Route("/spreadsheets")]
public class SpreadsheetDashboard : ComponentBase, IDisposable
{
    /// <summary>
    /// Added as a valueless attribute to each element, including the raw markup strings, so the
    /// component's isolated stylesheet, whose selectors carry this attribute, matches them; a
    /// different value leaves the page unstyled.
    /// </summary>
    private const string CssScope = "b-fhh5aay5mj";
    private const BlazorBootstrap.IconName NewSpreadsheetIcon = BlazorBootstrap.IconName.FileEarmarkPlus;
    private const BlazorBootstrap.IconName RecentSpreadsheetsIcon = BlazorBootstrap.IconName.ClockHistory;
    private const BlazorBootstrap.IconName ImportFileIcon = BlazorBootstrap.IconName.Upload;
    private const BlazorBootstrap.IconName OpenSpreadsheetIcon = BlazorBootstrap.IconName.Folder2Open;

    [Inject] public SpreadsheetService SpreadsheetService { get; set; }
    [Inject] public NavigationManager Navigation { get; set; }

    /// <summary>
    /// The recent list is loaded before the first render, so the first pass can already choose
    /// between the list and the empty message.
    /// </summary>
    protected override void OnInitialized()
    {
        base.OnInitialized();

        Header.Instance.SetTitle(() => Localizations.Spreadsheets);
        SpreadsheetService.LoadRecentFiles();

        // SettingsManager is reached through its type, so its event outlives this page and keeps a
        // reference to the page until Dispose removes the handler.
        SettingsManager.OnSettingsUpdated += StateHasChanged;
        SpreadsheetService.RecentSpreadsheetsUpdated += StateHasChanged;
    }

    /// <summary>
    /// Both handlers must be removed here; otherwise later events would call StateHasChanged on a
    /// page that is no longer shown.
    /// </summary>
    public void Dispose()
    {
        SettingsManager.OnSettingsUpdated -= StateHasChanged;
        SpreadsheetService.RecentSpreadsheetsUpdated -= StateHasChanged;
    }

    public void GoToEditor()
    {
        Navigation.NavigateTo("/spreadsheets/editor");
    }

    /// <summary>
    /// A null result from the dialog leaves the dashboard as it is. The spreadsheet reaches the
    /// editor through the service's CurrentSpreadsheet, not through the URL as in
    /// OpenSpreadsheetFromFile.
    /// </summary>
    public async Task ImportSpreadsheet()
    {
        Spreadsheet result = await DialogManager.Instance.ShowImportDataDialog(null);
        if (result != null)
        {
            SpreadsheetService.CurrentSpreadsheet = result;
            Navigation.NavigateTo("/spreadsheets/editor");
        }
    }

    /// <summary>
    /// ShowOpenDialog returns synchronously, and null means that no file was chosen.
    /// </summary>
    public void OpenSpreadsheetFromFile()
    {
        RecentSpreadsheetEntry recentEntry = SpreadsheetService.ShowOpenDialog();
        if (recentEntry is null)
            return;

        // Escaping keeps spaces, slashes, '&' and '=' in the path from breaking the query; for
        // example, "C:\My Files\a.mcss" becomes "C%3A%5CMy%20Files%5Ca.mcss".
        string query = $"SpreadsheetPath={Uri.EscapeDataString(recentEntry.Path)}";
        Navigation.NavigateTo($"/spreadsheets/editor?{query}");
    }

    /// <summary>
    /// Blazor diffs renders by these sequence numbers, so each call keeps a fixed number that rises
    /// through the method. Gaps are allowed, but renumbering changes how existing elements are
    /// matched.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "spreadsheet-page");
        builder.AddAttribute(2, CssScope);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "spreadsheet-tab-container");
        builder.AddAttribute(5, CssScope);

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "panel spreadsheet-tab-content");
        builder.AddAttribute(8, "style", "flex: 1");
        // Creating the callback with this as receiver makes Blazor re-render the page after the
        // handler runs.
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToEditor));
        builder.AddAttribute(10, CssScope);
        builder.OpenComponent<BlazorBootstrap.Icon>(11);
        builder.AddComponentParameter(12, "Name", NewSpreadsheetIcon);
        builder.AddComponentParameter(13, "Class", "tab-icon");
        builder.CloseComponent();
        builder.OpenElement(15, "p");
        builder.AddAttribute(16, "class", "tab-title");
        builder.AddAttribute(17, CssScope);
        builder.AddContent(18, Localizations.NewSpreadsheet);
        builder.CloseElement();
        builder.CloseElement();

        // This tile has no onclick handler, unlike the other three.
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "panel spreadsheet-tab-content");
        builder.AddAttribute(22, "style", "flex: 1");
        builder.AddAttribute(23, CssScope);
        // Raw markup bypasses the builder's attributes, so the scope attribute has to be written
        // into the string itself.
        builder.AddMarkupContent(24, $"<div class=\"panel tab-connector\" {CssScope}></div>");
        builder.OpenComponent<BlazorBootstrap.Icon>(25);
        builder.AddComponentParameter(26, "Name", RecentSpreadsheetsIcon);
        builder.AddComponentParameter(27, "Class", "tab-icon");
        builder.CloseComponent();
        builder.OpenElement(29, "p");
        builder.AddAttribute(30, "class", "tab-title");
        builder.AddAttribute(31, CssScope);
        builder.AddContent(32, Localizations.RecentSpreadsheets);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "panel spreadsheet-tab-content");
        builder.AddAttribute(36, "style", "flex: 1");
        builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ImportSpreadsheet));
        builder.AddAttribute(38, CssScope);
        builder.OpenComponent<BlazorBootstrap.Icon>(39);
        builder.AddComponentParameter(40, "Name", ImportFileIcon);
        builder.AddComponentParameter(41, "Class", "tab-icon");
        builder.CloseComponent();
        builder.OpenElement(43, "p");
        builder.AddAttribute(44, "class", "tab-title");
        builder.AddAttribute(45, CssScope);
        builder.AddContent(46, Localizations.ImportFile);
        builder.CloseElement();
        builder.AddMarkupContent(48, $"<p class=\"tab-sub-title\" {CssScope}>.csv, .xlsx, .xls</p>");
        builder.CloseElement();

        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "panel spreadsheet-tab-content");
        builder.AddAttribute(52, "style", "flex: 1");
        builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenSpreadsheetFromFile));
        builder.AddAttribute(54, CssScope);
        builder.OpenComponent<BlazorBootstrap.Icon>(55);
        builder.AddComponentParameter(56, "Name", OpenSpreadsheetIcon);
        builder.AddComponentParameter(57, "Class", "tab-icon");
        builder.CloseComponent();
        builder.OpenElement(59, "p");
        builder.AddAttribute(60, "class", "tab-title");
        builder.AddAttribute(61, CssScope);
        builder.AddContent(62, Localizations.OpenSpreadsheet);
        builder.CloseElement();
        builder.OpenElement(64, "p");
        builder.AddAttribute(65, "class", "tab-sub-title");
        builder.AddAttribute(66, CssScope);
        builder.AddContent(67, ".mcss");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(69, "div");
        builder.AddAttribute(70, "class", "panel spreadsheet-content-panel");
        builder.AddAttribute(71, CssScope);
        // RecentSpreadsheets is read again on every render, so an update event followed by
        // StateHasChanged is enough to refresh the list.
        if (SpreadsheetService.RecentSpreadsheets.Any())
        {
            builder.OpenElement(72, "div");
            builder.AddAttribute(73, "class", "recent-spreadsheet-container");
            builder.AddAttribute(74, CssScope);
            // Every entry uses sequence number 75, so on re-render Blazor pairs the
            // RecentSpreadsheetFile components with the previous ones by position.
            foreach (RecentSpreadsheetEntry entry in SpreadsheetService.RecentSpreadsheets)
            {
                builder.OpenComponent<RecentSpreadsheetFile>(75);
                builder.AddComponentParameter(76, "RecentSpreadsheet", entry);
                builder.CloseComponent();
            }
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(77, "div");
            builder.AddAttribute(78, "class", "no-files-found");
            builder.AddAttribute(79, CssScope);
            builder.OpenElement(80, "p");
            builder.AddAttribute(81, CssScope);
            builder.AddContent(82, Localizations.NoRecentSpreadsheetsFound);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }
}
