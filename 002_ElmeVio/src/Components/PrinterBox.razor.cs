using BlazorBootstrap;
using ElmeVio.Printer;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ElmeVio.Components
{
    /// <summary>
    /// A component for showing printer information as a clickable box.
    /// This should be used when a printer is available to select.
    /// </summary>
    public class PrinterBox : ComponentBase
    {
        /// <summary>
        /// Each element carries this scope attribute so that the component's scoped CSS selectors,
        /// which expect it, still match this hand-built render tree.
        /// </summary>
        private const string ScopeAttribute = "b-13c5jqasz2";

        /// <summary>
        /// The printer information associated with the box.
        /// </summary>
        [Parameter]
        public PrinterInfo PrinterInfo { get; set; } = null!;

        /// <summary>
        /// The callback to be executed when the box is clicked.
        /// </summary>
        [Parameter]
        public EventCallback OnClick { get; set; }

        /// <summary>
        /// Optional parameter to force the box to always be in the "connected" visual state regardless of its printer connectivity.
        /// </summary>
        [Parameter]
        public bool ForceConnectedState { get; set; } = false;

        /// <summary>
        /// PrinterInfo, its Model and its ModelInfo are dereferenced without checks, so the parent
        /// must always supply a populated PrinterInfo.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", GetCssClass());
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleClick));
            builder.AddAttribute(3, "title", $"{PrinterInfo.Model.Name} - {PrinterInfo.Model.Serial}");
            builder.AddAttribute(4, ScopeAttribute);

            builder.OpenElement(5, "h1");
            builder.AddAttribute(6, "class", "printer-model-title");
            builder.AddAttribute(7, ScopeAttribute);
            builder.AddContent(8, PrinterInfo.Model.Name);
            builder.CloseElement();

            // The icon carries no scope attribute, so scoped rules keyed on the attribute do not
            // reach it.
            builder.OpenComponent<Icon>(9);
            builder.AddComponentParameter(10, "Name", GetConnectionIconName());
            builder.AddComponentParameter(11, "class", "connection-type-icon");
            builder.CloseComponent();

            // Sequence numbers jump from 11 to 21; they only need to be unique and rising, so the
            // gap is harmless.
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "printer-image-container");
            builder.AddAttribute(23, ScopeAttribute);
            builder.OpenElement(24, "img");
            builder.AddAttribute(25, "src", PrinterInfo.ModelInfo.ImageFile);
            builder.AddAttribute(26, "class", "printer-image");
            // Not draggable so that a click on the picture isn't taken as the start of an image
            // drag.
            builder.AddAttribute(27, "draggable", "false");
            builder.AddAttribute(28, ScopeAttribute);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(29, "\n\n    ");

            builder.OpenElement(30, "h1");
            builder.AddAttribute(31, "class", "printer-status");
            builder.AddAttribute(32, ScopeAttribute);
            builder.AddContent(33, Utilities.PrinterStatusToString(PrinterInfo, false));
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Gets the icon that shows how the printer is connected.
        /// </summary>
        private IconName GetConnectionIconName()
        {
            switch (PrinterInfo.Model.Connection)
            {
                case ConnectionType.USB:
                    return IconName.UsbSymbol;
                case ConnectionType.Ethernet:
                    return IconName.Ethernet;
                case ConnectionType.WiFi:
                    return IconName.Wifi;
                // Any other connection value falls back to a question-mark icon instead of
                // failing.
                default:
                    return IconName.QuestionCircle;
            }
        }

        /// <summary>
        /// Handles the click event by invoking the click callback.
        /// </summary>
        private async Task HandleClick()
        {
            // Awaited, so an exception from the callback reaches the renderer.
            await OnClick.InvokeAsync();
        }

        /// <summary>
        /// Gets the CSS class to visually show the printer as not connected or ready.
        /// </summary>
        private string GetCssClass()
        {
            // The greyed style applies only when the printer is disconnected and the caller has
            // not forced the connected look.
            if (!ForceConnectedState && !PrinterInfo.IsConnected)
            {
                return "printer-model-box not-connected";
            }
            return "printer-model-box";
        }
    }
}
