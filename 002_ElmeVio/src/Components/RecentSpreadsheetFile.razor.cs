/*
 * Renders one recently opened spreadsheet with its name, a rename icon, its path, its stored
 * last-opened date, a remove icon and an Edit button. Edit records the path again through
 * SpreadsheetService and navigates to the spreadsheet editor with the path in the query string.
 * Rename and remove use DialogManager.Instance dialogs, and removal goes back to
 * SpreadsheetService. The date comes from RecentSpreadsheet.LastOpened rather than from the file
 * system.
 */
using BlazorBootstrap;
using ElmeVio.Data;
using ElmeVio.Data.Spreadsheets;
using ElmeVio.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ElmeVio.Components;

public class RecentSpreadsheetFile : ComponentBase
{
    [Inject]
    public NavigationManager Navigation { get; set; }
    
    [Inject]
    public SpreadsheetService SpreadsheetService { get; set; }
    
    [Parameter]
    public RecentSpreadsheetEntry RecentSpreadsheet { get; set; }

    public void OpenSpreadsheet()
    {
        // Uri.EscapeDataString keeps separators and spaces inside one query value; for example,
        // C:\Sheets\My Sheet.xlsx becomes C%3A%5CSheets%5CMy%20Sheet.xlsx.
        var path = $"SpreadsheetPath={Uri.EscapeDataString(RecentSpreadsheet.Path)}";
        // Adding the entry again before navigating records this open with SpreadsheetService.
        SpreadsheetService.AddRecentSpreadsheet(RecentSpreadsheet.Path);
        Navigation.NavigateTo($"/spreadsheets/editor?{path}");
    }

    public async Task Rename()
    {
        // Nothing further happens here after the dialog completes, and its result is not
        // inspected.
        await DialogManager.Instance.ShowRenameSpreadsheetDialog(RecentSpreadsheet);
    }
    
    public async Task Remove()
    {
        var result = await DialogManager.Instance.ShowConfirmationDialog(Localizations.RemoveRecentSpreadsheet, string.Format(Localizations.AreYouSureRemoveSpreadsheet, RecentSpreadsheet.Name));
        // Only a Yes answer calls RemoveRecentSpreadsheet; any other result leaves the entry in
        // place.
        if (result == ConfirmationResult.Yes )
        {
            SpreadsheetService.RemoveRecentSpreadsheet(RecentSpreadsheet);
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "recent-spreadsheet");

        builder.OpenElement(2, "div");
        // The 50% cap keeps long names and paths, truncated by text-truncate, from pushing the
        // right-hand controls out of the row.
        builder.AddAttribute(3, "style", "max-width: 50%");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "recent-file-name");
        builder.OpenElement(6, "h5");
        builder.AddAttribute(7, "class", "text-truncate");
        builder.AddAttribute(8, "style", "margin: 0");
        builder.AddAttribute(9, "title", RecentSpreadsheet.Name);
        builder.AddContent(10, RecentSpreadsheet.Name);
        builder.CloseElement();
        builder.OpenComponent<Icon>(11);
        builder.AddAttribute(12, "Name", IconName.Pencil);
        builder.AddAttribute(13, "Class", "highlight-on-hover");
        builder.AddAttribute(14, "Style", "font-size: 1em");
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Rename));
        builder.AddAttribute(16, "title", Localizations.Rename);
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(17, "p");
        builder.AddAttribute(18, "class", "text-truncate");
        builder.AddAttribute(19, "title", RecentSpreadsheet.Path);
        builder.AddContent(20, RecentSpreadsheet.Path);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "recent-spreadsheet-right");
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "recent-file-buttons");
        builder.AddAttribute(25, "style", "gap: 8px");
        builder.OpenElement(26, "h6");
        builder.AddAttribute(27, "style", "margin: 0; align-self: center");
        builder.AddContent(28, Localizations.LastOpened);
        builder.AddContent(29, ": ");
        // Shown as day, abbreviated month name and four-digit year in the current culture.
        builder.AddContent(30, RecentSpreadsheet.LastOpened.ToString("d MMM yyyy"));
        builder.CloseElement();
        // The remove icon is rendered for every spreadsheet entry, with no default-folder check
        // like the one in the card entry.
        builder.OpenComponent<Icon>(31);
        builder.AddAttribute(32, "Name", IconName.XLg);
        builder.AddAttribute(33, "Class", "highlight-on-hover");
        builder.AddAttribute(34, "Style", "font-size: 1em");
        builder.AddAttribute(35, "title", Localizations.RemoveFromRecent);
        builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Remove));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "recent-file-buttons");
        builder.OpenElement(39, "button");
        builder.AddAttribute(40, "class", "action-btn");
        builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenSpreadsheet));
        builder.AddContent(42, Localizations.Edit);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }
}
