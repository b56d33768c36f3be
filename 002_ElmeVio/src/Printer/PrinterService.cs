/*
 * Tracks every known printer, whether found over USB, saved in printers.json or reachable at a
 * saved network address, and raises callbacks when printers connect, disconnect or a scan ends.
 * The constructor records itself as Instance, fills AllPrinters from the saved file and starts a
 * background loop that runs RefreshAllPrinters until WaitForPollingToFinish clears isPolling. Each
 * pass builds a new list, carries over each printer's Id by matching serial and connection type,
 * compares connection state with the previous list to choose callbacks, and then replaces
 * AllPrinters with a sorted list.
 */
using log4net;
using MagSharp;
using MagSharp.Connections;
using MagSharp.Models.Responses;
using MagSharp.Scanning;

namespace ElmeVio.Printer;

public class PrinterService
{
    private static readonly ILog logger = LogManager.GetLogger(typeof(PrinterService));
    /// <summary>
    /// Holds whichever service was constructed last; it is null until the first PrinterService is
    /// constructed.
    /// </summary>
    public static PrinterService Instance { get; private set; } = null!;

    private bool isPolling = true;
    private bool finishedPolling = false;
    /// <summary>
    /// Holds the pass in progress so the loop never starts a second one alongside it; it starts as
    /// a completed task so the first iteration starts a pass straight away.
    /// </summary>
    private Task refreshing = Task.CompletedTask;

    public Action<List<PrinterInfo>>? PrinterScanComplete { get; set; } = null;
    public Action<PrinterInfo>? PrinterConnected { get; set; } = null;
    public Action<PrinterInfo>? PrinterDisconnected { get; set; } = null;

    public List<PrinterInfo> AllPrinters { get; private set; }
    /// <summary>
    /// A new filtered list is built on each access.
    /// </summary>
    public List<PrinterInfo> ConnectedAndSetupPrinters => [.. AllPrinters.Where(p => p.IsConnected && p.Setup)];

    public PrinterRepository PrinterRepository { get; } = new PrinterRepository();

    public PrinterService()
    {
        Instance = this;
        // Scales the concurrent network scan limit with core count and caps it: 4 cores give 512,
        // while 16 cores would give 2048 and are capped to 1024.
        NetworkScanner.MaxConcurrentNetworkScans = Math.Min(Environment.ProcessorCount * 128, 1024);

        // Saved models get fresh Ids here; a read error in GetAllPrintersFromFile throws out of
        // the constructor.
        AllPrinters = [.. PrinterRepository.GetAllPrintersFromFile().Select(p => new PrinterInfo
        {
            Model = p,
            ModelInfo = PrinterModelInfo.GetPrinterModelInfo(p.Manufacturer, p.DeviceName),
            Id = Guid.NewGuid()
        })];

        // The loop runs on the thread pool, and the constructor returns without awaiting it.
        Task.Run(PollingLoop);
    }

    public async Task<PrinterInfo> CreatePrinterInfo(MagSharp.Printer printer)
    {
        var modelInfo = PrinterModelInfo.GetPrinterModelInfo(printer.Manufacturer, printer.ModelName);
        var name = modelInfo.DisplayName;
        if (string.IsNullOrEmpty(name))
            name = printer.ModelName;

        // Failures here propagate; CreatePrinterInfoList turns them into a skipped device, and
        // RefreshAllPrinters into a saved entry with an unknown model.
        var response = await printer.ReadMany("stats-pending-jobs", "wifi-ip");
        var connection = ConnectionType.USB;
        // A non-TCP connection is USB. A TCP connection is Ethernet unless its address equals the
        // wifi-ip the device reports, in which case it is WiFi.
        if (printer.Connection is TcpConnection)
        {
            connection = ConnectionType.Ethernet;
            if (printer.Connection.Address == response.Get("wifi-ip"))
                connection = ConnectionType.WiFi;
        }
        
        var status = PrinterStatus.Ready;
        // A nonzero major error code wins over pending jobs; with a major code of 0 and 3 pending
        // jobs the status is Printing.
        if (printer.Error.MajorCode != 0)
            status = PrinterStatus.Error;
        else if (response.Get<int>("stats-pending-jobs") > 0)
            status = PrinterStatus.Printing;

        return new PrinterInfo
        {
            Model = new PrinterModel
            {
                Manufacturer = printer.Manufacturer,
                DeviceName = printer.ModelName,
                Name = name,
                Connection = connection,
                Ip = printer.Connection.Address,
                Serial = printer.SerialNumber,
            },
            ModelInfo = modelInfo,
            PrinterStatus = status,
            IsConnected = true,
            Printer = printer,
            Id = Guid.NewGuid()
        };
    }
    
