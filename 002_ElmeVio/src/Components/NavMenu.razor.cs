/*
 * Renders the side navigation: a logo link, five route links, and a chevron that switches between
 * an expanded and a collapsed layout. The state lives in _expanded. It is read from
 * SettingsManager.Current when the component initializes and saved back through
 * SettingsManager.SaveSettings whenever Expand or Collapse changes it. The component also
 * re-renders on SettingsManager.OnSettingsUpdated and detaches that handler in Dispose.
 */
using BlazorBootstrap;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using ElmeVio.Data.Settings;
using ElmeVio.Resources;

namespace ElmeVio.Components;

public class NavMenu : ComponentBase, IDisposable
{
    /// <summary>
    /// True shows the full logo and text labels, and false shows the small logo with icons only.
    /// The initial true is replaced from settings in OnInitialized.
    /// </summary>
    private bool _expanded = true;
    private bool _pluginsLoaded;

    protected override void OnInitialized()
    {
        base.OnInitialized();
        
        if (!_pluginsLoaded)
        {
            _pluginsLoaded = true;
            StateHasChanged();
        }
        
        // Subscribe to settings updates to refresh the UI
        SettingsManager.OnSettingsUpdated += SettingsUpdated;
        
        // Read after subscribing. The stored flag means collapsed, so it is inverted: a
        // DisplaySidebarCollapsed of true gives an _expanded of false.
        _expanded = !SettingsManager.Current.DisplaySidebarCollapsed;
    }

    /// <summary>
    /// InvokeAsync runs StateHasChanged on the component's dispatcher, whatever thread raises the
    /// settings event.
    /// </summary>
    private void SettingsUpdated() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Removes the handler added in OnInitialized; without this, the settings event would keep a
    /// reference to the disposed component and keep asking it to render.
    /// </summary>
    public void Dispose() => SettingsManager.OnSettingsUpdated -= SettingsUpdated;

    private void Expand()
    {
        if (_expanded)
        {
            return;
        }

        _expanded = true;

        var settings = SettingsManager.Current;
        // Stores the inverse of _expanded because the setting records the collapsed state, so the
        // choice is restored on the next initialization; the early return above avoids a redundant
        // save.
        settings.DisplaySidebarCollapsed = !_expanded;
        SettingsManager.SaveSettings(settings);

        StateHasChanged();
    }

    /// <summary>
    /// Mirror of Expand: it persists DisplaySidebarCollapsed as true and re-renders, and a call
    /// while already collapsed does nothing.
    /// </summary>
    public void Collapse()
    {
        if (!_expanded)
        {
            return;
        }

        _expanded = false;
        
        var settings = SettingsManager.Current;
        settings.DisplaySidebarCollapsed = !_expanded;
        SettingsManager.SaveSettings(settings);

        StateHasChanged();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.OpenElement(1, "a");
        builder.AddAttribute(2, "class", "navbar-brand");
        builder.AddAttribute(3, "href", "/");
        builder.OpenElement(4, "img");
        builder.AddAttribute(5, "src", _expanded ? "logo.png" : "smalllogo.png");
        builder.AddAttribute(6, "class", "nav-logo");
        builder.AddAttribute(7, "style", _expanded ? "width: 200px; margin-right: 14px" : "width: 42px; height: 42px");
        builder.AddAttribute(8, "alt", Localizations.ElmeVio);
        builder.AddAttribute(9, "draggable", "false");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(10, "div");
        builder.OpenElement(11, "nav");
        builder.AddAttribute(12, "class", "flex-column mt-1");
        // Each item gets its own outer sequence number (13 to 17), and RenderNavItem opens a
        // region with it so that inner numbers restart at 0 for every item. Only home passes
        // NavLinkMatch.All, because NavLink's default prefix matching on "/" would mark it active
        // on every page.
        RenderNavItem(builder, 13, "/", Localizations.NavMenu_HomeTooltip, "nav-menu-home", IconName.HouseDoor, Localizations.NavMenu_Home, NavLinkMatch.All);
        RenderNavItem(builder, 14, "printers", Localizations.NavMenu_PrintersTooltip, "nav-menu-printers", IconName.Printer, Localizations.NavMenu_Printers, null);
        RenderNavItem(builder, 15, "spreadsheets", Localizations.SpreadsheetNavigationTooltip, "nav-menu-spreadsheets", IconName.Table, Localizations.Spreadsheets, null);
        RenderNavItem(builder, 16, "carddesign", Localizations.NavMenu_DesignerTooltip, "nav-menu-designer", IconName.PencilSquare, Localizations.Designer, null);
        RenderNavItem(builder, 17, "support", Localizations.NavMenu_SupportTooltip, "nav-menu-support", IconName.QuestionCircle, Localizations.NavMenu_Support, null);
        builder.CloseElement();

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "collapse-button-container");
        builder.OpenComponent<Icon>(20);
        builder.AddAttribute(21, "Name", _expanded ? IconName.ChevronDoubleLeft : IconName.ChevronDoubleRight);
        builder.AddAttribute(22, "Class", "collapse-button");
        builder.AddAttribute(23, "Size", IconSize.x3);
        // The handler is chosen from the current state, so the chevron always triggers the
        // opposite action, and the id switches along with it.
        builder.AddAttribute(24, "onclick", _expanded
            ? EventCallback.Factory.Create<MouseEventArgs>(this, Collapse)
            : EventCallback.Factory.Create<MouseEventArgs>(this, Expand));
        builder.AddAttribute(25, "id", _expanded ? "nav-menu-collapse" : "nav-menu-expand");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderNavItem(RenderTreeBuilder builder, int sequence, string href, string tooltip, string id, IconName icon, string label, NavLinkMatch? match)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "nav-item");
        builder.OpenComponent<NavLink>(2);
        builder.AddAttribute(3, "class", "nav-link");
        builder.AddAttribute(4, "href", href);
        // Sequence 5 is emitted only when a match mode is given; otherwise NavLink keeps its
        // default.
        if (match.HasValue)
        {
            builder.AddAttribute(5, "Match", match.Value);
        }
        builder.AddAttribute(6, "title", tooltip);
        builder.AddAttribute(7, "id", id);
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<Icon>(0);
            content.AddAttribute(1, "Name", icon);
            content.AddAttribute(2, "Class", "nav-icon");
            content.CloseComponent();
            // When collapsed, the label text is dropped and only the icon remains, while the title
            // attribute still names the link.
            content.AddContent(3, _expanded ? label : string.Empty);
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }
}
