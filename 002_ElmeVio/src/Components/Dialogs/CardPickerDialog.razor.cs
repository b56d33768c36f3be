/*
 * Renders a dialog for choosing which card design to open before going to the card designer. Three
 * paths lead into the designer: a new CR80 card, a file picked through CardService, or one of the
 * recent designs, which is chosen by click and confirmed with Continue or a double-click. Each
 * successful path navigates to the designer with the escaped SpreadsheetPath in the query and then
 * invokes OnClose. The only state the dialog keeps is the current selection, which is cleared
 * whenever parameters are set.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElmeVio.Data.Cards;
using ElmeVio.Pages.Cards;
using ElmeVio.Resources;



namespace ElmeVio.Components.Dialogs;

public class CardPickerDialog : ComponentBase
{
    private const string CssScope = "b-yy6o4rft2m";

    /// <summary>
    /// Passed to the designer as the OpenSpreadsheetPath query value after Uri.EscapeDataString.
    /// </summary>
    [Parameter]
    public string SpreadsheetPath { get; set; } = string.Empty;

    [Parameter]
    public EventCallback OnClose { get; set; }

    /// <summary>
    /// Null until a recent card is clicked; while it is null the Continue button is disabled.
    /// </summary>
    CardFile? selectedCard;

    [Inject]
    public NavigationManager NavigationManager { get; set; } = default!;

    [Inject]
    public CardService CardService { get; set; } = default!;

    /// <summary>
    /// Clears the selection each time the parent supplies parameters, including on a re-render of
    /// the parent.
    /// </summary>
    protected override void OnParametersSet()
    {
        base.OnParametersSet();
        selectedCard = null;
    }

    void CreateNewCard()
    {
        // Resets the static CardEditor.Features before the new card is opened, so feature settings
        // from an earlier design are not carried into it.
        CardEditor.Features = new();
        CardService.OpenNew(MagSharp.Enums.CardSize.CR80);
        GoToDesignerWithSpreadsheet();
    }

    void OpenCardFile()
    {
        var (result, file) = CardService.OpenFromFile();
        // If opening is cancelled or fails, the dialog stays open with no navigation.
        if (result)
        {
            GoToDesignerWithSpreadsheet();
        }
    }

    void SelectCard(CardFile card)
    {
        selectedCard = card;
        StateHasChanged();
    }

    /// <summary>
    /// Needs a selected card. Continue is disabled without one, and a double-click is preceded by
    /// click events that call SelectCard first.
    /// </summary>
    void OpenSelectedCard()
    {
        CardService.Open(selectedCard!.Value);
        GoToDesignerWithSpreadsheet();
    }

    void CloseDialog()
    {
        OnClose.InvokeAsync();
    }

    private void GoToDesignerWithSpreadsheet()
    {
        // Escaping keeps separators and reserved characters inside the query value; for example,
        // "C:\data\list.xlsx" becomes "C%3A%5Cdata%5Clist.xlsx".
        string encoded = Uri.EscapeDataString(SpreadsheetPath);
        NavigationManager.NavigateTo($"carddesign/designer?OpenSpreadsheetPath={encoded}");
        // Closing comes after NavigateTo, in every path that reaches the designer.
        OnClose.InvokeAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card-picker-dialog");
        builder.AddAttribute(2, CssScope);

        builder.OpenElement(3, "h4");
        builder.AddAttribute(4, CssScope);
        builder.AddContent(5, Localizations.SelectCardDesign);
        builder.CloseElement();
        builder.AddMarkupContent(6, " ");

        builder.OpenComponent<BlazorBootstrap.Icon>(7);
        builder.AddComponentParameter(8, "Name", BlazorBootstrap.IconName.XLg);
        builder.AddComponentParameter(9, "Class", "close-icon highlight-on-hover");
        builder.AddComponentParameter(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDialog));
        builder.CloseComponent();
        builder.AddMarkupContent(11, " ");

        builder.OpenElement(12, "p");
        builder.AddAttribute(13, "class", "message");
        builder.AddAttribute(14, CssScope);
        builder.AddContent(15, Localizations.YouCanOnlyConnectOne);
        builder.CloseElement();
        builder.AddMarkupContent(16, " ");

        RenderIconButton(builder, 17, BlazorBootstrap.IconName.FileEarmarkPlus, Localizations.NewCardDesign, CreateNewCard);
        builder.AddMarkupContent(18, " ");
        RenderIconButton(builder, 19, BlazorBootstrap.IconName.Folder2Open, Localizations.OpenDesign, OpenCardFile);
        builder.AddMarkupContent(20, $" <hr style=\"margin: 4px\" {CssScope}> ");

        builder.OpenElement(21, "h5");
        builder.AddAttribute(22, CssScope);
        builder.AddContent(23, Localizations.RecentDesigns);
        builder.CloseElement();
        builder.AddMarkupContent(24, " ");

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "recent-cards-container");
        builder.AddAttribute(27, CssScope);

        // The recent files are fetched again on every render, for instance after each click that
        // changes the selection.
        var recentFiles = CardService.GetRecentFiles();
        if (recentFiles.Any())
        {
            foreach (var card in recentFiles)
            {
                // Every iteration reuses sequence numbers 30–37 and sets no key, so the diff
                // matches recent-card elements by their position in the list.
                builder.OpenElement(30, "div");
                builder.AddAttribute(31, "class", "recent-card " + (selectedCard == card ? "selected" : "unselected"));
                // Each lambda captures its own iteration's card, so each thumbnail selects its own
                // file.
                builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectCard(card)));
                builder.AddAttribute(33, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenSelectedCard));
                builder.AddAttribute(34, CssScope);
                builder.OpenElement(35, "img");
                builder.AddAttribute(36, "src", card.base64preview);
                builder.AddAttribute(37, CssScope);
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        else
        {
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "no-files-found");
            builder.AddAttribute(42, CssScope);
            builder.OpenElement(43, "p");
            builder.AddAttribute(44, CssScope);
            builder.AddContent(45, Localizations.NoRecentCardDesignsFound);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(50, " ");

        builder.OpenElement(51, "button");
        builder.AddAttribute(52, "class", "action-btn continue-btn");
        builder.AddAttribute(53, "disabled", !selectedCard.HasValue);
        builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenSelectedCard));
        builder.AddAttribute(55, CssScope);
        builder.AddContent(56, Localizations.Continue);
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Renders an action button with an icon before its label, inside its own region so its inner
    /// sequence numbers start at 0.
    /// </summary>
    void RenderIconButton(RenderTreeBuilder builder, int sequence, BlazorBootstrap.IconName icon, string text, Action onClick)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", "action-btn");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddAttribute(3, CssScope);
        builder.OpenComponent<BlazorBootstrap.Icon>(4);
        builder.AddComponentParameter(5, "Name", icon);
        builder.CloseComponent();
        builder.AddMarkupContent(6, " ");
        builder.AddContent(7, text);
        builder.CloseElement();
        builder.CloseRegion();
    }
}
