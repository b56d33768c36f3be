/*
 * Runs a multi-step printer setup page whose current step is carried in the URL query and mirrored
 * in a state field. On its first parameter set it connects to a printer by IP address or looks one
 * up by id, reads the printer's firmware version and subscribes to disconnect events; later step
 * navigations skip that work. Naming saves the printer, then a background check against the CRM
 * and firmware services decides whether the firmware step is shown or setup jumps to confirmation.
 * Custom back and forward handlers turn the target URL's Step value into a state and navigate
 * themselves. Setup ends by printing a test card and reporting analytics before returning home.
 */
using System.Text;
using ElmeVio.APIServices;
using ElmeVio.APIServices.Interfaces;
using ElmeVio.Components;
using ElmeVio.Printer;
using ElmeVio.Resources;
using MagSharp;
using MagSharp.Connections;
using MagSharp.Enums;
using MagSharp.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.JSInterop;
using Card = MagSharp.Models.Card;

namespace ElmeVio.Pages.Printers;

[Route("/printers/quickstart")]
public partial class Quickstart : ComponentBase, IDisposable
{
    /// <summary>
    /// When set, a fresh TCP connection is opened to this address; when null, PrinterId selects an
    /// already known printer instead.
    /// </summary>
    [SupplyParameterFromQuery]
    public string? IpAddress { get; set; }

    [SupplyParameterFromQuery]
    public Guid? PrinterId { get; set; }

    /// <summary>
    /// Parsed with Enum.Parse on every parameter set, so it must exactly match a QuickStartState
    /// name; a missing or unknown value throws before the try block.
    /// </summary>
    [SupplyParameterFromQuery]
    public string? Step { get; set; }
    
    /// <summary>
    /// This enum is used for steps in the quickstart index. Note that changing the order of this enum WILL mess up quickstart.
    /// </summary>
    enum QuickStartState
    {
        NamePrinter,
        UpdateFirmware,
        RegisterPrinter,
        Confirmation
    }

    private log4net.ILog logger = log4net.LogManager.GetLogger(typeof(Quickstart));
    
    [Inject]
    private PrinterService PrinterService { get; set; } = null!;
    
    [Inject]
    private AnalyticsService AnalyticsService { get; set; } = null!;


    [Inject]
    private IHKWebAPIService HKWebAPIService { get; set; } = null!;

    [Inject]
    private ICrmService CrmService { get; set; } = null!;

    [Inject]
    private IJSRuntime JS { get; set; } = null!;

    [Inject]
    private NavigationManager Navigation { get; set; } = null!;
    
    [Inject]
    private PageHistoryState PageHistoryState { get; set; } = null!;

    /// <summary>
    /// Replaced on the first parameter set, either by PrinterService.CreatePrinterInfo or by the
    /// AllPrinters lookup.
    /// </summary>
    private ElmeVio.Printer.PrinterInfo currentPrinter = new Printer.PrinterInfo();

    /// <summary>
    /// Taken from currentPrinter in GetInformationFromPrinter; PrintTestCard prints through it.
    /// </summary>
    private MagSharp.Printer printer = null!;
    
    // Values to use if we save the printer
    private string _printerName = string.Empty;
    private string _latestFirmwareVersion = string.Empty;
    private string _currentFirmwareVersion = string.Empty;
    protected string? _inputSerialNumber = "";
    private QuickStartState state = QuickStartState.NamePrinter;

    private bool _duplicatePrinterNameDetected = false;

    /// <summary>
    /// True while CheckIfFirmwareUpdateIsNeeded runs; together with _firmwareUpdateRequired it
    /// decides whether the UpdateFirmware step is shown or collapsed into NamePrinter.
    /// </summary>
    private bool _determiningFirmware = false;
    private bool _firmwareUpdateRequired = false;
    
    private bool _isRegistered = false;
    /// <summary>
    /// Starts true and is cleared only after the firmware version has been read, so connecting and
    /// reading happen once per component instance.
    /// </summary>
    private bool establishingConnection = true;
    
