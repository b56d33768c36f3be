/*
 * Shows the Ethernet printers that a network scan found and that are not yet set up, alongside a
 * two-image setup guide carousel. Choosing a printer opens the quickstart at its naming step,
 * identified by its IP address. On initialization the page sets the header title and then awaits a
 * single scan. The scanning flag is raised before the scan and cleared after it, with a re-render
 * at each point, so the view can show progress while the scan is awaited.
 */
using ElmeVio.APIServices;
using ElmeVio.Components;
using ElmeVio.Printer;
using ElmeVio.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ElmeVio.Pages.Printers.AddPrinter
{
    [Route("/printers/addprinter/ethernet")]
    public partial class AddEthernetPrinter : ComponentBase
    {
        [Inject] public AnalyticsService AnalyticsService { get; set; }
        [Inject] public PrinterService PrinterService { get; set; }
        [Inject] public NavigationManager Navigation { get; set; }

        private List<PrinterInfo> printers = new List<PrinterInfo>();
        private List<string> carouselImages = new List<string>() { "power_connect_1.png", "ethernet_connect_1.png" };
        private int index = 0;
        private bool scanning = false;
        /// <summary>
        /// The image path depends on index; NextImage and PreviousImage keep index within
        /// 0..Count-1, so this lookup stays in range.
        /// </summary>
        private string CurrentCarouselImage => Path.Combine("images", "guides", carouselImages[index]);

        protected override async Task OnInitializedAsync()
        {
            await base.OnInitializedAsync();
            Header.Instance.SetTitle(() => Localizations.AddNetworkPrinter);
            await FindPrinters();
        }

        private async Task FindPrinters()
        {
            scanning = true;
            // This re-render shows the scanning state before the awaited scan runs, rather than
            // only after it finishes.
            await InvokeAsync(StateHasChanged);
            var allPrinters = await PrinterService.FindNetworkPrinters();
            // Printers that are already set up are hidden, so an empty result shows the
            // no-printers message even if the scan found devices. The scan's own entries are never
            // set up, so they are matched by serial against the printers the service knows.
            this.printers = allPrinters.Where(p => !PrinterService.AllPrinters.Any(s => s.Setup && s.Model.Serial == p.Model.Serial)).ToList();
            scanning = false;
            // This second re-render clears the scanning state and shows the filtered list.
            await InvokeAsync(StateHasChanged);
        }

        private void NextImage()
        {
            index++;
            // With two images, index 1 becomes 2, which exceeds Count-1 = 1, so it wraps to 0.
            if (index > carouselImages.Count - 1)
            {
                index = 0;
            }
        }

        private void PreviousImage()
        {
            index--;
            // From 0 the index becomes -1 and wraps to the last index, 1.
            if (index < 0)
            {
                index = carouselImages.Count - 1;
            }
        }

        private void GoToQuickstart(PrinterInfo printer)
        {
            // The null-conditional call skips tracking when no analytics service is injected, and
            // navigation still happens.
            AnalyticsService?.TrackEvent("Add_Printer_Ethernet", printer.Model.Name.ToString());
            // The query keys come from nameof, so they follow Quickstart's property names.
            Navigation.NavigateTo($"/printers/quickstart?{nameof(Quickstart.IpAddress)}={printer.Model.Ip}&{nameof(Quickstart.Step)}=NamePrinter");
        }
    }
}
