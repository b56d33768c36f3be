/*
 * A routed support page that shows troubleshooting help for the printer whose id arrives in the
 * query string. On each parameter pass it registers a location-changing handler, looks the printer
 * up in the printer service and, if it is found, asks the CRM service for an error record by the
 * printer's major and minor error codes and its serial. A record with a nonzero major code is
 * rendered as brief text, description and solution markup. Otherwise a serial check chooses
 * between an offline message and a not-found message, and a script call receives the support URL
 * for the image and link. Analytics records the outcome either way. The render depends on
 * errorContentCompleted and errorContentLoading, which are checked in that order.
 */
using BlazorBootstrap;
using ElmeVio.APIServices;
using ElmeVio.Components;
using ElmeVio.Notifications;
using ElmeVio.Printer;
using ElmeVio.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.JSInterop;

namespace ElmeVio.Pages.Support;

[Route("/support/troubleshoot-guide")]
public class TroubleshootGuide : ComponentBase
{
    /// <summary>
    /// A missing id or an id that is not in AllPrinters leads to the not-found view, because no
    /// printer is selected.
    /// </summary>
    [SupplyParameterFromQuery] public Guid? PrinterId { get; set; }

    [Inject] private INotificationService<NotificationBase> notificationService { get; set; }
    [Inject] public ICrmService CRMService { get; set; }
    [Inject] public AnalyticsService AnalyticsService { get; set; }
    [Inject] private PageHistoryState PageHistoryState { get; set; }
    [Inject] private NavigationManager NavManager { get; set; }
    [Inject] public IJSRuntime JS { get; set; }
    [Inject] public PrinterService PrinterService { get; set; }

    private bool pageIsLoaded;
    private bool errorContentCompleted;
    private bool errorContentLoading;
    private bool offline;
    private bool loggedIn;
    private PrinterInfo selectedPrinterInfo;
    private IErrorCodeRecord errorRecord;
    private IDisposable exitHandler;
    private string errorNavigationUrl;

    protected override async Task OnParametersSetAsync()
    {
        await base.OnParametersSetAsync();

        // Replaces the registration of an earlier parameter pass.
        exitHandler?.Dispose();
        exitHandler = NavManager.RegisterLocationChangingHandler(OnExitPage);

        errorContentLoading = true;
        selectedPrinterInfo = PrinterService.AllPrinters.Find(p => p.Id == PrinterId);

        Header.Instance.SetTitle(() => Localizations.TroubleshootingTitle);

        // This render is queued without awaiting it, so the waiting panel can appear while the CRM
        // request runs.
        InvokeAsync(StateHasChanged);

        pageIsLoaded = true;
        // Awaited, so that a failure reaches the renderer instead of leaving the page waiting. A
        // printer that is not in the list has no error to look up, and the page says none was
        // found.
        if (selectedPrinterInfo != null)
            await InitializeErrorContent();
        else
            errorContentLoading = false;
    }
    /// <summary>
    /// Navigation is never cancelled here. When the target does not end with
    /// "/support/troubleshoot", the handler clears pageIsLoaded and unregisters itself.
    /// </summary>
    private ValueTask OnExitPage(LocationChangingContext context)
    {
        if (!context.TargetLocation.EndsWith("/support/troubleshoot"))
        {
            pageIsLoaded = false;
            exitHandler?.Dispose();
        }
        return ValueTask.CompletedTask;
    }