    /// <summary>
    /// Filled by the CRM serial check; a Registrations count above zero marks the printer as
    /// registered.
    /// </summary>
    private IPrinterSerialRecord? _printerSerialRecord;
    protected override void OnInitialized()
    {
        base.OnInitialized();
        Header.Instance.SetTitle(() => Localizations.SetupPrinter);
    }

    protected override async Task OnParametersSetAsync()
    {
        await base.OnParametersSetAsync();
        
        // The parsed step is later overwritten with NamePrinter when GetInformationFromPrinter
        // runs, so the first load always starts at naming.
        state = Enum.Parse<QuickStartState>(Step!);
        
        // Set again on every parameter set so the nav buttons keep calling this page's handlers.
        PageHistoryState.SetBackBehaviour(OnBackPressed);
        
        PageHistoryState.SetForwardBehaviour(OnForwardPressed);
        
        try
        {
            // The printer at IpAddress is connected once; later step navigations keep that
            // connection.
            if(IpAddress != null && establishingConnection)
            {
                printer = new MagSharp.Printer(new TcpConnection(IpAddress));
            
                await printer.Initialize();
            
                currentPrinter = await PrinterService.CreatePrinterInfo(printer);
            }
            else if (IpAddress == null)
            {
                // Find returns null when no printer has this id; the ! only silences the compiler
                // warning.
                currentPrinter = PrinterService.AllPrinters.Find(p => p.Id == PrinterId)!;
            }
            
            // Removing before adding keeps repeated parameter sets from attaching the handler more
            // than once.
            PrinterService.PrinterDisconnected -= OnPrinterDisconnected;
            PrinterService.PrinterDisconnected += OnPrinterDisconnected;
            
            if (establishingConnection)
            {
                await GetInformationFromPrinter();
            }
        }
        catch (PrinterConnectionException e)
        {
            // establishingConnection is still true here, so the next parameter set tries to
            // connect again.
            await DialogManager.Instance.ShowPrinterDisconnectedError(true);
        }
        
    }

    public void Dispose()
    {
        PrinterService.PrinterDisconnected -= OnPrinterDisconnected;
    }

