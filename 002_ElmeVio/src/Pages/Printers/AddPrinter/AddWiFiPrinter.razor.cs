/*
 * Page for moving a printer onto Wi-Fi. It lists printers that are connected but not over Wi-Fi
 * and that report both Wi-Fi capability and a connected dongle. The user picks one, reads and
 * edits its Wi-Fi settings and joins a network; the page then reaches the printer over TCP at its
 * Wi-Fi address. PrinterService scan events drive UpdatePrinters, which refreshes the candidate
 * list until SelectPrinterToConnect sets connectToWifi. After that, scans only re-read the
 * selected printer's settings. The modifiedSettings and disposed flags coordinate user edits,
 * settings fetches and the connection poll.
 */
using log4net;
using ElmeVio.APIServices;
using ElmeVio.Components;
using ElmeVio.Logging;
using ElmeVio.Printer;
using ElmeVio.Resources;
using MagSharp;
using MagSharp.Connections;
using Microsoft.AspNetCore.Components;
using System.Linq;
using System.Text;

namespace ElmeVio.Pages.Printers.AddPrinter;

[Route("/printers/addprinter/wifi")]
public partial class AddWiFiPrinter : ComponentBase, IDisposable
{
	[Inject]
	public AnalyticsService? AnalyticsService { get; set; }

	[Inject]
	public PrinterService PrinterService { get; set; } = default!;

	[Inject]
	public NavigationManager Navigation { get; set; } = default!;

	/// <summary>
	/// Holds scan candidates until a printer is selected, then is emptied and receives only
	/// printers reached over Wi-Fi by SetWiFiPrinter.
	/// </summary>
	List<PrinterInfo> printers;
	readonly List<string> carouselImages;
	int index;

	PrinterInfo? selectedPrinter;

	private ILog? log;

	private bool scanning;
	private bool connectToWifi;
	private bool gettingWifiSettings;
	private List<string> WiFiNetworks;
	private string WiFiNetwork;
	private string WiFiPassword;
	private bool WiFiEnabled;
	private bool WiFiConnected;
	private bool modifiedSettings;
	private bool disposed;

	/// <summary>
	/// NextImage and PreviousImage keep index within 0..Count-1, so this lookup stays in range.
	/// </summary>
	private string CurrentCarouselImage => Path.Combine("images", "guides", carouselImages[index]);

	public AddWiFiPrinter()
	{
		printers = new List<PrinterInfo>();
		carouselImages = new(2) { "power_connect_1.png", "wifi_connect_1.png" };
		// Starts true and is cleared only when SelectPrinterToConnect has finished its first
		// settings fetch.
		gettingWifiSettings = true;
		WiFiNetworks = new List<string>();
		WiFiNetwork = string.Empty;
		WiFiPassword = string.Empty;
		WiFiEnabled = true;
	}

	protected override void OnInitialized()
	{
		base.OnInitialized();

		log = this.GetLogger();

		Header.Instance.SetTitle(() => Localizations.AddWi_FiPrinter);

		// Paired with the unsubscribe in Dispose so scans no longer call into a page that has been
		// left.
		PrinterService.PrinterScanComplete += UpdatePrinters;
	}

	public void Dispose()
	{
		// Read by the polling loop in ConnectToWiFiNetwork, which returns on its next pass once
		// this is set.
		disposed = true;
		PrinterService.PrinterScanComplete -= UpdatePrinters;
	}

	private void NextImage()
	{
		// With two images, advancing from 1 gives 2, which wraps to 0.
		index++;

		if (index > carouselImages.Count - 1)
		{
			index = 0;
		}
	}

	private void PreviousImage()
	{
		// With two images, going back from 0 gives -1, which wraps to 1.
		index--;

		if (index < 0)
		{
			index = carouselImages.Count - 1;
		}
	}

	void GoToQuickstart(PrinterInfo printer)
	{
		AnalyticsService?.TrackEvent("Add_Printer_WiFi", printer.Model.Name.ToString());
		Navigation.NavigateTo($"/printers/quickstart?{QuickstartParams.IpAddress}={printer.Model.Ip}&{QuickstartParams.Step}=NamePrinter");
	}

	void ModifiedWiFiSettings()
	{
		// Set when the user edits the form. GetPrinterWiFiSettings then skips its read, or
		// discards a read in progress, so typed values are not overwritten. ConnectToWiFiNetwork
		// clears it.
		modifiedSettings = true;
	}

	private void UpdatePrinters(List<PrinterInfo> foundPrinters)
	{
		if (connectToWifi)
		{
			// While the Wi-Fi form is open, scan results are used only to re-find the selected
			// printer by Id; if it is gone, the disconnected error is shown instead, and again on
			// later scans.
			selectedPrinter = foundPrinters.FirstOrDefault(p => p.Id == selectedPrinter?.Id);

			if (selectedPrinter == null)
			{
				DialogManager.Instance.ShowPrinterDisconnectedError(true);
				return;
			}
			else
			{
				InvokeAsync(async () =>
				{
					await GetPrinterWiFiSettings();

					StateHasChanged();
				});

				return;
			}
		}

		// Result blocks this synchronous event handler until every capability read has finished.
		printers = FilterWiFiCapablePrinters(foundPrinters).Result;

		InvokeAsync(StateHasChanged);
	}

