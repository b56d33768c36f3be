/*
 * Code-behind for the Blazor page that shows one printer's status and lets the user change its
 * settings; the printer is chosen by the PrinterId query parameter. On first render it finds the
 * printer among the service's connected printers, reads its properties and its CRM serial record,
 * and then loads the consumables. Sensor values and HoloKote previews are loaded later, the first
 * time the extra section is expanded. Each settings group (printer, Ethernet, WiFi, power) has a
 * modified flag that stops refreshes from overwriting the user's unsaved edits; the matching Apply
 * method clears it. Printer scan-complete events refresh the page, and every printer call that
 * fails to connect logs the failure and shows the disconnected dialog.
 */
using BlazorBootstrap;
using ElmeVio.APIServices;
using ElmeVio.Components;
using ElmeVio.Data.Cards;
using ElmeVio.Data.Settings;
using ElmeVio.Logging;
using log4net;
using ElmeVio.Printer;
using ElmeVio.Resources;
using MagSharp.Connections;
using MagSharp.Models.Responses;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static ElmeVio.Resources.Localizations;

namespace ElmeVio.Pages.Printers
{
    [Microsoft.AspNetCore.Components.Route("/printers/manageprinter")]
    public partial class ManagePrinter : ComponentBase, IDisposable
    {
        /// <summary>
        /// Upper bound for the four power adjustments; ModifiedPowerSettings clamps each one into
        /// 0..MaxPrintPower.
        /// </summary>
        private const int MaxPrintPower = 100;

        /// <summary>
        /// Bound from the query string key "PrinterId". It is matched against PrinterInfo.Id to
        /// find the printer and is passed on by the navigation methods.
        /// </summary>
        [SupplyParameterFromQuery]
        public Guid? PrinterId { get; set; }
        [Inject]
        private PrinterService PrinterService { get; set; }
        [Inject]
        private ICrmService CrmService { get; set; }
        [Inject]
        private AnalyticsService AnalyticsService { get; set; }
        [Inject]
        private NavigationManager Navigation { get; set; }

        /// <summary>
        /// Filled from "id-version-system" on every settings load, whatever the modified flags say.
        /// </summary>
        private string PrinterFirmwareVersion = string.Empty;

        private string PrinterSerialNumber;

        /// <summary>
        /// Names of nearby networks, already decoded from the comma-separated hex list the printer
        /// returns.
        /// </summary>
        private List<string> WiFiNetworks = new List<string>();
        /// <summary>
        /// Network that ConnectToWiFiNetwork sends to the printer. It is seeded only while it is
        /// empty, from the network the printer reports as current, so a later reload does not
        /// replace the user's choice.
        /// </summary>
        private string selectedWiFiNetwork = string.Empty;

        private bool CleanOverdue;
        private string CardPosition;
        private int TotalShots;
        private int ShotsRemaining;
        /// <summary>
        /// True only when a ribbon is detected and its YMC panel length is 0; it is computed in
        /// LoadAndSetPrinterSettings rather than read from the printer.
        /// </summary>
        private bool MonochromeDetected;
        private bool DyeDetected;
        private string DyeName;
        private int DyeYmcLength;

        private int TotalCards;
        private int CardsSinceCleaned;
        private int TotalPanels;

        /// <summary>
        /// Read from "power-standby-timeout" and sent back as a plain integer string; the same
        /// applies to ShutdownAfterTime with "power-off-timeout".
        /// </summary>
        private int StandbyAfterTime;
        private int ShutdownAfterTime;
        private bool IsHandFeedOn;

        /// <summary>
        /// Holds only the part of "ui-language" before the first '_' or '-', and is sent back in
        /// that shortened form.
        /// </summary>
        private string PrinterLanguage;

        /// <summary>
        /// When true, NetIp/NetGateway/NetSubnet hold the printer's current addresses; when false
        /// they hold the static ones. WiFiUseDHCP works the same way for the WiFi fields.
        /// </summary>
        private bool NetUseDHCP;
        private string NetIp;
        private string NetGateway;
        private string NetSubnet;

        private bool WiFiEnabled;
        private bool WiFiUseDHCP;
        private bool WiFiConnected;
        private string WiFiIp;
        private string WiFiGateway;
        private string WiFiSubnet;
        private string WiFiPassword = string.Empty;
        private string WiFiNetwork;

        private bool DuplexCapability;
        private bool Dpi600Capability;
        private bool MagneticCapability;
        private bool SmartCapability;
        private bool WiFiCapability;

        /// <summary>
        /// Sensor readings are filled only by LoadAndSetSensorValues, so they keep their defaults
        /// until the extra section has been expanded once.
        /// </summary>
        private int SensorAdcDye;
        private int SensorPrintheadTemperature;
        private int SensorPositionDye;
        private bool SensorOptoExit;
        private bool SensorOptoHopper;
        private bool SensorOptoMid;
        private bool SensorOptoLid;
        private bool SensorOptoFlip;
        private bool SensorOptoRear;
        private bool SensorOptoFront;
        private bool SensorOptoEncOut;
        private bool SensorOptoEncIn;

        private List<CardType> CompatibleCardSizes = new List<CardType>();

        /// <summary>
        /// Print power adjustments are kept in the app's stored printer model, not on the printer.
        /// They are loaded from printerInfo.Model.Settings and written back by ApplyPowerSettings.
        /// </summary>
        public int ColourPowerAdjust;
        public int ResinPowerAdjust;
        public int OvercoatPowerAdjust;
        public int ErasePowerAdjust;