    private async Task InitializeErrorContent()
    {
        // The text takes the form "SN <serial> <error code>", and one of " SUCCESS", " OFFLINE" or
        // " NOT FOUND" is added before it is tracked.
        string analyticsDetails = $"SN {selectedPrinterInfo?.Model.Serial} {selectedPrinterInfo.Printer.Error.ErrorCode}";
        errorRecord = await CRMService.ErrorCodeRequest(selectedPrinterInfo.Printer.Error.MajorCode, selectedPrinterInfo.Printer.Error.MinorCode, selectedPrinterInfo.Model.Serial);
        // Loading ends as soon as the record arrives, so the next render shows either the record
        // or the fallback view.
        errorContentLoading = false;

        // A null record and a record whose MajorCode is 0 both count as "no guide found".
        if (errorRecord != null && errorRecord.MajorCode != 0)
        {
            analyticsDetails += " SUCCESS";
            AnalyticsService.TrackEvent("Troubleshoot_Guide", analyticsDetails, null);
            errorContentCompleted = true;
        }
        else
        {
            IPrinterSerialRecord trackingInfo = await CRMService.SerialCheckRequest(selectedPrinterInfo.Model.Serial);
            // A missing serial record and an empty ClassId both count as offline; any ClassId
            // means the printer is known but its error code has no guide.
            offline = string.IsNullOrEmpty(trackingInfo?.ClassId);
            analyticsDetails += offline ? " OFFLINE" : " NOT FOUND";

            // This render puts the offline-qr image and the link into the page before the script
            // call below is given the URL.
            await InvokeAsync(StateHasChanged);

            // The URL comes from a localized resource, so it is the same for every error code. The
            // same value fills the script call, the link target and the link text.
            errorNavigationUrl = Localizations.Troubleshooting_SupportErrorCodeBaseURL;

            await JS.InvokeVoidAsync("generateOfflineBarcode", errorNavigationUrl);
            AnalyticsService.TrackEvent("Troubleshoot_Guide", analyticsDetails, null);
        }
        await InvokeAsync(StateHasChanged);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "basic-panel");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "support panel troubleshooting-panel");

        builder.OpenElement(4, "h1");
        builder.AddAttribute(5, "class", "panel-title troubleshooting-panel-left");
        // Without a selected printer, the heading shows only the localized word followed by " - ".
        builder.AddContent(6, $"{Localizations.Error} - {selectedPrinterInfo?.Printer.Error.Message}");
        builder.CloseElement();

        if (errorContentCompleted)
        {
            builder.OpenElement(7, "h3");
            builder.AddAttribute(8, "class", "error");
            builder.AddContent(9, errorRecord.BriefText);
            builder.CloseElement();

            builder.OpenElement(10, "h3");
            builder.AddContent(11, errorRecord.Description);
            builder.CloseElement();

            builder.AddMarkupContent(12, "<hr>");

            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "troubleshooting-sandbox troubleshooting-panel-left");
            // Wrapping Solution in MarkupString inserts it as raw HTML without escaping.
            builder.AddContent(15, new MarkupString(errorRecord.Solution));
            builder.CloseElement();
        }
        else if (errorContentLoading)
        {
            builder.OpenComponent<WaitingPanel>(16);
            builder.AddComponentParameter(17, "DescriptionText", Localizations.Troubleshooting_Loading);
            builder.CloseComponent();
        }
        else
        {
            if (offline)
            {
                builder.OpenElement(18, "h2");
                builder.AddAttribute(19, "class", "troubleshooting-panel-left");
                builder.AddContent(20, Localizations.Troubleshooting_OfflineHeader);
                builder.CloseElement();

                builder.OpenElement(22, "h6");
                builder.AddAttribute(23, "class", "troubleshooting-panel-left");
                builder.AddContent(24, Localizations.Troubleshooting_OfflineSubtitle);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(25, "h2");
                builder.AddAttribute(26, "class", "troubleshooting-panel-left");
                builder.AddContent(27, Localizations.Troubleshooting_NotFoundHeader);
                builder.CloseElement();

                builder.OpenElement(29, "h6");
                builder.AddAttribute(30, "class", "troubleshooting-panel-left");
                builder.AddContent(31, Localizations.Troubleshooting_NotFoundSubtitle);
                builder.CloseElement();
            }

            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "multimedia-wrapper");
            // Added as raw markup without a src attribute; it is given the fixed id offline-qr.
            builder.AddMarkupContent(34, "<img id=\"offline-qr\" draggable=\"false\">");
            builder.OpenElement(35, "h6");
            builder.AddContent(36, Localizations.Troubleshooting_OfflineInstruction);
            builder.AddContent(37, " ");
            builder.OpenElement(38, "a");
            builder.AddAttribute(39, "href", errorNavigationUrl);
            builder.AddContent(40, errorNavigationUrl);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }
}
