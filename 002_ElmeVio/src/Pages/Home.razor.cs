/*
 * Renders the home page: a panel of known printers with reconnect and add-printer controls, and
 * two panels listing recent card designs and recent spreadsheets. OnInitializedAsync wires
 * everything up. It registers a navigation-leave handler, takes the current printer list,
 * subscribes to printer-scan, spreadsheet and settings events, creates the default card folder if
 * missing, and loads both recent-file lists. Later events replace the printer list or reload the
 * recent files, then re-render. The printer-scan subscription is removed by the leave handler,
 * while the spreadsheet and settings subscriptions are removed in Dispose.
 */
using Microsoft.Maui.Graphics.Text;
using ElmeVio.APIServices;
using ElmeVio.Components;
using ElmeVio.Data;
using ElmeVio.Data.Cards;
using ElmeVio.Data.Spreadsheets;
using ElmeVio.Logging;
using ElmeVio.Printer;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ElmeVio.Data.Settings;
using Icon = BlazorBootstrap.Icon;
using IconName = BlazorBootstrap.IconName;
namespace ElmeVio.Pages;
[Route("/")]
public class Home : ComponentBase, IDisposable
{
	/// <summary>
	/// Attribute name added without a value to each rendered element so the component's isolated
	/// stylesheet selectors match.
	/// </summary>
	private const string CssScope = "b-1zh1ybysn0";

	/// <summary>
	/// Starts empty so the first render has a list to loop over; replaced by the service's list
	/// during initialisation and on each completed scan.
	/// </summary>
	private List<PrinterInfo> printers = new List<PrinterInfo>();
	/// <summary>
	/// Registration returned by the navigation manager; disposing it stops ExitPage from being
	/// called on later navigations.
	/// </summary>
	private IDisposable exitHandler;
	[Inject]
    public ICrmService CrmService { get; set; }
    [Inject]
	public IJSRuntime JS { get; set; }
	[Inject]
	public PageHistoryState PageHistory { get; set; }
	[Inject]
	public NavigationManager Navigation { get; set; }
	[Inject]
	public AnalyticsService AnalyticsService { get; set; }
	[Inject]
	public CardService CardFileManager { get; set; }
	[Inject]
	public PrinterService PrinterService { get; set; }
	[Inject]
	public SpreadsheetService SpreadsheetService { get; set; }

	protected async override Task OnInitializedAsync()
	{
		await base.OnInitializedAsync();

		// Gives the shared page-history state this page's navigation manager before anything else
		// navigates.
		PageHistory.PassNavigationManager(Navigation);
		// Upon exiting this page, the remove printerinfo chagned handler, so it isn't affected when on other pages.
		exitHandler = Navigation.RegisterLocationChangingHandler(ExitPage);
		// Passes a delegate rather than the current string, so the header reads the localized
		// title itself.
		Header.Instance.SetTitle(() => Resources.Localizations.NavMenu_Home);
		// Subscribing right after taking the current list means later scan results reach the page
		// through SetPrintersList.
		printers = PrinterService.AllPrinters;
		PrinterService.PrinterScanComplete += SetPrintersList;

        // If the folder doesn't exist, create it.
        if (!System.IO.Directory.Exists(SettingsManager.Current.DefaultCardFolder))
        {
            // A failure here is only logged; initialisation continues and the recent-files load
            // still runs.
            try
            {
                System.IO.Directory.CreateDirectory(SettingsManager.Current.DefaultCardFolder);
            }
            catch(System.Exception e)
            {
                this.GetLogger().Error("Unable to create default card folder directory.", e);
            }
        }

        // Get the files.
        await CardFileManager.LoadRecentFiles();

        // Load the recent spreadsheet list and listen for changes so the home page updates live.
        SpreadsheetService.LoadRecentFiles();
        // StateHasChanged is used directly as the handler, so each update re-renders without
        // reloading anything.
        SpreadsheetService.RecentSpreadsheetsUpdated += StateHasChanged;
        SettingsManager.OnSettingsUpdated += SettingsUpdated;
    }