        /// <summary>
        /// While a group's modified flag is set, LoadAndSetPrinterSettings leaves that group's
        /// fields alone. A rescan therefore keeps the user's pending edits until they are applied.
        /// </summary>
        private bool printerSettingsModified = false;
        private bool showPowerWarning;
        private bool powerSettingsModified = false;
        private bool ethernetSettingsModified = false;
        /// <summary>
        /// Results of ValidateEthernetSettings. With DHCP on, all four are true whatever the
        /// address text holds.
        /// </summary>
        private bool ethernetSettingsValid = false;
        private bool ethernetIPValid = false;
        private bool ethernetSubnetValid = false;
        private bool ethernetGatewayValid = false;
        private bool wifiNetworkModified = false;
        private bool wifiSettingsModified = false;
        /// <summary>
        /// Results of ValidateWifiSettings. wifiSettingsValid is forced false when the printer has
        /// no WiFi capability.
        /// </summary>
        private bool wifiSettingsValid = false;
        private bool wifiIPValid = false;
        private bool wifiSubnetValid = false;
        private bool wifiGatewayValid = false;

        /// <summary>
        /// Replaced by the lookup in OnAfterRenderAsync, and again on each scan that still finds
        /// this printer. Its Printer connection object is swapped out when a network apply changes
        /// the address.
        /// </summary>
        private PrinterInfo printerInfo = new PrinterInfo();
        private IPrinterSerialRecord printerSerialRecord;
        // Null while they are being loaded.
        private ISugarConsumableRecord[] Consumables;

        private ILog log;
        /// <summary>
        /// Stays true until the first settings load succeeds. Until then OnPrinterScanComplete
        /// ignores scans; that includes the case where the first lookup failed.
        /// </summary>
        private bool establishingConnection = true;

        /// <summary>
        /// expanded follows the toggle. loadedMoreInfo is set once sensors and HoloKotes have
        /// loaded, and loadingMoreInfo guards against starting a second load while one is running.
        /// </summary>
        private bool expanded = false;
        private bool loadedMoreInfo = false;
        private bool loadingMoreInfo = false;

        /// <summary>
        /// Pairs of HoloKote key and Base64 preview image. They are only appended to, which is why
        /// GetHoloKotes runs just once per page.
        /// </summary>
        private List<(string Key, string Image)> holokotes = new List<(string, string)>();

        private readonly int[] timeOptions = { 15, 30, 60, 120, 180, 240, 600 };

        /// <summary>
        /// Sets the header title, then subscribes to the settings and printer service events.
        /// Dispose removes these handlers, so the pairs must be kept in step.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();

            Header.Instance.SetTitle(() => Localizations.ManagePrinter);
            log = this.GetLogger();

            SettingsManager.OnSettingsUpdated += StateHasChanged;
            PrinterService.PrinterScanComplete += OnPrinterScanComplete;
            PrinterService.PrinterDisconnected += OnPrinterDisconnected;
        }

        /// <summary>
        /// All loading happens only on the first render, so the page can show its "establishing
        /// connection" state before any printer I/O. If the printer is not among the connected
        /// ones, the dialog is shown and nothing else loads.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            base.OnAfterRender(firstRender);
            if(!firstRender) {
                return;
            }

            printerInfo = PrinterService.ConnectedAndSetupPrinters.Find(p => p.Id == PrinterId);

            if(printerInfo == null)
            {
                await DialogManager.Instance.ShowPrinterDisconnectedError();
                return;
            }

            // Card types are worked out from the model info, not read from the printer.
            PrinterSerialNumber = printerInfo.Model.Serial;
            CompatibleCardSizes = CardType.GetSupportedCardTypes(printerInfo.ModelInfo);

            // Settings are read from the printer before the CRM lookup, so the page leaves its
            // connecting state without waiting for the CRM.
            await GetPrinterSettings();
            printerSerialRecord = await CrmService.SerialCheckRequest(printerInfo.Model.Serial);

