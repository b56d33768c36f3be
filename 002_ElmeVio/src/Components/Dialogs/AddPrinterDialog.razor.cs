/*
 * Runs a dialog that lets the user add a network printer by typing its IP address. Each keystroke
 * stores the text and validates it: the format must pass and no printer already known to
 * PrinterService may have the same IP. Connect first renders a waiting panel, then asks
 * NetworkScanner for a printer at that address and shows either the found printer or a failure
 * message. Clicking the found printer hides the dialog and opens the quickstart page for that
 * address. Retry clears the input and goes back to the first step, and Cancel hands closing to the
 * parent through OnClose.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MagSharp;
using MagSharp.Enums;
using MagSharp.Scanning;
using ElmeVio.Printer;

namespace ElmeVio.Components.Dialogs;

public class AddPrinterDialog : ComponentBase
{
    /// <summary>
    /// Steps of the dialog: AddPrinter, then Connecting, then PrinterFound or
    /// PrinterConnectionFailed. Retry and every new showing return to AddPrinter.
    /// </summary>
    private enum State
    {
        AddPrinter,
        Connecting,
        PrinterFound,
        PrinterConnectionFailed
    }

    /// <summary>
    /// Added as a bare attribute to every element this component renders, so the rules of its
    /// scoped stylesheet match those elements.
    /// </summary>
    private const string CssScope = "b-mjcwzzg1o3";

    string ipAddress = string.Empty;
    /// <summary>
    /// Holds the error text for the input step; BuildRenderTree shows it only while the typed
    /// address is non-empty and not valid.
    /// </summary>
    string message = string.Empty;

    State currentState;
    PrinterInfo? foundPrinterInfo;
    /// <summary>
    /// True only when the typed address passes the format check and matches no existing printer; it
    /// enables the Connect button and gates ConnectToPrinter.
    /// </summary>
    bool ipAddressValid;

    [Parameter]
    public EventCallback OnClose { get; set; }

    [Inject]
    public NavigationManager Navigation { get; set; } = default!;

    [Inject]
    public PrinterService PrinterService { get; set; } = default!;

    /// <summary>
    /// Runs once for each showing (the modal makes a new instance each time), so any typed address
    /// and result are discarded and the input step shows again; a re-render of the parent keeps them.
    /// </summary>
    protected override void OnInitialized()
    {
        base.OnInitialized();
        ipAddress = string.Empty;
        message = string.Empty;
        ipAddressValid = false;
        currentState = State.AddPrinter;
    }

    /// <summary>
    /// The duplicate check uses string equality against each printer's Model.Ip. For example,
    /// typing an address equal to an existing printer's Ip gives printerConnected true, so
    /// ipAddressValid becomes false and the message becomes PrinterAlreadyAvailable. When the
    /// address is valid, message keeps its old text, but that text is not rendered.
    /// </summary>
    void ValidateIpAddress()
    {
        bool isFormatValid = Utilities.ValidateIPFormat(ipAddress);

        bool printerConnected = PrinterService.AllPrinters.Any(p => p.Model.Ip == ipAddress);
        ipAddressValid = !printerConnected && isFormatValid;

        if (!isFormatValid)
        {
            message = Resources.Localizations.InvalidIPAddress;
        }
        else if (printerConnected)
        {
            message = Resources.Localizations.PrinterAlreadyAvailable;
        }

        StateHasChanged();
    }

    async Task ConnectToPrinter()
    {
        // The Connect button is already disabled in this case, but the guard also stops a click
        // from an older render.
        if (!ipAddressValid)
            return;

        currentState = State.Connecting;
        // Renders before the await, so the waiting panel is visible while the address is being
        // checked.
        StateHasChanged();

        MagSharp.Printer? connectedPrinter = await NetworkScanner.CheckAddress(ipAddress);

        if (connectedPrinter != null)
        {
            // PrinterFound is set only after the printer info has been built, so PrinterBox never
            // receives a null PrinterInfo from this path.
            foundPrinterInfo = await PrinterService.CreatePrinterInfo(connectedPrinter);
            currentState = State.PrinterFound;
        }
        else
        {
            currentState = State.PrinterConnectionFailed;
        }


        StateHasChanged();
    }

    async Task NavigateToQuickstart()
    {
        // The dialog is hidden first, and only then does navigation happen, so the quickstart page
        // does not open under a dialog that is still showing.
        await DialogManager.Instance.HideCurrentDialog();

        // Passes the typed address and Step=NamePrinter, so the quickstart page can start at
        // naming this printer.
        Navigation.NavigateTo($"/printers/quickstart?IpAddress={ipAddress}&Step=NamePrinter");
    }

    void Retry()
    {
        // Same reset as OnInitialized. foundPrinterInfo is left as is but is only shown after a
        // new successful connect.
        ipAddress = string.Empty;
        message = string.Empty;
        ipAddressValid = false;
        currentState = State.AddPrinter;
        StateHasChanged();
    }

    void Cancel()
    {
        // The parent's handler decides how the dialog closes; the returned task is not awaited.
        OnClose.InvokeAsync();
    }

    /// <summary>
    /// Each state branch uses its own fixed range of sequence numbers (10s, 40s, 50s, 60s), so the
    /// diff can tell branches apart when currentState changes.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "block");
        builder.AddAttribute(2, CssScope);

        builder.OpenElement(3, "h3");
        builder.AddAttribute(4, "style", "margin: 0");
        builder.AddAttribute(5, CssScope);
        builder.AddContent(6, Resources.Localizations.AddPrinter);
        builder.CloseElement();

        switch (currentState)
        {
            case State.AddPrinter:
                // An empty field shows no error, so the dialog opens without a warning and the
                // warning clears again when the input is emptied.
                if (!ipAddressValid && !string.IsNullOrEmpty(ipAddress))
                {
                    RenderErrorMessage(builder, 10, message);
                }

                builder.OpenElement(11, "input");
                builder.AddAttribute(12, "type", "text");
                builder.AddAttribute(13, "placeholder", Resources.Localizations.EnterAnIPAddress);
                builder.AddAttribute(14, "class", string.IsNullOrEmpty(ipAddress) || ipAddressValid ? "rounded-input" : "rounded-input error-state");
                builder.AddAttribute(15, "value", BindConverter.FormatValue(ipAddress));
                // Binds to oninput rather than onchange, so the address is validated on every
                // keystroke, and the Connect button and error state follow the typing.
                builder.AddAttribute(16, "oninput", EventCallback.Factory.CreateBinder(this, (string value) =>
                {
                    ipAddress = value;
                    ValidateIpAddress();
                }, ipAddress));
                // Tells the renderer that the browser itself updates "value", so typing is not
                // overwritten by a stale value during diffing.
                builder.SetUpdatesAttributeName("value");
                builder.AddAttribute(17, CssScope);
                builder.CloseElement();

                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "class", "buttons");
                builder.AddAttribute(22, CssScope);
                builder.OpenElement(23, "button");
                builder.AddAttribute(24, "class", "action-btn");
                builder.AddAttribute(25, "disabled", !ipAddressValid);
                builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConnectToPrinter));
                builder.AddAttribute(27, CssScope);
                builder.AddContent(28, Resources.Localizations.Connect);
                builder.CloseElement();
                builder.AddMarkupContent(29, " ");
                RenderActionButton(builder, 30, Resources.Localizations.Cancel, Cancel);
                builder.CloseElement();
                break;

            case State.Connecting:
                builder.OpenComponent<WaitingPanel>(40);
                builder.AddComponentParameter(41, "DescriptionText", Resources.Localizations.Connecting);
                builder.AddComponentParameter(42, "IsCompact", true);
                builder.CloseComponent();
                break;

            case State.PrinterFound:
                builder.OpenComponent<PrinterBox>(50);
                builder.AddComponentParameter(51, "PrinterInfo", foundPrinterInfo);
                builder.AddComponentParameter(52, "OnClick", EventCallback.Factory.Create(this, NavigateToQuickstart));
                builder.CloseComponent();
                builder.AddMarkupContent(53, " ");
                RenderRetryCancelButtons(builder, 54);
                break;

            case State.PrinterConnectionFailed:
                RenderErrorMessage(builder, 60, Resources.Localizations.PrinterNotConnectedTryAgain);
                builder.AddMarkupContent(61, " ");
                RenderRetryCancelButtons(builder, 62);
                break;
        }

        builder.CloseElement();
    }

    /// <summary>
    /// OpenRegion gives the inner elements their own sequence space starting at 0, so the same
    /// helper can be called from several branches with only the caller's sequence number told
    /// apart.
    /// </summary>
    void RenderErrorMessage(RenderTreeBuilder builder, int sequence, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "error-message-container");
        builder.AddAttribute(2, CssScope);
        builder.OpenComponent<BlazorBootstrap.Icon>(3);
        builder.AddComponentParameter(4, "Name", BlazorBootstrap.IconName.ExclamationCircleFill);
        builder.AddComponentParameter(5, "Size", BlazorBootstrap.IconSize.x4);
        builder.AddComponentParameter(6, "Color", BlazorBootstrap.IconColor.Danger);
        builder.CloseComponent();
        builder.AddMarkupContent(7, " ");
        builder.OpenElement(8, "p");
        builder.AddAttribute(9, CssScope);
        builder.AddContent(10, text);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Wraps Retry and Cancel in one "buttons" div; both the found and the failed states use it.
    /// </summary>
    void RenderRetryCancelButtons(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "buttons");
        builder.AddAttribute(2, CssScope);
        RenderActionButton(builder, 3, Resources.Localizations.Retry, Retry);
        builder.AddMarkupContent(4, " ");
        RenderActionButton(builder, 5, Resources.Localizations.Cancel, Cancel);
        builder.CloseElement();
        builder.CloseRegion();
    }

    void RenderActionButton(RenderTreeBuilder builder, int sequence, string text, Action onClick)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", "action-btn");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddAttribute(3, CssScope);
        builder.AddContent(4, text);
        builder.CloseElement();
        builder.CloseRegion();
    }
}