    // Starts scanning the minute we hit this page.
    protected async override Task OnAfterRenderAsync(bool firstRender)
	{
		if(firstRender)
		{
			// Only the getter's side effect matters; the returned value is discarded.
			_ = PrinterService.ConnectedAndSetupPrinters;

			// if first launch, show welcome dialog
			if (SettingsManager.Current.ShowWelcomeDialog || MauiProgram.FirstLaunch)
			{
				// The static flag limits the dialog to one showing, even if the setting stays on
				// or the page is rendered again. It is set only after the dialog call completes.
				if (!SettingsManager.WelcomeDialogDisplayed)
				{
					await DialogManager.Instance.ShowWelcomeDialog();
					SettingsManager.WelcomeDialogDisplayed = true;
				}
			}
        }
    }

    // keep the page in sync with all settings
    private async void SettingsUpdated()
    {
        // Awaited, as in OnInitializedAsync, so the render below shows the reloaded recent cards.
        await CardFileManager.LoadRecentFiles();
        // Runs after the card reload finishes, so the single StateHasChanged below shows both
        // lists refreshed.
        SpreadsheetService.LoadRecentFiles();
        StateHasChanged();
    }

    /// <summary>
    /// Unhooks the static settings event and the spreadsheet event; without this, the static
    /// settings event would keep this component alive and call into it after it leaves.
    /// </summary>
    public void Dispose()
    {
        // remove any handlers
        SettingsManager.OnSettingsUpdated -= SettingsUpdated;
        SpreadsheetService.RecentSpreadsheetsUpdated -= StateHasChanged;
    }

    private void SetPrintersList(List<PrinterInfo> printersCollection)
	{
		printers = printersCollection;
		// InvokeAsync runs the re-render on the component's dispatcher, so the scan event can be
		// raised from any thread.
		InvokeAsync(this.StateHasChanged);
	}
	private ValueTask ExitPage(LocationChangingContext context)
	{
		// Navigation to the one address compared here leaves the page subscribed. Any other target
		// drops the printer-scan handler and disposes the registration, so this check runs only
		// until the first navigation away.
		if(context.TargetLocation != "https://0.0.0.0/")
		{
			// Unsubscirbe from the print change event. It may not need any updates on other pages.
			PrinterService.PrinterScanComplete -= SetPrintersList;
			exitHandler?.Dispose();
		}
		return ValueTask.CompletedTask;
	}
	/// <summary>
	/// Clicks on a disconnected printer do nothing. A set-up printer with Id 7 goes to
	/// "/printers/manageprinter?PrinterId=7", and one not yet set up starts quick setup at the
	/// NamePrinter step.
	/// </summary>
	private void NavigateToManagePrinter(PrinterInfo thePrinter)
	{
		// Don't allow access if the printer isn't connected.
		if (thePrinter.IsConnected)
		{
			if (thePrinter.Setup)
			{
				Navigation.NavigateTo($"/printers/manageprinter?PrinterId={thePrinter.Id}");
			}
			else
			{
				Navigation.NavigateTo($"/printers/quickstart?PrinterId={thePrinter.Id}&Step=NamePrinter");
			}
		}

	}

	private void ShowAddPrinter()
	{
		// The null-conditional skips tracking if no analytics service was injected, but navigation
		// still happens.
		AnalyticsService?.TrackEvent("Add_Printer_Home_Screen");
		Navigation.NavigateTo("/printers/addprinter");
	}

	/// <summary>
	/// Sequence numbers are fixed literals in source order, as the diffing renderer expects.
	/// Repeated items in loops reuse the same numbers each iteration.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "home-page");
		builder.AddAttribute(2, CssScope);

