/*
 * Code-behind for the /printers page. On init it sets the header title and subscribes to the
 * printer service's scan-complete event so the list re-renders after each scan; Dispose removes
 * that handler. The other handlers act on one PrinterInfo: they open manage, setup, support or
 * troubleshooting pages with the printer's Id in the query string, confirm and delete it, show the
 * cleaning dialog, or clear a printer error. Most actions also log an analytics event.
 */
using BlazorBootstrap;
using ElmeVio.Components;
using ElmeVio.Data;
using ElmeVio.Notifications;
using ElmeVio.Printer;
using ElmeVio.Resources;
using Microsoft.AspNetCore.Components;

namespace ElmeVio.Pages.Printers;

[Route("/printers")]
public partial class Printers : ComponentBase, IDisposable
{
	[Inject] private INotificationService<NotificationBase> notificationService { get; set; }
	[Inject] private NavigationManager Navigation { get; set; }
	[Inject] private APIServices.AnalyticsService AnalyticsService { get; set; }
	[Inject] private PrinterService PrinterService { get; set; }

	protected override void OnInitialized()
	{
		base.OnInitialized();
		Header.Instance.SetTitle(() => Localizations.NavMenu_Printers);

		// Paired with the removal in Dispose; without it the service would keep calling this page
		// after it is disposed.
		PrinterService.PrinterScanComplete += OnPrinterScanComplete;
	}

	public void Dispose()
	{
		PrinterService.PrinterScanComplete -= OnPrinterScanComplete;
	}

	void OnPrinterScanComplete(List<PrinterInfo> printers)
	{
		// The event is not guaranteed to arrive on the renderer's context, so the re-render goes
		// through InvokeAsync.
		InvokeAsync(StateHasChanged);
	}

	async Task DeletePrinter(PrinterInfo printer)
	{
		var result = await DialogManager.Instance.ShowConfirmationDialog(Localizations.DeleteConfirmation, Localizations.AreYouSureDeletePrinter);
		if (result == ConfirmationResult.Yes)
		{
			PrinterService.PrinterRepository.DeletePrinter(printer.Model);
		}
		// The answer is logged even when the user declines, e.g. "YES" + "SN " + "123" gives
		// "YESSN 123".
		AnalyticsService.TrackEvent("Printers_Delete", (result == ConfirmationResult.Yes ? "YES" : "NO") + "SN " + printer.Model.Serial);
	}

	async void CancelError(PrinterInfo printer)
	{
		// Retry uses the same two steps with a different action name; the header notification is
		// cancelled by the printer's serial.
		await printer.Printer.ClearError("cancel-current-print-job");
		await Header.Instance.CancelNotification(printer.Model.Serial);
	}

	async void RetryError(PrinterInfo printer)
	{
		await printer.Printer.ClearError("retry-current-print-job");
		await Header.Instance.CancelNotification(printer.Model.Serial);
	}

	void NavigateToManagePrinter(PrinterInfo printer)
	{
		// Clicking a printer that is disconnected or not yet set up does nothing.
		if (!printer.IsConnected || !printer.Setup)
		{
			return;
		}

		Navigation.NavigateTo($"/printers/manageprinter?PrinterId={printer.Id}");
	}

	void SetupPrinter(PrinterInfo printer)
	{
		if (!printer.IsConnected)
		{
			return;
		}

		// Setup only needs a connection and starts the quickstart flow at its NamePrinter step.
		Navigation.NavigateTo($"/printers/quickstart?PrinterId={printer.Id}&Step=NamePrinter");
	}

	void NavigateToSupportPrinter(PrinterInfo printer)
	{
		AnalyticsService.TrackEvent("Printers_Get_Support", "SN " + printer.Model.Serial);
		Navigation.NavigateTo($"/support/printer?PrinterId={printer.Id}");
	}

	void PrintACard()
	{
		AnalyticsService.TrackEvent("Printers_Print_Card", string.Empty);
		Navigation.NavigateTo("/carddesign");
	}

	void GoToTroubleshooting(PrinterInfo printer)
	{
		Navigation.NavigateTo($"/support/troubleshoot-guide?PrinterId={printer.Id}");
	}

	async Task ShowCleanPrinterWizard(PrinterInfo printer)
	{
		AnalyticsService.TrackEvent("Printers_Clean_Printer", "SN " + printer.Model.Serial);
		await DialogManager.Instance.ShowCleanPrinterDialog(printer);
	}

	void ShowAddPrinterDialog()
	{
		AnalyticsService?.TrackEvent("Add_Printer_Printers_Screen", string.Empty);

		Navigation.NavigateTo("/printers/addprinter");
	}
}
