/*
 * Entry page for adding a printer; on initialization it only sets the shared header title to the
 * localized add-printer text.
 */
using Microsoft.AspNetCore.Components;

namespace ElmeVio.Pages.Printers.AddPrinter
{
    [Route("/printers/addprinter")]
    public partial class AddPrinter : ComponentBase
    {
        [Inject] public NavigationManager NavigationManager { get; set; }

        protected override void OnInitialized()
        {
            Components.Header.Instance.SetTitle(() => Resources.Localizations.AddPrinter);
        }
    }
}