    public async Task GetInformationFromPrinter()
    {
        printer = currentPrinter.Printer;
        
        // The value read for "id-version-system" is parsed as a System.Version in
        // CheckIfFirmwareUpdateIsNeeded.
        _currentFirmwareVersion = await printer.Read("id-version-system");
        establishingConnection = false;
        state = QuickStartState.NamePrinter;
        
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Action to perform when the Quickstart nav button is pressed while in quickstart. Returns whether or not to go back
    /// </summary>
    /// <returns></returns>
    private async Task<bool> OnBackPressed(string previousPage)
    {
        QuickStartState newState;

        // Takes the text after the last '='; for
        // "/printers/quickstart?PrinterId=…&Step=RegisterPrinter" this is "RegisterPrinter". With
        // no '=' at all, LastIndexOf gives -1, the whole string is used, and the default case
        // picks NamePrinter.
        switch (previousPage.Substring(previousPage.LastIndexOf('=') + 1)){
            case nameof(QuickStartState.UpdateFirmware):
                // A firmware step with no running check and no pending update is shown as the
                // naming step instead.
                if (!_determiningFirmware && !_firmwareUpdateRequired)
                {
                    newState = QuickStartState.NamePrinter;
                }
                else
                {
                    newState = QuickStartState.UpdateFirmware;
                }
                break;
            case nameof(QuickStartState.NamePrinter):
                newState = QuickStartState.NamePrinter;
                break;
            case nameof(QuickStartState.RegisterPrinter):
                newState = QuickStartState.RegisterPrinter;
                break;
            case nameof(QuickStartState.Confirmation):
                newState = QuickStartState.Confirmation;
                break;
            default:
                newState = QuickStartState.NamePrinter;
                break;
        }
    
        state = newState;

        logger.Info("Navigating back to " + previousPage);
        
        // The history index is moved before navigating, so PageHistoryState's position matches the
        // page being opened.
        PageHistoryState.JustPressedNavButtonTrue();
        
        PageHistoryState.DecrementIndex();
        
        Step = state.ToString();
        
        Navigation.NavigateTo(previousPage);
        
        await InvokeAsync(StateHasChanged);
        
        // The navigation has already been done here, so false tells the caller not to go back
        // itself.
        return false;
    }
    
    private async Task<bool> OnForwardPressed(string nextPage)
    {
        QuickStartState newState;

        var nextStep = nextPage.Substring(nextPage.LastIndexOf('=') + 1);

        // This raw value is replaced below by the normalized state name, which may differ when
        // UpdateFirmware collapses to NamePrinter.
        Step = nextStep;
        
        switch (nextStep){
            case nameof(QuickStartState.UpdateFirmware):
                if (!_determiningFirmware && !_firmwareUpdateRequired)
                {
                    newState = QuickStartState.NamePrinter;
                }
                else
                {
                    newState = QuickStartState.UpdateFirmware;
                }
                break;
            case nameof(QuickStartState.NamePrinter):
                newState = QuickStartState.NamePrinter;
                break;
            case nameof(QuickStartState.RegisterPrinter):
                newState = QuickStartState.RegisterPrinter;
                break;
            case nameof(QuickStartState.Confirmation):
                newState = QuickStartState.Confirmation;
                break;
            default:
                newState = QuickStartState.NamePrinter;
                break;
        }
    
        state = newState;

        logger.Info("Navigating back to " + nextPage);
        
        PageHistoryState.JustPressedNavButtonTrue();
        
        // Forward moves the history index up, mirroring the decrement in OnBackPressed.
        PageHistoryState.IncrementIndex();
        
        Step = state.ToString();
        
        Navigation.NavigateTo(nextPage);
        
        await InvokeAsync(StateHasChanged);
        
        return false;
    }

    /// <summary>
    /// Go to printers index page. Can call from button click
    /// so the quickstart printer is not reset
    /// </summary>
    public void NavigateHome()
    {
        var debugInfoBuilder = new StringBuilder();
        debugInfoBuilder.Append($"SN {currentPrinter?.Model?.Serial ?? string.Empty} ");
        debugInfoBuilder.Append($"{currentPrinter?.Model.Connection.ToString() ?? String.Empty} ");
        debugInfoBuilder.Append($"FW {_currentFirmwareVersion} ");
        debugInfoBuilder.Append(currentPrinter?.Model.DeviceName ?? string.Empty);

        // The event data reads like "SN <serial> <connection> FW <version> <device name>".
        AnalyticsService.TrackEvent("Printer_Setup_Complete", debugInfoBuilder.ToString());
        Navigation.NavigateTo("/");
    }

    private void GoToStep(QuickStartState nextStep)
    {
        if (nextStep == QuickStartState.UpdateFirmware)
        {
            // The check runs on the thread pool and is not awaited, so navigation goes ahead while
            // it is still running; its finally block re-renders the page once it ends.
            Task.Run(CheckIfFirmwareUpdateIsNeeded);
        }

        state = nextStep;
        Step = state.ToString();
        
        if (IpAddress != null)
        {
            // Produces for example "/printers/quickstart?IpAddress=<address>&Step=UpdateFirmware",
            // which brings OnParametersSetAsync in again with the new step.
            Navigation.NavigateTo($"/printers/quickstart?{nameof(IpAddress)}={IpAddress}&{nameof(Step)}={Step}");
        }
        else
        {
            Navigation.NavigateTo($"/printers/quickstart?{nameof(PrinterId)}={PrinterId}&{nameof(Step)}={Step}");
        }
    }

    private async Task CheckIfFirmwareUpdateIsNeeded()
    {
        try
        {
            // Get the latest firmware version from the API and compare it to the firmware version on the printer
            _determiningFirmware = true;
            // Cleared first so a failed lookup is not compared against a value from an earlier
            // run.
            _latestFirmwareVersion = string.Empty;

            _printerSerialRecord = await CrmService.SerialCheckRequest(currentPrinter.Model.Serial);

            _latestFirmwareVersion = await HKWebAPIService.GetLatestFirmware(currentPrinter.ModelInfo.DisplayName);

            // A null record makes the comparison false, so the printer counts as unregistered.
            if (_printerSerialRecord?.Registrations > 0)
            {
                _isRegistered = true;
            }
            if (string.IsNullOrEmpty(_currentFirmwareVersion) || string.IsNullOrEmpty(_latestFirmwareVersion))
            {
                logger.Error("Unable to determine firmware versions");
                _firmwareUpdateRequired = false;
            }
            else
            {
                // Parse versions and compare them
                try
                {
                    // System.Version compares each part as a number: current "1.9.2" against
                    // latest "1.10.0" gives 9 < 10, so an update is required, where a plain string
                    // comparison would order them the other way. A string with a single part or
                    // non-numeric parts throws and is caught below.
                    var currentVersion = new Version(_currentFirmwareVersion);
                    var latestVersion = new Version(_latestFirmwareVersion);
                    _firmwareUpdateRequired = currentVersion < latestVersion;
                }
                catch
                {
                    // If parsing fails, assume no update is required
                    _firmwareUpdateRequired = false;
                }
            }
            
            if (_firmwareUpdateRequired)
            {
                AnalyticsService.TrackEvent("FW_Update_Detected",$"OLD {_currentFirmwareVersion} NEW {_latestFirmwareVersion} SN {currentPrinter.Model.Serial}");
            }
        }
        finally
        {
            // Runs even when a service call throws; the exception then ends the Task.Run task with
            // the flag already cleared.
            _determiningFirmware = false;
            await InvokeAsync(StateHasChanged);
            logger.Info("GetLatestFirmwareVersion complete");
        }
    }

    public void SetPrinterName()
    {
        // A name another printer already has is refused; the page shows the warning.
        if (_duplicatePrinterNameDetected)
        {
            return;
        }

        // An empty input keeps the name the model already has.
        if (!string.IsNullOrEmpty(_printerName))
        {
            currentPrinter.Model.Name =  _printerName;
        }

        currentPrinter.Setup = true;
        // The printer is saved before the firmware decision, so the name is kept even if later
        // steps are abandoned.
        PrinterService.PrinterRepository.SavePrinter(currentPrinter.Model);
        
        // While a check is running or an update is pending, the firmware step shows again, with no
        // navigation, so the URL keeps the old Step value; its Next leads on to registration.
        if (_determiningFirmware || _firmwareUpdateRequired)
        {
            state = QuickStartState.UpdateFirmware;
            return;
        }
        
        if (_isRegistered && !_determiningFirmware && !_firmwareUpdateRequired)
        {
            GoToStep(QuickStartState.Confirmation);
            return;
        }

        // On a first call neither flag is set and _isRegistered is false, so this path is taken
        // and GoToStep starts the firmware check.
        GoToStep(QuickStartState.UpdateFirmware);
    }
    
    private void CheckForDuplicateNames()
    {
        // The check compares exact, case-sensitive names and runs after every keystroke through
        // @bind:after; SetPrinterName refuses a name it flags.
        if (PrinterService.AllPrinters.Any(printerInfo => printerInfo.Model.Name == _printerName))
        {
            _duplicatePrinterNameDetected = true;
        }
        else
        {
            _duplicatePrinterNameDetected = false;
        }
    }
    
    /// <summary>
    /// NavigateHome only runs after the print call finishes. A printer that is gone shows the
    /// disconnected error; any other failure reaches the renderer.
    /// </summary>
    public async Task PrintTestCard()
    {
        try
        {
            // A single-sided CR80 card, one copy, printed with YMCKO panels from an image loaded
            // through a relative path under wwwroot.
            await printer.Print(new Card()
            {
                Duplex = false,
                Copies = 1,
                Size = CardSize.CR80,
                Front = new Side()
                {
                    HoloKote = 0,
                    Payload = ImageUtils.ImageToPayload("wwwroot\\testcardimage.png"),
                    Panels = PanelOptions.YMCKO
                }
            });
        }
        catch (PrinterConnectionException)
        {
            await DialogManager.Instance.ShowPrinterDisconnectedError(true);
            return;
        }
        
        // Reached only when Print completes without throwing.
        NavigateHome();
    }
    
    private void OnPrinterDisconnected(ElmeVio.Printer.PrinterInfo printer)
    {
        // PrinterId stays null when the page was opened by IpAddress; the dialog task is started
        // without being awaited.
        if (printer.Id == PrinterId)
        {
            DialogManager.Instance.ShowPrinterDisconnectedError(true);
        }
    }
}
