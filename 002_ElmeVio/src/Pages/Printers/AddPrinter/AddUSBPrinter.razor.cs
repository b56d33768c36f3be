/*
 * Lists the USB printers that the printer service reports as connected and not yet set up, beside
 * a two-image guide carousel. Choosing one opens the quickstart naming step by printer Id. The
 * page does not scan by itself. It filters the service's current AllPrinters once at startup and
 * filters again each time the service raises PrinterScanComplete. Dispose removes that handler.
 */
using ElmeVio.APIServices;
using ElmeVio.Components;
using ElmeVio.Printer;
using ElmeVio.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ElmeVio.Pages.Printers.AddPrinter
{
    [Route("/printers/addprinter/usb")]
    public partial class AddUSBPrinter : ComponentBase, IDisposable
    {
        [Inject] public AnalyticsService AnalyticsService { get; set; }
        [Inject] public PrinterService PrinterService { get; set; }
        [Inject] public NavigationManager Navigation { get; set; }

        private List<PrinterInfo> printers = new List<PrinterInfo>();
        private List<string> carouselImages = new List<string>() { "power_connect_1.png", "usb_connect_1.png" };
        private int index = 0;

        protected override void OnInitialized()
        {
            base.OnInitialized();
            Header.Instance.SetTitle(() => Localizations.AddUSBPrinter);
            // The handler receives the full printer list, so the same filter serves both this
            // event and the initial load below.
            PrinterService.PrinterScanComplete += UpdatePrinterList;

            UpdatePrinterList(PrinterService.AllPrinters);
        }

        public void Dispose()
        {
            // Without this, the service would keep calling UpdatePrinterList on a component that
            // is no longer shown.
            PrinterService.PrinterScanComplete -= UpdatePrinterList;
        }

        private void NextImage()
        {
            index++;
            // With two images, moving past index 1 wraps to 0.
            if (index > carouselImages.Count - 1)
            {
                index = 0;
            }
        }

        private void PreviousImage()
        {
            index--;
            if (index < 0)
            {
                index = carouselImages.Count - 1;
            }
        }

        private string CurrentCarouselImage => Path.Combine("images", "guides", carouselImages[index]);

        private void UpdatePrinterList(List<PrinterInfo> _printers)
        {
            // Only connected, USB-connected printers that are not yet set up remain; if none
            // match, the list is empty.
            printers = _printers.Where(p =>
                p.IsConnected &&
                p.Model.Connection == ConnectionType.USB &&
                !p.Setup
                ).ToList();
            // InvokeAsync runs the re-render on the renderer's synchronization context, which the
            // event handler may not be on; the returned task is not awaited.
            InvokeAsync(StateHasChanged);
        }

        private void GoToQuickstart(PrinterInfo printer)
        {
            AnalyticsService?.TrackEvent("Add_Printer_USB", printer.Model.Name.ToString());
            // Unlike the Ethernet page, which passes an IP address, this page passes the printer
            // by its Id.
            Navigation.NavigateTo($"/printers/quickstart?{nameof(Quickstart.PrinterId)}={printer.Id}&{nameof(Quickstart.Step)}=NamePrinter");
        }
    }
}