    public async Task WaitForPollingToFinish()
    {
        // The loop looks at the flag only between waits, so it can take about 11 seconds to stop.
        // A pass still running is not awaited and may finish after this method returns.
        isPolling = false;
        while (!finishedPolling)
            await Task.Delay(100);
    }

    public async Task<List<PrinterInfo>> FindUsbPrinters()
    {
        var devices = await UsbScanner.GetUsbDevices();
        return await CreatePrinterInfoList(devices);
    }
    
    public async Task<List<PrinterInfo>> FindNetworkPrinters()
    {
        var devices = await NetworkScanner.GetNetworkDevices();
        return await CreatePrinterInfoList(devices);
    }

    public async Task ReconnectPrinters()
    {
        // For each saved printer that a fresh network scan finds by serial and that also has an
        // entry in AllPrinters, the entry takes the new address and device connection, is marked
        // connected and is saved again. Saved printers not found are skipped.
        var savedPrinters = PrinterRepository.GetAllPrintersFromFile();
        var networkPrinters = await FindNetworkPrinters();

        foreach (var saved in savedPrinters)
        {
            var network = networkPrinters.FirstOrDefault(p => p.Model.Serial == saved.Serial);
            if (network == null)
                continue;

            var printer = AllPrinters.FirstOrDefault(p => p.Model.Serial == saved.Serial);
            if (printer == null)
                continue;

            printer.Model.Ip = network.Model.Ip;
            printer.Printer = network.Printer;
            printer.IsConnected = true;
            PrinterRepository.SavePrinter(printer.Model);
        }
    }
    
    private async Task PollingLoop()
    {
        while (isPolling)
        {
            // A pass gets at most 10 seconds before the loop moves on; an unfinished pass keeps
            // running, and no new pass starts until it has finished.
            if (refreshing.IsCompleted)
                refreshing = RefreshAllPrinters();
            await Task.WhenAny(refreshing, Task.Delay(TimeSpan.FromSeconds(10)));
            // Worked example: a pass that starts at 0s and takes 15s is waited on until 10s, the
            // loop pauses until 11s, waits again until the pass ends at 15s, and the next pass
            // starts at 16s.
            await Task.Delay(TimeSpan.FromSeconds(1));
        }
        // Lets WaitForPollingToFinish return.
        finishedPolling = true;
    }

