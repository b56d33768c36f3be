/*
 * Renders the support page: one panel of printers, each with its serial number and a copy button,
 * and one panel of buttons that open help web pages. OnInitialized registers a navigation-leave
 * handler, takes the service's printer list, subscribes to printer-scan results and marks the page
 * loaded. Scan events replace the list and re-render. Leaving for any address not ending in
 * "/support" unsubscribes, disposes the registration and clears the loaded flag. Printer clicks
 * navigate within the app, and help buttons start the shell's handler for a URL after recording an
 * analytics event.
 */
using System.Diagnostics;
using ElmeVio.Printer;
using ElmeVio.Notifications;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using ElmeVio.Components;
using ElmeVio.APIServices;
using ElmeVio.Resources;
using static ElmeVio.Utilities;
using Icon = BlazorBootstrap.Icon;
using IconName = BlazorBootstrap.IconName;

namespace ElmeVio.Pages.Support;

[Route("/support")]
public class Support : ComponentBase
{
    /// <summary>
    /// Starts empty so the tree builder can loop before initialisation; replaced by the service's
    /// list and by each scan result.
    /// </summary>
    private List<PrinterInfo> printerInfos = new List<PrinterInfo>();

    /// <summary>
    /// Gates the printer list so nothing is listed until OnInitialized has finished its setup;
    /// cleared again when the page is left.
    /// </summary>
    private bool pageIsLoaded = false;

    [Inject] private INotificationService<NotificationBase> notificationService { get; set; }
    [Inject] private NavigationManager navManager { get; set; }
    [Inject] private PageHistoryState pageHistoryState { get; set; }
    [Inject] private AnalyticsService Analytics { get; set; }
    [Inject] PrinterService PrinterService { get; set; }

    /// <summary>
    /// Registration from the navigation manager; disposing it ends OnExitPage calls.
    /// </summary>
    private IDisposable exitHandler;

    private void NavigateToSupportPrinter(PrinterInfo printer)
    {
        // The printer Id goes into the query string, so a printer with Id 7 opens
        // "/support/printer?PrinterId=7".
        navManager?.NavigateTo($"/support/printer?PrinterId={printer.Id}");
    }

    private ValueTask OnExitPage(LocationChangingContext context)
    {
        // A target such as "/support/printer?PrinterId=7" does not end with "/support", so opening
        // a printer's support page also unsubscribes here.
        if (!context.TargetLocation.EndsWith("/support"))
        {
            PrinterService.PrinterScanComplete -= SetPrinterInfos;
            exitHandler?.Dispose();
            pageIsLoaded = false;
        }
        return ValueTask.CompletedTask;
    }

    void SetPrinterInfos(List<PrinterInfo> allPrinterInfos)
    {
        // Set the printers and refresh the state of the .razor file.
        printerInfos = allPrinterInfos;
        // InvokeAsync moves the re-render onto the component's dispatcher, whichever thread raised
        // the scan event.
        InvokeAsync(this.StateHasChanged);
    }

    /// <summary>
    /// The analytics event is tracked before the launch. Any exception from tracking or starting
    /// the process is ignored, so a click that fails shows nothing.
    /// </summary>
    private void NavigateToWebpage(string url, string analyticsEventName)
    {
        try
        {
            Analytics?.TrackEvent(analyticsEventName);

            var psi = new ProcessStartInfo(url);
            // Shell execute hands the URL to the system's registered handler instead of treating
            // it as an executable path.
            psi.UseShellExecute = true;
            _ = Process.Start(psi);
        }
        catch { }
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();

        // Upon exiting this page, the remove printerinfo chagned handler, so it isn't affected when on other pages.
        exitHandler = navManager.RegisterLocationChangingHandler(OnExitPage);

        // Passes a delegate rather than the current string, so the header reads the localized
        // title itself.
        Header.Instance.SetTitle(() => Localizations.NavMenu_Support);

        printerInfos = PrinterService.AllPrinters;
        PrinterService.PrinterScanComplete += SetPrinterInfos;

        InvokeAsync(this.StateHasChanged);
        // Set last, after the list and the subscription are in place, so the printer panel renders
        // only once both exist.
        pageIsLoaded = true;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "basic-panel support-panel");