		// Printers panel with the reconnect button, the printer boxes and the add printer button.
		builder.OpenElement(3, "div");
		builder.AddAttribute(4, "class", "panel printers-panel");
		builder.AddAttribute(5, CssScope);
		builder.OpenElement(6, "h4");
		builder.AddAttribute(7, "class", "panel-title");
		builder.AddAttribute(8, CssScope);
		builder.AddContent(9, Resources.Localizations.AddedPrinters);
		builder.CloseElement();
		builder.OpenComponent<Icon>(10);
		builder.AddComponentParameter(11, "Name", IconName.ArrowRepeat);
		builder.AddComponentParameter(12, "Class", "highlight-on-hover reconnect-button");
		// Created with this component as receiver, so the page re-renders after the reconnect call
		// returns.
		builder.AddComponentParameter(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PrinterService.ReconnectPrinters));
		builder.AddComponentParameter(14, "title", "Re-Connect Printers");
		builder.CloseComponent();

		builder.OpenElement(15, "div");
		builder.AddAttribute(16, "class", "printers-list");
		builder.AddAttribute(17, CssScope);
		foreach (var printer in printers)
		{
			builder.OpenComponent<PrinterBox>(18);
			builder.AddComponentParameter(19, "PrinterInfo", printer);
			// The lambda captures the loop's own printer, so each box navigates for the printer it
			// shows.
			builder.AddComponentParameter(20, "OnClick", EventCallback.Factory.Create(this, () => NavigateToManagePrinter(printer)));
			builder.CloseComponent();
		}
		builder.OpenElement(21, "div");
		builder.AddAttribute(22, "class", "add-printer-button");
		builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowAddPrinter));
		builder.AddAttribute(24, CssScope);
		builder.OpenComponent<Icon>(25);
		builder.AddComponentParameter(26, "Name", IconName.PlusCircle);
		builder.AddComponentParameter(27, "style", "font-size: xxx-large");
		builder.CloseComponent();
		builder.OpenElement(28, "h4");
		builder.AddAttribute(29, CssScope);
		builder.AddContent(30, Resources.Localizations.AddPrinter);
		builder.CloseElement();
		builder.CloseElement(); // add-printer-button
		builder.CloseElement(); // printers-list
		builder.CloseElement(); // printers-panel

		// Recent card designs and spreadsheets.
		builder.OpenElement(31, "div");
		builder.AddAttribute(32, "class", "home-page-bottom");
		builder.AddAttribute(33, CssScope);

		builder.OpenElement(34, "div");
		builder.AddAttribute(35, "class", "panel recent-files-panel");
		builder.AddAttribute(36, CssScope);
		builder.OpenElement(37, "h4");
		builder.AddAttribute(38, "class", "panel-title");
		builder.AddAttribute(39, CssScope);
		builder.AddContent(40, Resources.Localizations.RecentDesigns);
		builder.CloseElement();
		// Fetched once per render, so the Any check and the loop below see the same sequence.
		var recentCards = CardFileManager.GetRecentFiles();
		if (recentCards.Any())
		{
			builder.OpenElement(41, "div");
			builder.AddAttribute(42, "class", "recent-files-list");
			builder.AddAttribute(43, CssScope);
			foreach (var card in recentCards)
			{
				builder.OpenComponent<RecentCardFile>(44);
				builder.AddComponentParameter(45, "RecentCard", card);
				builder.CloseComponent();
			}
			builder.CloseElement();
		}
		else
		{
			// An empty list renders the message region in place of the list div, under its own
			// sequence number.
			RenderEmptyMessage(builder, 46, Resources.Localizations.NoRecentCardDesignsFound);
		}
		builder.CloseElement();

		builder.OpenElement(47, "div");
		builder.AddAttribute(48, "class", "panel recent-files-panel");
		builder.AddAttribute(49, CssScope);
		builder.OpenElement(50, "h4");
		builder.AddAttribute(51, "class", "panel-title");
		builder.AddAttribute(52, CssScope);
		builder.AddContent(53, Resources.Localizations.RecentSpreadsheets);
		builder.CloseElement();
		if (SpreadsheetService.RecentSpreadsheets.Any())
		{
			builder.OpenElement(54, "div");
			builder.AddAttribute(55, "class", "recent-files-list");
			builder.AddAttribute(56, CssScope);
			foreach (var spreadsheet in SpreadsheetService.RecentSpreadsheets)
			{
				builder.OpenComponent<RecentSpreadsheetFile>(57);
				builder.AddComponentParameter(58, "RecentSpreadsheet", spreadsheet);
				builder.CloseComponent();
			}
			builder.CloseElement();
		}
		else
		{
			RenderEmptyMessage(builder, 59, Resources.Localizations.NoRecentSpreadsheetsFound);
		}
		builder.CloseElement();

		builder.CloseElement(); // home-page-bottom
		builder.CloseElement(); // home-page
	}

	private static void RenderEmptyMessage(RenderTreeBuilder builder, int sequence, string message)
	{
		// The region gives the helper its own sequence space starting at 0, so callers can pass
		// any outer number, such as 46 or 59 here, without clashing.
		builder.OpenRegion(sequence);
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "home-recent-files-empty");
		builder.AddAttribute(2, CssScope);
		builder.OpenElement(3, "p");
		builder.AddAttribute(4, CssScope);
		builder.AddContent(5, message);
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseRegion();
	}
}