            // Renders once with the serial record before the consumables are fetched. While
            // Consumables is still null the page can show them as loading.
            StateHasChanged();
            // The consumables are the printer class's attributes; a record without a class (the CRM
            // unreachable) has none to ask for.
            Consumables = string.IsNullOrEmpty(printerSerialRecord.ClassId) ? [] : (await CrmService.PrinterRecordRequest(printerSerialRecord.ClassId)).Item2;
            StateHasChanged();
        }

        /// <summary>
        /// Unsubscribes the same handlers OnInitialized added. Without this the services would keep
        /// calling into a page that has been disposed.
        /// </summary>
        public void Dispose()
        {
            SettingsManager.OnSettingsUpdated -= StateHasChanged;
            PrinterService.PrinterScanComplete -= OnPrinterScanComplete;
            PrinterService.PrinterDisconnected -= OnPrinterDisconnected;
        }

        /// <summary>
        /// Initial load: reads settings, then validates both network sections so the Apply buttons
        /// start in the right state. Only a successful load clears establishingConnection.
        /// </summary>
        private async Task GetPrinterSettings()
        {
            try
            {
                await LoadAndSetPrinterSettings();
                ValidateEthernetSettings();
                ValidateWifiSettings();

                establishingConnection = false;
                await InvokeAsync(StateHasChanged);
            }
            catch (MagSharp.PrinterConnectionException)
            {
                log.Error("Failed to load printer settings.");

                await DialogManager.Instance.ShowPrinterDisconnectedError();
                return;
            }
        }

        /// <summary>
        /// Runs on a thread-pool task started by ToggleExpanded, which is why every render goes
        /// through InvokeAsync.
        /// </summary>
        private async Task GetExpandedPrinterSettings()
        {
            try
            {
                loadingMoreInfo = true;
                await InvokeAsync(StateHasChanged);

                await LoadAndSetSensorValues();
                // A failure here leaves loadedMoreInfo false, so the next expand loads the sensors
                // again. HoloKotes that were already added stay in the list.
                await GetHoloKotes();

                loadedMoreInfo = true;
                loadingMoreInfo = false;

                await InvokeAsync(StateHasChanged);
            }
            catch (MagSharp.PrinterConnectionException)
            {
                log.Error("Failed to load expanded printer settings.");
                // Cleared, so that the next expand tries the load again.
                loadingMoreInfo = false;

                await DialogManager.Instance.ShowPrinterDisconnectedError();
                return;
            }
        }

        /// <summary>
        /// Used after a rescan. It reloads the unmodified settings and revalidates, and re-reads
        /// the sensors only if they have been loaded before and the section is open. Unlike the
        /// initial load, it does not render by itself.
        /// </summary>
        private async Task RefreshPrinterSettings()
        {
            try
            {
                await LoadAndSetPrinterSettings();
                ValidateEthernetSettings();
                ValidateWifiSettings();

                if(loadedMoreInfo && expanded)
                {
                    await LoadAndSetSensorValues();
                }
            }
            catch (MagSharp.PrinterConnectionException)
            {
                log.Error("Failed to refresh printer settings.");

                await DialogManager.Instance.ShowPrinterDisconnectedError();
                return;
            }
        }

        /// <summary>
        /// Reads all the listed properties in one ReadMany call. Read-only values (version, ribbon,
        /// statistics, capabilities) are always copied. Editable groups are copied only while their
        /// modified flag is clear, and the power values come from the stored model rather than the
        /// printer.
        /// </summary>
        private async Task LoadAndSetPrinterSettings()
        {
            var propertiesRead = (await this.printerInfo.Printer.ReadMany(new string[] {
                    "id-version-system",
                    "clean-overdue",
                    "card-position",
                    "dye-total-prints",
                    "dye-prints-remaining",
                    "dye-ribbon-detected",
                    "dye-name",
                    "dye-ymc-panel-length",
                    "stats-total-cards",
                    "stats-cards-since-cleaned",
                    "stats-total-panels",
                    "power-standby-timeout",
                    "power-off-timeout",
                    "operation-hand-feed",
                    "id-capability-duplex",
                    "id-capability-600dpi",
                    "id-capability-mag",
                    "id-capability-chip",
                    "id-capability-wifi",
                    "net-use-dhcp",
                    "net-ip",
                    "net-gateway",
                    "net-subnet",
                    "net-static-ip",
                    "net-static-gateway",
                    "net-static-subnet",
                    "ui-language"
                }));

            this.PrinterFirmwareVersion = propertiesRead.Get("id-version-system");
            this.CleanOverdue = propertiesRead.Get<bool>("clean-overdue");
            this.CardPosition = propertiesRead.Get("card-position");
            this.TotalShots = propertiesRead.Get<int>("dye-total-prints");
            this.ShotsRemaining = propertiesRead.Get<int>("dye-prints-remaining");
            this.DyeDetected = propertiesRead.Get<bool>("dye-ribbon-detected");
            this.DyeName = propertiesRead.Get("dye-name");
            this.DyeYmcLength = propertiesRead.Get<int>("dye-ymc-panel-length");
            this.MonochromeDetected = DyeDetected && DyeYmcLength == 0;
            this.TotalCards = propertiesRead.Get<int>("stats-total-cards");
            this.CardsSinceCleaned = propertiesRead.Get<int>("stats-cards-since-cleaned");
            this.TotalPanels = propertiesRead.Get<int>("stats-total-panels");
            this.DuplexCapability = propertiesRead.Get<bool>("id-capability-duplex");
            this.Dpi600Capability = propertiesRead.Get<bool>("id-capability-600dpi");
            this.MagneticCapability = propertiesRead.Get<bool>("id-capability-mag");
            this.SmartCapability = propertiesRead.Get<bool>("id-capability-chip");
            this.WiFiCapability = propertiesRead.Get<bool>("id-capability-wifi");

            if (!printerSettingsModified)
            {
                // For example "en_GB" or "en-GB" both become "en".
                this.PrinterLanguage = propertiesRead.Get("ui-language").Split('_', '-')[0];
                this.StandbyAfterTime = propertiesRead.Get<int>("power-standby-timeout");
                this.ShutdownAfterTime = propertiesRead.Get<int>("power-off-timeout");
                this.IsHandFeedOn = propertiesRead.Get<bool>("operation-hand-feed");
            }
            if (!ethernetSettingsModified)
            {
                this.NetUseDHCP = propertiesRead.Get<bool>("net-use-dhcp");
                // Both DHCP and static addresses are read, and the DHCP flag picks which set fills
                // the fields. Static mode therefore shows the configured values, not whatever is
                // currently assigned.
                this.NetIp = propertiesRead.Get(NetUseDHCP ? "net-ip" : "net-static-ip");
                this.NetGateway = propertiesRead.Get(NetUseDHCP ? "net-gateway" : "net-static-gateway");
                this.NetSubnet = propertiesRead.Get(NetUseDHCP ? "net-subnet" : "net-static-subnet");
            }

            // WiFi properties are requested in a second call, and only for printers that report
            // WiFi capability.
            if (WiFiCapability && !wifiSettingsModified)
            {
                await LoadAndSetWiFiSettings();
            }

            if (!powerSettingsModified)
            {
                this.ColourPowerAdjust = printerInfo.Model.Settings.ColourPowerAdjust;
                this.ResinPowerAdjust = printerInfo.Model.Settings.ResinPowerAdjust;
                this.OvercoatPowerAdjust = printerInfo.Model.Settings.OvercoatPowerAdjust;
                this.ErasePowerAdjust = printerInfo.Model.Settings.ErasePowerAdjust;

                // A warning is shown when colour, resin or overcoat reaches 90 or more; erase
                // power is not part of the check.
                showPowerWarning = ColourPowerAdjust >= 90 || ResinPowerAdjust >= 90 || OvercoatPowerAdjust >= 90;
            }
        }

        /// <summary>
        /// Second ReadMany for the WiFi group. The caller already checks wifiSettingsModified, and
        /// the same check is repeated inside.
        /// </summary>
        private async Task LoadAndSetWiFiSettings()
        {
            var wifiSettingsRead = (await this.printerInfo.Printer.ReadMany(new string[] {
                    "wifi-enable",
                    "wifi-use-dhcp",
                    "wifi-ip",
                    "wifi-gateway",
                    "wifi-subnet",
                    "wifi-static-ip",
                    "wifi-static-gateway",
                    "wifi-static-subnet",
                    "wifi-connection-status",
                    "wifi-networks-list"
                }));

            if (!wifiSettingsModified)
            {
                this.WiFiEnabled = wifiSettingsRead.Get<bool>("wifi-enable");
                this.WiFiUseDHCP = wifiSettingsRead.Get<bool>("wifi-use-dhcp");
                this.WiFiIp = wifiSettingsRead.Get(WiFiUseDHCP ? "wifi-ip" : "wifi-static-ip");
                this.WiFiGateway = wifiSettingsRead.Get(WiFiUseDHCP ? "wifi-gateway" : "wifi-static-gateway");
                this.WiFiSubnet = wifiSettingsRead.Get(WiFiUseDHCP ? "wifi-subnet" : "wifi-static-subnet");
                // Every comma-separated entry of the list is turned into a network name by
                // Utilities.HexToString.
                this.WiFiNetworks = wifiSettingsRead.Get("wifi-networks-list").Split(',').Select(hex => Utilities.HexToString(hex)).ToList();

                var connectionStatus = wifiSettingsRead.Get("wifi-connection-status");
                // The first comma-separated field of the connection status is the hex-encoded
                // current network. The whole status string is then searched for "ready" or
                // "online" to decide whether the printer is connected.
                this.WiFiNetwork = Utilities.HexToString(connectionStatus.Split(',')[0]);
                this.WiFiConnected = connectionStatus.Contains("ready") || connectionStatus.Contains("online");
                if(string.IsNullOrEmpty(selectedWiFiNetwork))
                {
                    selectedWiFiNetwork = WiFiNetwork;
                }
            }
        }

        /// <summary>
        /// Reads every sensor in one ReadMany call. It is called on first expand and on refreshes
        /// while the section is open.
        /// </summary>
        private async Task LoadAndSetSensorValues()
        {
            var propertiesRead = (await this.printerInfo.Printer.ReadMany(new string[] {
                    "sensor-opto-hopper",
                    "sensor-opto-exit",
                    "sensor-adc-dye",
                    "sensor-position-dye",
                    "sensor-printhead-temperature",
                    "sensor-opto-mid",
                    "sensor-opto-flip",
                    "sensor-opto-rear",
                    "sensor-opto-front",
                    "sensor-opto-enc-out",
                    "sensor-opto-enc-in",
                    "sensor-opto-lid"
                }));

            this.SensorOptoHopper = propertiesRead.Get<bool>("sensor-opto-hopper");
            this.SensorOptoExit = propertiesRead.Get<bool>("sensor-opto-exit");
            this.SensorAdcDye = propertiesRead.Get<int>("sensor-adc-dye");
            this.SensorPositionDye = propertiesRead.Get<int>("sensor-position-dye");
            this.SensorPrintheadTemperature = propertiesRead.Get<int>("sensor-printhead-temperature");
            this.SensorOptoMid = propertiesRead.Get<bool>("sensor-opto-mid");
            this.SensorOptoFlip = propertiesRead.Get<bool>("sensor-opto-flip");
            this.SensorOptoRear = propertiesRead.Get<bool>("sensor-opto-rear");
            this.SensorOptoFront = propertiesRead.Get<bool>("sensor-opto-front");
            this.SensorOptoEncOut = propertiesRead.Get<bool>("sensor-opto-enc-out");
            this.SensorOptoEncIn = propertiesRead.Get<bool>("sensor-opto-enc-in");
            this.SensorOptoLid = propertiesRead.Get<bool>("sensor-opto-lid");
        }

        /// <summary>
        /// Adds one entry per HoloKote returned by the printer, converting each payload to a Base64
        /// preview with ImageUtils.
        /// </summary>
        private async Task GetHoloKotes()
        {
            var HoloKotes = await this.printerInfo.Printer.GetAllHoloKotes(false);
            foreach (HoloKote holokote in HoloKotes)
            {
                holokotes.Add((holokote.Key, ImageUtils.HolokotePreviewToBase64(holokote.Payload)));
            }
        }

        /// <summary>
        /// Logs the analytics event before asking the printer for its "setup" test print, so the
        /// event is recorded even if the print fails.
        /// </summary>
        private async Task PrintDiagnosticsCard()
        {
            try
            {
                AnalyticsService.TrackEvent("ManagePrinter_Diag_Card", "SN " + PrinterSerialNumber);
                await this.printerInfo.Printer.TestPrint("setup");
            }
            catch (MagSharp.PrinterConnectionException)
            {
                log.Error("Failed to print diagnostics card.");

                await DialogManager.Instance.ShowPrinterDisconnectedError();
                return;
            }
        }

        /// <summary>
        /// Prints a single-sided CR80 card with full YMCKO panels, using an image loaded from the
        /// wwwroot folder and HoloKote 0.
        /// </summary>
        public async Task PrintColourCard()
        {
            try
            {
                AnalyticsService.TrackEvent("ManagePrinter_Color_Card", "SN " + PrinterSerialNumber);
                await printerInfo.Printer.Print(new MagSharp.Models.Card()
                {
                    Duplex = false,
                    Copies = 1,
                    Size = MagSharp.Enums.CardSize.CR80,
                    Front = new MagSharp.Models.Side
                    {
                        HoloKote = 0,
                        Payload = ImageUtils.ImageToPayload("wwwroot\\testcardimage.png"),
                        Panels = MagSharp.Enums.PanelOptions.YMCKO
                    }
                });
            }
            catch (MagSharp.PrinterConnectionException)
            {
                log.Error("Failed to print colour card.");

                await DialogManager.Instance.ShowPrinterDisconnectedError();
                return;
            }
        }


        /// <summary>
        /// Writes the DHCP flag and the current address fields into the printer's static
        /// properties. In DHCP mode those fields hold the current addresses, so they become the
        /// stored static values.
        /// </summary>
        private async Task ApplyEthernetSettings()
        {
            try
            {
                await this.printerInfo.Printer.SetMany(new (string, string)[] {
                    ("net-use-dhcp", NetUseDHCP.ToString().ToLower()),
                    ("net-static-ip", NetIp),
                    ("net-static-gateway", NetGateway),
                    ("net-static-subnet", NetSubnet)
                });

                // Only a TCP connection depends on the printer's address; other connections keep
                // their Printer object.
                if (printerInfo.Printer.Connection is TcpConnection)
                {
                    // We need to detect what our new IP will be and manually
                    // re-establish connection to the printer.
                    printerInfo.Printer = new(new TcpConnection(NetIp));

                    // Since the connection setup above is not done by the
                    // PrinterService, we need to manually update the
                    // PrinterModel to mirror the one saved in database.
                    printerInfo.Model.Ip = NetIp;
                    PrinterService.PrinterRepository.SavePrinter(printerInfo.Model);
                }

                // The flag is cleared only after the write succeeded, so on failure the user's
                // edits survive later refreshes.
                ethernetSettingsModified = false;
            }
            catch (MagSharp.PrinterConnectionException)
            {
                log.Error("Failed to apply Ethernet settings.");

                await DialogManager.Instance.ShowPrinterDisconnectedError();
                return;
            }
        }

        /// <summary>
        /// The printer expects the network name and password as lowercase hex of their UTF-8 bytes,
        /// joined by a comma. For example, name "ab" and password "c" give "6162,63".
        /// </summary>
        private async Task ConnectToWiFiNetwork()
        {
            try
            {
                string networkNameHex = Convert.ToHexString(System.Text.Encoding.UTF8.GetBytes(selectedWiFiNetwork)).ToLower();
                string passwordHex = Convert.ToHexString(System.Text.Encoding.UTF8.GetBytes(WiFiPassword)).ToLower();
                await this.printerInfo.Printer.Set("wifi-network", $"{networkNameHex},{passwordHex}");

                wifiNetworkModified = false;
            }
            catch (MagSharp.PrinterConnectionException)
            {
                log.Error("Failed to connect to WiFi network.");

                await DialogManager.Instance.ShowPrinterDisconnectedError();
                return;
            }
        }

        /// <summary>
        /// Same pattern as ApplyEthernetSettings, using the WiFi properties and WiFiIp for the TCP
        /// reconnection.
        /// </summary>
        private async Task ApplyWiFiSettings()
        {
            try
            {
                await this.printerInfo.Printer.SetMany(new (string, string)[] {
                    ("wifi-enable", WiFiEnabled.ToString().ToLower()),
                    ("wifi-use-dhcp", WiFiUseDHCP.ToString().ToLower()),
                    ("wifi-static-ip", WiFiIp),
                    ("wifi-static-gateway", WiFiGateway),
                    ("wifi-static-subnet", WiFiSubnet)
                });

                if (printerInfo.Printer.Connection is TcpConnection)
                {
                    // We need to detect what our new IP will be and manually
                    // re-establish connection to the printer.
                    printerInfo.Printer = new(new TcpConnection(WiFiIp));

                    // Since the connection setup above is not done by the
                    // PrinterService, we need to manually update the
                    // PrinterModel to mirror the one saved in database.
                    printerInfo.Model.Ip = WiFiIp;
                    PrinterService.PrinterRepository.SavePrinter(printerInfo.Model);
                }

                wifiSettingsModified = false;
            }
            catch (MagSharp.PrinterConnectionException)
            {
                log.Error("Failed to apply WiFi settings.");

                await DialogManager.Instance.ShowPrinterDisconnectedError();
                return;
            }
        }

        /// <summary>
        /// Starts the roller-clean operation on the printer; this page does not wait for it to
        /// finish.
        /// </summary>
        private async Task CleanPrinter()
        {
            try
            {
                await this.printerInfo.Printer.StartCleanRollers();
            }
            catch (MagSharp.PrinterConnectionException)
            {
                log.Error("Failed to clean printer.");

                await DialogManager.Instance.ShowPrinterDisconnectedError();
                return;
            }
        }

        /// <summary>
        /// Passed to the reset dialog as a callback. It sets fixed timeout values and turns hand
        /// feed off locally, then writes all three to the printer in one SetMany call.
        /// </summary>
        private async Task ResetSettings()
        {
            try
            {
                StandbyAfterTime = 5250000;
                ShutdownAfterTime = 5250000;
                IsHandFeedOn = false;

                await this.printerInfo.Printer.SetMany(new (string, string)[] {
                    ("power-standby-timeout", StandbyAfterTime.ToString().ToLower()),
                    ("power-off-timeout", ShutdownAfterTime.ToString().ToLower()),
                    ("operation-hand-feed", IsHandFeedOn.ToString().ToLower())
                });

                StateHasChanged();
            }
            catch (MagSharp.PrinterConnectionException)
            {
                log.Error("Failed to factory reset printer.");

                await DialogManager.Instance.ShowPrinterDisconnectedError();
                return;
            }
        }

        /// <summary>
        /// Second callback for the reset dialog. It turns on DHCP for Ethernet, and for WiFi when
        /// the printer has it, and clears those modified flags so the next refresh reads the
        /// addresses again.
        /// </summary>
        private async Task ResetNetworkSettings()
        {
            try
            {
                NetUseDHCP = true;
                await this.printerInfo.Printer.Set("net-use-dhcp", "true");
                ethernetSettingsModified = false;

                if (WiFiCapability)
                {
                    WiFiUseDHCP = true;
                    await this.printerInfo.Printer.Set("wifi-use-dhcp", "true");
                    wifiSettingsModified = false;
                }

                StateHasChanged();
            }
            catch (MagSharp.PrinterConnectionException)
            {
                log.Error("Failed to reset network settings.");

                await DialogManager.Instance.ShowPrinterDisconnectedError();
                return;
            }
        }

        /// <summary>
        /// Sends the standby, shutdown and hand-feed values, plus the UI language only when the
        /// stored connection type is not USB, in a single SetMany call. Analytics events are
        /// recorded first.
        /// </summary>
        private async Task ApplyPrinterSettings()
        {
            try
            {
                AnalyticsService.TrackEvent("ManagePrinter_Standby", "SN " + PrinterSerialNumber + " " + StandbyAfterTime.ToString());
                AnalyticsService.TrackEvent("ManagePrinter_Shutdown", "SN " + PrinterSerialNumber + " " + ShutdownAfterTime.ToString());
                AnalyticsService.TrackEvent("ManagePrinter_Hand_Feed", "SN " + PrinterSerialNumber  + (IsHandFeedOn ? "ON" : "OFF"));
                List<(string, string)> printerSettings = new(3)
                {
                    ("power-standby-timeout", StandbyAfterTime.ToString()),
                    ("power-off-timeout", ShutdownAfterTime.ToString()),
                    ("operation-hand-feed", IsHandFeedOn.ToString().ToLower())
                };

                if (printerInfo.Model.Connection != ConnectionType.USB)
                {
                    AnalyticsService.TrackEvent("ManagePrinter_UI_Lang", "SN " + PrinterSerialNumber + " " + PrinterLanguage);
                    printerSettings.Add(("ui-language", PrinterLanguage));
                }

                await this.printerInfo.Printer.SetMany(printerSettings.ToArray());

                printerSettingsModified = false;
            }
            catch (MagSharp.PrinterConnectionException)
            {
                log.Error("Failed to apply printer settings.");

                await DialogManager.Instance.ShowPrinterDisconnectedError();
                return;
            }
        }

        /// <summary>
        /// Clears the printer's error by cancelling the current print job, then removes the header
        /// notification for this serial number. RetryError does the same with retry instead of
        /// cancel.
        /// </summary>
        private async Task CancelError()
        {
            try
            {
                await printerInfo.Printer.ClearError("cancel-current-print-job");
                await Header.Instance.CancelNotification(PrinterSerialNumber);
            }
            catch (MagSharp.PrinterConnectionException)
            {
                log.Error("Failed to cancel error.");

                await DialogManager.Instance.ShowPrinterDisconnectedError();
                return;
            }
        }

        private async Task RetryError()
        {
            try
            {
                await printerInfo.Printer.ClearError("retry-current-print-job");
                await Header.Instance.CancelNotification(PrinterSerialNumber);
            }
            catch (MagSharp.PrinterConnectionException)
            {
                log.Error("Failed to retry error.");

                await DialogManager.Instance.ShowPrinterDisconnectedError();
                return;
            }
        }

        /// <summary>
        /// Called after the Ethernet DHCP toggle changes. It marks the section modified so
        /// refreshes keep the choice, then reads both address sets and shows the one that matches
        /// the new mode.
        /// </summary>
        private async Task EthernetDHCPUpdated()
        {
            try
            {
                var dhcpStatus = NetUseDHCP ? " ON" : " OFF";
                AnalyticsService.TrackEvent("ManagePrinter_DHCP", "SN " + PrinterSerialNumber + dhcpStatus + " Ethernet");

                ethernetSettingsModified = true;

                var propertiesRead = (await this.printerInfo.Printer.ReadMany(new string[] {
                        "net-ip",
                        "net-gateway",
                        "net-subnet",
                        "net-static-ip",
                        "net-static-gateway",
                        "net-static-subnet"
                    }));

                NetIp = propertiesRead.Get(NetUseDHCP ? "net-ip" : "net-static-ip");
                NetGateway = propertiesRead.Get(NetUseDHCP ? "net-gateway" : "net-static-gateway");
                NetSubnet = propertiesRead.Get(NetUseDHCP ? "net-subnet" : "net-static-subnet");

                StateHasChanged();
            }
            catch (MagSharp.PrinterConnectionException)
            {
                log.Error("Failed to update Ethernet DHCP.");

                await DialogManager.Instance.ShowPrinterDisconnectedError();
                return;
            }
        }

        /// <summary>
        /// WiFi version of EthernetDHCPUpdated, reading the wifi-* address properties.
        /// </summary>
        private async Task WiFiDHCPUpdated()
        {
            try
            {
                var dhcpStatus = WiFiUseDHCP ? " ON" : " OFF";
                AnalyticsService.TrackEvent("ManagePrinter_DHCP", "SN " + PrinterSerialNumber + dhcpStatus + " WiFi");

                wifiSettingsModified = true;

                var propertiesRead = (await this.printerInfo.Printer.ReadMany(new string[] {
                        "wifi-ip",
                        "wifi-gateway",
                        "wifi-subnet",
                        "wifi-static-ip",
                        "wifi-static-gateway",
                        "wifi-static-subnet"
                    }));

                WiFiIp = propertiesRead.Get(WiFiUseDHCP ? "wifi-ip" : "wifi-static-ip");
                WiFiGateway = propertiesRead.Get(WiFiUseDHCP ? "wifi-gateway" : "wifi-static-gateway");
                WiFiSubnet = propertiesRead.Get(WiFiUseDHCP ? "wifi-subnet" : "wifi-static-subnet");

                StateHasChanged();
            }
            catch (MagSharp.PrinterConnectionException)
            {
                log.Error("Failed to update WiFi DHCP.");

                await DialogManager.Instance.ShowPrinterDisconnectedError();
                return;
            }
        }

        private async Task ShowCleanPrinterWizard()
        {
            AnalyticsService.TrackEvent("ManagePrinter_Clean", "SN " + PrinterSerialNumber);
            await DialogManager.Instance.ShowCleanPrinterDialog(printerInfo);
        }

        /// <summary>
        /// Logs the event and opens the rename dialog for this printer.
        /// </summary>
        private async void RenamePrinter()
        {
            AnalyticsService.TrackEvent("ManagePrinter_Rename", "SN " + PrinterSerialNumber);
            await DialogManager.Instance.ShowRenamePrinterDialog(printerInfo);
        }

        private async Task ShowResetSettingsDialog()
        {
            // Hands both reset methods to the dialog, which decides which one to call.
            await DialogManager.Instance.ShowResetSettingsDialog(ResetSettings, ResetNetworkSettings);
        }

        /// <summary>
        /// Printer settings are only marked modified here, not validated. The Ethernet and WiFi
        /// versions below also revalidate so the Apply button reflects the current input.
        /// </summary>
        private void ModifiedPrinterSettings()
        {
            printerSettingsModified = true;
        }

        private void ModifiedEthernetSettings()
        {
            ethernetSettingsModified = true;
            ValidateEthernetSettings();
        }

        /// <summary>
        /// In DHCP mode every flag is true. In static mode each address is checked with
        /// Utilities.ValidateIPFormat, and the section is valid only if all three pass.
        /// </summary>
        private void ValidateEthernetSettings()
        {
            ethernetIPValid = NetUseDHCP || Utilities.ValidateIPFormat(NetIp);
            ethernetSubnetValid = NetUseDHCP || Utilities.ValidateIPFormat(NetSubnet);
            ethernetGatewayValid = NetUseDHCP || Utilities.ValidateIPFormat(NetGateway);
            ethernetSettingsValid = NetUseDHCP || (ethernetIPValid && ethernetSubnetValid && ethernetGatewayValid);
        }

        private void ModifiedWifiSettings()
        {
            wifiSettingsModified = true;
            ValidateWifiSettings();
        }

        private void ValidateWifiSettings()
        {
            // Without WiFi capability only the overall flag is set; the per-field flags keep their
            // previous values.
            if (!WiFiCapability)
            {
                wifiSettingsValid = false;
                return;
            }

            wifiIPValid = WiFiUseDHCP || Utilities.ValidateIPFormat(WiFiIp);
            wifiSubnetValid = WiFiUseDHCP || Utilities.ValidateIPFormat(WiFiSubnet);
            wifiGatewayValid = WiFiUseDHCP || Utilities.ValidateIPFormat(WiFiGateway);
            wifiSettingsValid = WiFiUseDHCP || (wifiIPValid && wifiSubnetValid && wifiGatewayValid);
        }

        /// <summary>
        /// The printers argument is not used; the page looks its printer up again in the service's
        /// list. The refresh is waited on synchronously, and a render is requested before and after
        /// it.
        /// </summary>
        private void OnPrinterScanComplete(List<PrinterInfo> printers)
        {
            if (establishingConnection)
            {
                // Printer is already scanned when we are establishing the
                // printer connection from OnAfterRenderAsync.
                return;
            }

            var printer = PrinterService.ConnectedAndSetupPrinters.Find(p => p.Id == PrinterId);
            if (printer != null)
            {
                this.printerInfo = printer;
                InvokeAsync(StateHasChanged);

                RefreshPrinterSettings().Wait();
                InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Reacts only to this page's printer; the dialog call is not awaited.
        /// </summary>
        private void OnPrinterDisconnected(PrinterInfo printer)
        {
            if (PrinterId == printer.Id)
            {
                DialogManager.Instance.ShowPrinterDisconnectedError();
            }
        }

        /// <summary>
        /// Adds the "not-capable" CSS class for capabilities the printer lacks;
        /// GetCapabilityImageStyle does the same for the image class.
        /// </summary>
        private string GetCapabilityStyle(bool capable)
        {
            if (!capable) return "capability not-capable";
            return "capability";
        }

        private string GetCapabilityImageStyle(bool capable)
        {
            if (!capable) return "capability-image not-capable";
            return "capability-image";
        }

        /// <summary>
        /// Logs an event only when opening. The first open starts the sensor and HoloKote load in
        /// the background, and later toggles just show or hide the data already loaded.
        /// </summary>
        private void ToggleExpanded(bool expand)
        {
            if (expand)
            {
                AnalyticsService.TrackEvent("ManagePrinter_View_More", "SN " + printerInfo.Model.Serial);
            }
            // Read values only on first expand
            if (!this.loadedMoreInfo && !this.loadingMoreInfo)
            {
                this.loadingMoreInfo = true;
                Task.Run(GetExpandedPrinterSettings);
            }

            expanded = expand;

        }

        /// <summary>
        /// Compares the printer's card-position text case-insensitively with the four known values
        /// and returns the matching localized string. Any other value gives ValueNotValid.
        /// </summary>
        private string CardPositionToUserString()
        {
            if (CardPosition.Equals("unknown", StringComparison.CurrentCultureIgnoreCase))
            {
                return Unknown;
            }
            if (CardPosition.Equals("source", StringComparison.CurrentCultureIgnoreCase))
            {
                return Source;
            }
            if (CardPosition.Equals("standby", StringComparison.CurrentCultureIgnoreCase))
            {
                return Standby;
            }
            if (CardPosition.Equals("encoder-module", StringComparison.CurrentCultureIgnoreCase))
            {
                return EncoderModule;
            }
            
            return ValueNotValid;
        }

        /// <summary>
        /// A negative remaining count or a total of 0 or less gives "0%", which also avoids
        /// dividing by zero. Remaining above total is capped at "100%". Otherwise the value is
        /// truncated toward zero, e.g. 150 of 400 gives 37.5, shown as "37%".
        /// </summary>
        private string GetFilmRemainingPercent()
        {
            int remaining = ShotsRemaining;
            int total = TotalShots;

            if(remaining < 0 || total <= 0)
            {
                return "0%";
            }
            if(remaining > total)
            {
                return "100%";
            }
            
            return Math.Round(((double)remaining / total) * 100f, 0, MidpointRounding.ToZero) + "%";
        }

        /// <summary>
        /// nameof gives "PrinterId", the same key the target pages bind from the query string.
        /// </summary>
        private void GoToTroubleshooting()
        {
            Navigation.NavigateTo($"/support/troubleshoot-guide?{nameof(PrinterId)}={PrinterId}");
        }

        private void GoToSupportPrinter()
        {
            AnalyticsService.TrackEvent("ManagePrinter_Get_Help", "SN " + PrinterSerialNumber);
            Navigation.NavigateTo($"/support/printer?{nameof(PrinterId)}={PrinterId}");
        }

        /// <summary>
        /// Builds a consumable product image address from its guid. The two methods differ only in
        /// the .png or .jpeg extension.
        /// </summary>
        private string GetPNGConsumableURL(string guid) => "https://consumables.example/content/uploads/product_images/" + guid + ".png";
        private string GetJPEGConsumableURL(string guid) => "https://consumables.example/content/uploads/product_images/" + guid + ".jpeg";

        private string GetShotsRemainingString()
        {
            // Shots remaining is the close equivalent to number of cards printed
            // You should subtract more to account for changing panels
            int cards = (int)(TotalShots / 1.1f);
            // One tenth of that card figure is taken off the remaining count, floored at 0; with
            // 909 cards and 500 shots remaining the result is 500 - 90 = 410.
            int remaining = Math.Max(ShotsRemaining - (cards / 10), 0);

            return string.Format(ShotsRemainingOnFilm, remaining, cards);
        }

        /// <summary>
        /// Called on each power input change. It clamps all four values, recomputes the warning
        /// with the same 90 threshold used on load, and marks the group modified.
        /// </summary>
        private void ModifiedPowerSettings()
        {
            ColourPowerAdjust = Math.Clamp(ColourPowerAdjust, 0, MaxPrintPower);
            ResinPowerAdjust = Math.Clamp(ResinPowerAdjust, 0, MaxPrintPower);
            OvercoatPowerAdjust = Math.Clamp(OvercoatPowerAdjust, 0, MaxPrintPower);
            ErasePowerAdjust = Math.Clamp(ErasePowerAdjust, 0, MaxPrintPower);

            showPowerWarning = ColourPowerAdjust >= 90 || ResinPowerAdjust >= 90 || OvercoatPowerAdjust >= 90;

            powerSettingsModified = true;
        }

        /// <summary>
        /// Copies the values into the stored printer model and saves it through the repository;
        /// nothing is sent to the printer.
        /// </summary>
        private void ApplyPowerSettings()
        {
            printerInfo.Model.Settings.ColourPowerAdjust = ColourPowerAdjust;
            printerInfo.Model.Settings.ResinPowerAdjust = ResinPowerAdjust;
            printerInfo.Model.Settings.OvercoatPowerAdjust = OvercoatPowerAdjust;
            printerInfo.Model.Settings.ErasePowerAdjust = ErasePowerAdjust;

            PrinterService.PrinterRepository.SavePrinter(printerInfo.Model);
            powerSettingsModified = false;
        }
    }
}
