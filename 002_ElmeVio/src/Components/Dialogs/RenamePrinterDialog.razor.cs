/*
 * Shows a dialog for renaming a printer, with a warning when the typed name is already taken. Each
 * parameter update copies CurrentName into a private input field and clears the warning. Every
 * keystroke updates that field and checks it against the other printers. Renaming writes the name
 * onto the SelectedPrinter object, saves it through the printer service's repository and then
 * raises OnClose; cancelling only raises OnClose.
 */
using BlazorBootstrap;
using ElmeVio.Printer;
using ElmeVio.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ElmeVio.Components.Dialogs
{
    public class RenamePrinterDialog : ComponentBase
    {
        private const string CssScope = "b-ulb7hq952d";

        [Inject]
        public PrinterService PrinterService { get; set; } = default!;

        [Parameter]
        public PrinterModel SelectedPrinter { get; set; } = null!;

        [Parameter]
        public string CurrentName { get; set; } = string.Empty;

        [Parameter]
        public EventCallback OnClose { get; set; }

        /// <summary>
        /// Holds the text being typed, separate from SelectedPrinter.Name, so the model changes
        /// only when Rename runs.
        /// </summary>
        private string _nameInput = string.Empty;

        private bool _duplicatePrinterNameDetected = false;

        protected override void OnParametersSet()
        {
            base.OnParametersSet();

            _nameInput = CurrentName;
            _duplicatePrinterNameDetected = false;
        }

        private void Rename()
        {
            if (string.IsNullOrWhiteSpace(_nameInput))
            {
                // A blank name falls back to the printer's device name rather than storing an
                // empty name.
                _nameInput = SelectedPrinter.DeviceName;
            }

            SelectedPrinter.Name = _nameInput;

            PrinterService.PrinterRepository.SavePrinter(SelectedPrinter);

            // OnClose is started but not awaited, and the save above has already run by then.
            OnClose.InvokeAsync();
        }

        private void Cancel()
        {
            OnClose.InvokeAsync();
        }

        void CheckForDuplicateNames()
        {
            // A match must be exact and case-sensitive. The printer being renamed is excluded by
            // serial, so keeping its current name raises no warning. The check only shows a
            // warning and does not disable Rename.
            _duplicatePrinterNameDetected = PrinterService.AllPrinters.Any(p => p.Model.Name == _nameInput && p.Model.Serial != SelectedPrinter.Serial);

            // StateHasChanged requests a re-render so that the warning block and the input's
            // warn-state class follow the new flag.
            StateHasChanged();
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "block");
            builder.AddAttribute(2, CssScope);

            builder.OpenElement(3, "h3");
            builder.AddAttribute(4, "style", "margin: 0");
            builder.AddAttribute(5, CssScope);
            builder.AddContent(6, Localizations.RenamePrinter);
            builder.CloseElement();

            if (_duplicatePrinterNameDetected)
            {
                builder.OpenElement(7, "div");
                builder.AddAttribute(8, "class", "error-message-container");
                builder.AddAttribute(9, CssScope);

                builder.OpenComponent<Icon>(10);
                builder.AddComponentParameter(11, "Name", IconName.ExclamationTriangleFill);
                builder.AddComponentParameter(12, "Size", IconSize.x4);
                builder.AddComponentParameter(13, "Color", IconColor.Warning);
                builder.CloseComponent();

                builder.OpenElement(14, "p");
                builder.AddAttribute(15, CssScope);
                builder.AddContent(16, string.Format(Localizations.DuplicatePrinterWarning, _nameInput));
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.OpenElement(17, "input");
            builder.AddAttribute(18, "type", "text");
            builder.AddAttribute(19, "class", _duplicatePrinterNameDetected ? "rounded-input warn-state" : "rounded-input");
            // The browser's maxlength limits typing to 24 characters; the code itself does not
            // check the length.
            builder.AddAttribute(20, "maxlength", "24");
            builder.AddAttribute(21, "value", BindConverter.FormatValue(_nameInput));
            // The binder runs on every keystroke, so the duplicate check runs as the user types,
            // not only when the field loses focus.
            builder.AddAttribute(22, "oninput", EventCallback.Factory.CreateBinder(this, value =>
            {
                _nameInput = value;
                CheckForDuplicateNames();
            }, _nameInput));
            // This marks the value attribute as changed by the handler, so the renderer keeps the
            // DOM value and _nameInput in sync.
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(23, CssScope);
            builder.CloseElement();

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "buttons");
            builder.AddAttribute(26, CssScope);

            builder.OpenElement(27, "button");
            // The button stays disabled while the input is empty or whitespace.
            builder.AddAttribute(28, "disabled", string.IsNullOrWhiteSpace(_nameInput));
            builder.AddAttribute(29, "class", "action-btn");
            builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Rename));
            builder.AddAttribute(31, CssScope);
            builder.AddContent(32, Localizations.Rename);
            builder.CloseElement();

            builder.OpenElement(33, "button");
            builder.AddAttribute(34, "class", "action-btn");
            builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddAttribute(36, CssScope);
            builder.AddContent(37, Localizations.Cancel);
            builder.CloseElement();

            builder.CloseElement();

            builder.CloseElement();
        }
    }
}
