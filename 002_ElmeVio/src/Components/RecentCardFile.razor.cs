/*
 * Renders one entry in a list of recently used card files: a preview image, the name with a rename
 * icon, the path, the file's last access date, and Edit and Print buttons. Edit and Print both
 * open the card through the injected CardService and then navigate to the designer or print page.
 * Rename and removal go through DialogManager.Instance dialogs. Each user action is reported to
 * AnalyticsService under its own event name.
 */
using BlazorBootstrap;
using ElmeVio.APIServices;
using ElmeVio.Data;
using ElmeVio.Data.Cards;
using ElmeVio.Data.Settings;
using ElmeVio.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ElmeVio.Components;

public class RecentCardFile : ComponentBase
{
    [Inject]
    public NavigationManager NavManager { get; set; } = default!;

    [Inject]
    public AnalyticsService AnalyticsService { get; set; } = default!;

    [Inject]
    public CardService CardFileManager { get; set; } = default!;

    [Parameter]
    public CardFile RecentCard { get; set; } = default!;

    /// <summary>
    /// Reports how long ago the card file was last accessed before opening it. For a file accessed
    /// 1 day, 2 hours, 5 minutes and 40 seconds ago, the seconds are dropped to give 1.02:05:00.
    /// The d\:hh\:mm format turns that into "1:02:05", which is sent as "Diff: 1:02:05".
    /// </summary>
    public void GoToDesigner()
    {
        DateTime accessTime = System.IO.File.GetLastAccessTime(RecentCard.path);
        TimeSpan timeSinceAccess = DateTime.Now - accessTime;
        
        TimeSpan adjustedTimeSinceAccess = new TimeSpan(
            timeSinceAccess.Days, // Retain the days
            timeSinceAccess.Hours, // Retain the hours
            timeSinceAccess.Minutes, // Retain the minutes
            0); // Set seconds to 0
        
        string days = adjustedTimeSinceAccess.ToString(@"d\:hh\:mm");

        var diffText = $"Diff: {days}";
        // The null-conditional call skips tracking when no analytics service is set, without
        // stopping the open and navigation below.
        AnalyticsService?.TrackEvent("CardDesigner_Recent_File", diffText);

        // The card is opened in CardService before navigation, and GoToPrint follows the same
        // order.
        CardFileManager.Open(RecentCard);
        NavManager.NavigateTo("/carddesign/designer");
    }

    public void GoToPrint()
    {
        AnalyticsService?.TrackEvent("CardDesigner_Print_File", String.Empty);

        CardFileManager.Open(RecentCard);
        NavManager.NavigateTo("/carddesign/print");
    }

    private async Task RenameCard()
    {
        // The event is tracked once the dialog task completes, and the dialog's outcome is not
        // checked.
        await DialogManager.Instance.ShowRenameCardDialog(RecentCard);
        
        AnalyticsService?.TrackEvent("CardDesigner_Rename_File", String.Empty);
    }

    public async Task RemoveRecent()
    {
        // Tracked before the confirmation, so the event is recorded even when the user does not
        // answer Yes.
        AnalyticsService?.TrackEvent("CardDesigner_Remove_Recent", String.Empty);
        
        var result = await DialogManager.Instance.ShowConfirmationDialog(Localizations.RemoveRecentCard, String.Format(Localizations.AreYouSureRemoveCard,RecentCard.name));
        if (result == ConfirmationResult.Yes )
        {
            // Only a Yes answer removes the entry, after which StateHasChanged re-renders this
            // component.
            CardFileManager.RemoveRecentCard(RecentCard);
            StateHasChanged();
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "recent-file");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "preview-image-container");
        builder.OpenElement(4, "img");
        builder.AddAttribute(5, "class", "preview-image");
        builder.AddAttribute(6, "draggable", "false");
        builder.AddAttribute(7, "src", RecentCard.base64preview);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "text-truncate");
        builder.AddAttribute(10, "style", "max-width: 50%;");
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "recent-file-name");
        builder.OpenElement(13, "h5");
        builder.AddAttribute(14, "class", "text-truncate");
        builder.AddAttribute(15, "style", "margin: 0");
        builder.AddAttribute(16, "title", RecentCard.name);
        builder.AddContent(17, RecentCard.name);
        builder.CloseElement();
        builder.OpenComponent<Icon>(18);
        builder.AddAttribute(19, "Name", IconName.Pencil);
        builder.AddAttribute(20, "Class", "highlight-on-hover");
        builder.AddAttribute(21, "Style", "font-size: 1em");
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RenameCard));
        builder.AddAttribute(23, "title", Localizations.Rename);
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(24, "p");
        builder.AddAttribute(25, "class", "text-truncate");
        builder.AddAttribute(26, "title", RecentCard.path);
        builder.AddContent(27, RecentCard.path);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "recent-file-left");
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "recent-file-date");
        builder.OpenElement(32, "h6");
        builder.AddAttribute(33, "style", "margin: 0; align-self: center");
        builder.AddContent(34, Localizations.LastOpened);
        builder.AddContent(35, ": ");
        // The date is read from the file system's last access time on every render rather than
        // stored with the card. It is shown as day, abbreviated month and four-digit year.
        builder.AddContent(36, System.IO.File.GetLastAccessTime(RecentCard.path).ToString("d MMM yyyy"));
        builder.CloseElement();
        // The remove icon appears only when the card's directory differs from
        // SettingsManager.Current.DefaultCardFolder, so cards stored directly in the default
        // folder offer no removal here. The check is a plain string comparison of the directory
        // name.
        if (System.IO.Path.GetDirectoryName(RecentCard.path) != SettingsManager.Current.DefaultCardFolder)
        {
            builder.OpenComponent<Icon>(37);
            builder.AddAttribute(38, "Name", IconName.XLg);
            builder.AddAttribute(39, "Class", "highlight-on-hover");
            builder.AddAttribute(40, "Style", "font-size: 1em");
            builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RemoveRecent));
            builder.AddAttribute(42, "title", Localizations.RemoveFromRecent);
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "recent-file-buttons");
        builder.OpenElement(45, "button");
        builder.AddAttribute(46, "class", "action-btn");
        builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToDesigner));
        builder.AddContent(48, Localizations.Edit);
        builder.CloseElement();
        builder.OpenElement(49, "button");
        builder.AddAttribute(50, "class", "action-btn");
        builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToPrint));
        builder.AddContent(52, Localizations.Print);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }
}