    private async Task RefreshAllPrinters()
    {
        logger.Info("Scanning for all printers...");
        
        var allPrinters = new List<PrinterInfo>();
        
        // The list from before this pass is kept for the connect and disconnect comparison below.
        var previousPrinters = AllPrinters;
        
        // If this read throws, the pass ends as a faulted task; Task.WhenAny does not rethrow it,
        // so the loop keeps going and starts a new pass next time round.
        var savedPrinters = PrinterRepository.GetAllPrintersFromFile();
        var usbPrinters = await FindUsbPrinters();
        
        foreach(var usbPrinter in usbPrinters)
        {
            // A USB device is tied to its saved entry by serial alone and takes that entry's name
            // and settings.
            var savedPrinter = savedPrinters.Find(p => p.Serial == usbPrinter.Model.Serial);
            if (savedPrinter != null)
            {
                usbPrinter.Setup = true;
                usbPrinter.Model.Name = savedPrinter.Name;
                usbPrinter.Model.Settings = savedPrinter.Settings;
            }
        }
        
        allPrinters.AddRange(usbPrinters);
        
        // Every non-USB saved printer's address is checked in parallel. A printer that answers and
        // can be read gives live info carrying the saved name and settings; one that does not
        // answer gives the saved model with no live device.
        var availableNetworkPrinters = await Task.WhenAll(savedPrinters
            .Where(p => p.Connection != ConnectionType.USB)
            .Select(async p =>
            {
                var printer = await NetworkScanner.CheckAddress(p.Ip);
                if (printer != null)
                {
                    PrinterInfo info;
                    try {
                        info = await CreatePrinterInfo(printer);
                    } catch {
                        // If the printer answers but its details can't be read, the saved model is
                        // returned as set up but not connected, with an unknown model.
                        return new PrinterInfo
                        {
                            Setup = true,
                            Model = p,
                            ModelInfo = PrinterModelInfo.Unknown
                        };
                    }
                    info.Setup = true;
                    info.Model.Name = p.Name;
                    info.Model.Settings = p.Settings;
                    return info;
                }

                var modelInfo = PrinterModelInfo.GetPrinterModelInfo(p.Manufacturer, p.DeviceName);
                return new PrinterInfo
                {
                    Setup = true,
                    Model = p,
                    ModelInfo = modelInfo
                };
            }));
        
        allPrinters.AddRange(availableNetworkPrinters);
        
        // Covers saved printers that have no entry with the same serial and connection type, such
        // as a saved USB printer that is unplugged, or a saved Ethernet printer that now reports
        // WiFi and so appears twice.
        var noLongerAvailableSavedPrinters = savedPrinters
            .Where(p => allPrinters.All(x => x.Model.Serial != p.Serial || x.Model.Connection != p.Connection));
        
        foreach (var printer in noLongerAvailableSavedPrinters)
        {
            allPrinters.Add(new PrinterInfo
            {
                Setup = true,
                Model = printer,
                ModelInfo = PrinterModelInfo.GetPrinterModelInfo(printer.Manufacturer, printer.DeviceName)
            });
        }
        
        foreach (var printer in allPrinters)
        {
            // Matching on serial plus connection type keeps an entry's Id stable from one pass to
            // the next.
            var previousPrinter = previousPrinters.Find(p => p.Model.Serial == printer.Model.Serial && p.Model.Connection == printer.Model.Connection);
            
            if (previousPrinter != null)
            {
                printer.Id = previousPrinter.Id;

                if (previousPrinter.IsConnected && !printer.IsConnected)
                {
                    PrinterDisconnected?.Invoke(printer);
                }
                else if (!previousPrinter.IsConnected && printer.IsConnected)
                {
                    PrinterConnected?.Invoke(printer);
                }
            }
            else
            {
                // Any key not in the previous list raises PrinterConnected, even for an entry that
                // is not connected.
                PrinterConnected?.Invoke(printer);
            }
        }
        
        // Previous entries whose serial and connection type are gone raise PrinterDisconnected
        // with the previous object.
        var disconnectedPrinters = previousPrinters
            .Where(p => allPrinters.TrueForAll(x => p.Model.Serial != x.Model.Serial || p.Model.Connection != x.Model.Connection));
        
        foreach (var printer in disconnectedPrinters)
        {
            PrinterDisconnected?.Invoke(printer);
        }
     
        // Sorted with connected printers first, then set-up ones, then by connection type order,
        // then by model name.
        AllPrinters = [.. (
            from p in allPrinters 
            orderby p.IsConnected descending, p.Setup descending, p.Model.Connection, p.ModelInfo.ModelName 
            select p
        )];
        
        PrinterScanComplete?.Invoke(AllPrinters);
    }
    
    private async Task<List<PrinterInfo>> CreatePrinterInfoList(List<MagSharp.Printer> printers)
    {
        var tasks = printers
            .Select(async p =>
            {
                // Devices whose manufacturer and model PrinterModelInfo does not know, and devices
                // whose details cannot be read, both become null and are dropped below; an empty
                // input gives an empty list.
                if (!PrinterModelInfo.Exists(p.Manufacturer, p.ModelName))
                    return null;

                try
                {
                    return await CreatePrinterInfo(p);
                }
                catch
                {
                    return null;
                }
            })
            .ToList();

        var results = await Task.WhenAll(tasks);
        return [.. results.Where(p => p != null).Cast<PrinterInfo>()];
    }
}