        // Printer selection panel.
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "support panel four-column d-flex flex-column");
        builder.OpenElement(4, "h1");
        builder.AddAttribute(5, "class", "panel-title");
        builder.AddAttribute(6, "style", "text-align: left;");
        builder.AddContent(7, Localizations.SelectAPrinter);
        builder.CloseElement();
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "support-panel-printers");
        // Nothing is listed when the page is not loaded or no printers are known; the container
        // div still renders.
        if (pageIsLoaded && printerInfos.Any())
        {
            foreach (var printer in printerInfos)
            {
                // Every printer passes the same outer number; the region inside RenderPrinter
                // keeps each entry's own numbers separate.
                RenderPrinter(builder, 10, printer);
            }
        }
        builder.CloseElement();
        builder.CloseElement();

        // General help panel.
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "support panel four-column d-flex flex-column");
        builder.OpenElement(13, "h1");
        builder.AddAttribute(14, "class", "panel-title align-self-start");
        builder.AddContent(15, Localizations.GeneralHelp);
        builder.CloseElement();
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "support-btn-container-large");
        // Each call captures its own URL and analytics event name, so the three buttons differ
        // only in icon, text and link.
        RenderHelpButton(builder, 18, IconName.InfoCircle, Localizations.KnowledgeBase, Localizations.RalroviaWebsite_SupportHome, "Support_Knowledge_Base_Link");
        RenderHelpButton(builder, 19, IconName.Telephone, Localizations.ContactUs, Localizations.RalroviaWebsite_Contact, "Support_Contact_Us_Link");
        RenderHelpButton(builder, 20, IconName.PlusCircle, Localizations.Support_NewSupportCase, Localizations.RalroviaWebsite_SupportSignUp, "Support_New_Support_Case_Link");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderPrinter(RenderTreeBuilder builder, int sequence, PrinterInfo printer)
    {
        // A region restarts sequence numbering at 0 for this helper's content, whatever outer
        // number the caller passes.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "support-printer-wrapper");
        builder.OpenComponent<PrinterBox>(2);
        builder.AddComponentParameter(3, "PrinterInfo", printer);
        // Forces the box to show as connected, so it appears that way on this page whatever the
        // printer's actual state.
        builder.AddComponentParameter(4, "ForceConnectedState", true);
        builder.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create(this, () => NavigateToSupportPrinter(printer)));
        builder.CloseComponent();

        // Serial number with a copy button.
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "d-flex flex-row mx-auto justify-content-center support-serial-control");
        builder.OpenElement(8, "h1");
        builder.AddAttribute(9, "class", "support-serial-text mx-0");
        // A null model or serial formats as an empty value, so the label still renders.
        builder.AddContent(10, string.Format(Localizations.SerialNum, printer.Model?.Serial));
        builder.CloseElement();
        // The copy icon appears only when a non-blank serial exists, so the click handler's direct
        // dereference of Model.Serial has a value to copy.
        if (!string.IsNullOrWhiteSpace(printer?.Model?.Serial))
        {
            builder.OpenComponent<Icon>(11);
            builder.AddComponentParameter(12, "Class", "mx-1 copy-button");
            builder.AddComponentParameter(13, "style", "margin-top: 3px;");
            builder.AddComponentParameter(14, "Name", IconName.Copy);
            builder.AddComponentParameter(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Utilities.AddTextToClipboard(printer.Model.Serial); }));
            builder.AddComponentParameter(16, "title", Localizations.Copy);
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderHelpButton(RenderTreeBuilder builder, int sequence, IconName icon, string text, string url, string analyticsEventName)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", "action-btn action-btn-lg");
        // The lambda closes over this call's url and analyticsEventName, so each button opens its
        // own page.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigateToWebpage(url, analyticsEventName)));
        builder.OpenComponent<Icon>(3);
        builder.AddComponentParameter(4, "Name", icon);
        builder.AddComponentParameter(5, "Class", "action-btn-lg-icon");
        builder.CloseComponent();
        builder.OpenElement(6, "p");
        builder.AddAttribute(7, "class", "action-btn-lg-text-small");
        builder.AddContent(8, text);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }
}