	private async Task<List<PrinterInfo>> FilterWiFiCapablePrinters(List<PrinterInfo> printers)
	{
		// Only connected printers not already on Wi-Fi are candidates.
		var validPrinters = printers
			.Where(p => p.IsConnected && p.Model.Connection != ConnectionType.WiFi)
			.ToList();

		var wifiCheckTasks = new List<Task<PrinterInfo?>>();
		foreach (var printer in validPrinters)
		{
			wifiCheckTasks.Add(IsPrinterWiFiCapable(printer));
		}

		// The checks run concurrently. WhenAll keeps the order of validPrinters, and the nulls
		// from incapable or failing printers are dropped.
		return (await Task.WhenAll(wifiCheckTasks)).Where(p => p != null).Select(p => p!).ToList();
	}

	/// <summary>
	/// Returns the printer only when both flags read true. A false flag or any exception yields
	/// null.
	/// </summary>
	private async Task<PrinterInfo?> IsPrinterWiFiCapable(PrinterInfo printer)
	{
		try
		{
			var wifiSettings = await printer.Printer.ReadMany("id-capability-wifi", "wifi-dongle-connected");

			var hasWifiSupport = wifiSettings.Get<bool>("id-capability-wifi");
			var hasWiFiDongle = wifiSettings.Get<bool>("wifi-dongle-connected");

			if (hasWifiSupport && hasWiFiDongle)
			{
				return printer;
			}
		}
		catch
		{
			return default;
		}

		return default;
	}

	private async Task SelectPrinterToConnect(PrinterInfo printer)
	{
		selectedPrinter = printer;
		connectToWifi = true;
		printers = new List<PrinterInfo>();
		StateHasChanged();

		await GetPrinterWiFiSettings();

		// A printer already on a network goes straight to the TCP connection without the join
		// step.
		if (WiFiConnected)
		{
			await SetWiFiPrinter();
		}

		gettingWifiSettings = false;
		StateHasChanged();
	}

	private async Task GetPrinterWiFiSettings()
	{
		//If modified settings while fetching, stop the fetch, print already setup
		if (modifiedSettings) return;

		try
		{
			//Get settings through read ManyCommand not to spam the connection
			var wifiSettings = await selectedPrinter!.Printer.ReadMany("wifi-enable", "wifi-network", "wifi-networks-list", "wifi-connection-status");

			//If settings have now been modified, cancel the fetch
			if (modifiedSettings) return;
			
			WiFiEnabled = wifiSettings.Get<bool>("wifi-enable");

			// The list is comma-separated, and each entry is decoded with Utilities.HexToString.
			WiFiNetworks = wifiSettings.Get("wifi-networks-list")
				.Split(',')
				.Select(Utilities.HexToString)
				.ToList();

			var networkConnectionStatus = wifiSettings.Get("wifi-connection-status");
			// The first comma field is the network name. Connection is judged by whether the raw
			// status text contains "ready" or "online".
			WiFiNetwork = Utilities.HexToString(networkConnectionStatus.Split(',')[0]);
			WiFiConnected = networkConnectionStatus.Contains("ready") || networkConnectionStatus.Contains("online");
		}
		catch (PrinterConnectionException)
		{
			log!.Error("Failed to connect to WiFi network.");
			await DialogManager.Instance.ShowPrinterDisconnectedError(true);
		}
	}

	private async Task SetWiFiEnabled()
	{
		try
		{
			await selectedPrinter!.Printer.Set("wifi-enable", "true");
			await GetPrinterWiFiSettings();
			StateHasChanged();
		}
		catch (PrinterConnectionException)
		{
			log!.Error("Failed to enable WiFi.");
			await DialogManager.Instance.ShowPrinterDisconnectedError(true);
		}
	}

	private async Task ConnectToWiFiNetwork()
	{
		try
		{
			// Network and password are sent as lowercase hex of their UTF-8 bytes, joined by a
			// comma. For example, network "ab" becomes "6162".
			string networkUtf8Hex = Convert.ToHexString(Encoding.UTF8.GetBytes(WiFiNetwork)).ToLower();
			string passwordUtf8Hex = Convert.ToHexString(Encoding.UTF8.GetBytes(WiFiPassword)).ToLower();

			await selectedPrinter!.Printer.Set("wifi-network", $"{networkUtf8Hex},{passwordUtf8Hex}");

			// Cleared so that later scans refresh the form from the printer again.
			modifiedSettings = false;
			// The printer is now joining this network, whatever network it was on before.
			WiFiConnected = false;

			// Polls every 2.5 seconds until the status contains "ready" or "online", or until
			// the page is left.
			while (!WiFiConnected)
			{
				if (disposed)
					return;

				//Each iteration must be a separate read to not get stale responses
				var connectionStatus = await selectedPrinter!.Printer.Read("wifi-connection-status");

				if (connectionStatus.Contains("ready") || connectionStatus.Contains("online"))
				{
					WiFiConnected = true;
					break;
				}

				await Task.Delay(2500);
			}

			//At this point the printer should be connected to WiFi, set it to the new WiFi connection
			await SetWiFiPrinter();
		}
		catch (PrinterConnectionException)
		{
			log!.Error("Failed to connect to WiFi network.");
			await DialogManager.Instance.ShowPrinterDisconnectedError(true);
		}
	}

	private async Task SetWiFiPrinter()
	{
		try
		{
			// A second, TCP-based printer object is built at the Wi-Fi IP. It is initialized
			// before PrinterService builds its info.
			var wifiIp = await selectedPrinter!.Printer.Read("wifi-ip");

			var wifiPrinter = new MagSharp.Printer(new TcpConnection(wifiIp));
			await wifiPrinter.Initialize();

			printers.Add(await PrinterService.CreatePrinterInfo(wifiPrinter));

			StateHasChanged();
		}
		catch (PrinterConnectionException)
		{
			log!.Error("Failed to connect to printer over WiFi.");
			await DialogManager.Instance.ShowPrinterDisconnectedError(true);
		}
	}
}
