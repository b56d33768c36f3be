/*
 * Keeps saved printers as an indented JSON list in printers.json under the local application data
 * directory, with an in-memory cache in printerModels. Save and delete reload the file, change the
 * list and rewrite the whole file while holding printerLock. Lookups read the cache and reload it
 * only when asked. GetAllPrintersFromFile reads straight from disk without touching the cache.
 * File and JSON errors are logged and rethrown wrapped in a plain Exception.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using log4net;
using ElmeVio.Data;

namespace ElmeVio.Printer;

public class PrinterRepository
{
    private static readonly ILog logger = LogManager.GetLogger(typeof(PrinterRepository));
    /// <summary>
    /// The path is recomputed on each access rather than stored.
    /// </summary>
    public static string PrintersFilePath => Constants.GetLocalApplicationDataDirectory("printers.json");
    /// <summary>
    /// The lock statement is re-entrant on one thread, so RefreshFromFile taking printerLock inside
    /// a save or delete that already holds it does not deadlock.
    /// </summary>
    private readonly object printerLock = new();
    /// <summary>
    /// Starts empty, and the constructor never fills it, so a lookup without refreshFromFile
    /// returns null until something has loaded the file.
    /// </summary>
    private List<PrinterModel> printerModels = [];
    private JsonSerializerOptions jsonSerializerOptions = new() { WriteIndented = true, };

    [SuppressMessage("Reliability", "CA2201:Do not raise reserved exception types")]
    public bool DeletePrinter(PrinterModel printer)
    {
        try
        {
            lock (printerLock)
            {
                // Reload before matching so a printer saved by another caller since the last read
                // is still found and the rewrite does not drop it; under the lock, so no save
                // runs between the reload and the write.
                RefreshFromFile();

                // A match needs both serial and device name. A saved entry with serial X and
                // device D1 is not removed by a delete for serial X and device D2, although
                // SavePrinter would replace it, because saving matches on serial alone.
                var index = printerModels.FindIndex(item => item.Serial == printer.Serial && item.DeviceName == printer.DeviceName);

                if (index >= 0)
                {
                    printerModels.RemoveAt(index);
                    var updatedJson = JsonSerializer.Serialize(printerModels, jsonSerializerOptions);
                    // The whole remaining list is written back, replacing the file's previous
                    // contents.
                    File.WriteAllText(PrintersFilePath, updatedJson);
                }
                else
                {
                    logger.Warn($"Printer with serial number {printer.Serial} and device name {printer.DeviceName} not found in the printer.json file.");
                    return false;
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            logger.Error($"An error occurred when deleting the printer with serial number {printer.Serial} from the printer.json file", ex);
            // The wrapper carries the original exception as InnerException and reuses its message.
            throw new Exception(ex.Message, ex);
        }
    }

    [SuppressMessage("Reliability", "CA2201:Do not raise reserved exception types")]
    public List<PrinterModel> GetAllPrintersFromFile()
    {
        try
        {
            // A missing file or an empty one counts as no printers; without the empty check,
            // JsonSerializer would throw on the empty text that CreateFile writes.
            if (!File.Exists(PrintersFilePath))
                return [];

            var fileContents = File.ReadAllText(PrintersFilePath);
            if (string.IsNullOrEmpty(fileContents))
                return [];

            var printers = JsonSerializer.Deserialize<List<PrinterModel>>(fileContents);
            // A file containing JSON null deserialises to null, which is turned into an empty
            // list.
            return printers ?? [];
        }
        catch (Exception ex)
        {
            logger.Error("An error occurred when retrieving all printers from the printer.json file", ex);
            throw new Exception(ex.Message, ex);
        }
    }

    /// <summary>
    /// Returns the first cached entry matching both keys. With refreshFromFile set, the cache is
    /// reloaded first, and any read error then throws from here.
    /// </summary>
    public PrinterModel? GetPrinterBySerialAndDeviceName(string serial, string deviceName, bool refreshFromFile = false)
    {
        if (refreshFromFile)
        {
            RefreshFromFile();
        }
        return printerModels.FirstOrDefault(item => item.Serial == serial && item.DeviceName == deviceName);
    }
    
    /// <summary>
    /// SavePrinter calls this without a refresh because it has just reloaded under the lock.
    /// </summary>
    public PrinterModel? GetPrinterBySerial(string serial, bool refreshFromFile = false)
    {
        if (refreshFromFile)
        {
            RefreshFromFile();
        }
        return printerModels.FirstOrDefault(item => item.Serial == serial);
    }

    public PrinterModel? GetPrinterByDeviceName(string theDeviceName, bool refreshFromFile = false)
    {
        if (refreshFromFile)
        {
            RefreshFromFile();
        }
        return printerModels.FirstOrDefault(item => item.DeviceName == theDeviceName);
    }

    public PrinterModel? GetPrinterByName(string theName, bool refreshFromFile = false)
    {
        if (refreshFromFile)
        {
            RefreshFromFile();
        }
        return printerModels.FirstOrDefault(item => item.Name == theName);
    }

    [SuppressMessage("Reliability", "CA2201:Do not raise reserved exception types")]
    public bool SavePrinter(PrinterModel incomingPrinter)
    {
        try
        {
            // The whole read, change and write is one step under the lock, so a save or delete
            // running at the same time cannot reload the file between this change and its write.
            lock (printerLock)
            {
                RefreshFromFile();

                // Matching on serial alone means an incoming printer replaces any saved entry with
                // that serial, whatever its device name or connection.
                var dbPrinterWithSerialNumber = GetPrinterBySerial(incomingPrinter.Serial);

                if (dbPrinterWithSerialNumber != null)
                {
                    printerModels.Remove(dbPrinterWithSerialNumber);
                    // The replacement goes to the end of the list, so a saved printer moves to the
                    // end of the file each time it is saved.
                    printerModels.Add(incomingPrinter);
                }
                else
                {
                    printerModels.Add(incomingPrinter);
                }

                var updatedJson = JsonSerializer.Serialize(printerModels, jsonSerializerOptions);
                File.WriteAllText(PrintersFilePath, updatedJson);
            }
        }
        catch (Exception ex)
        {
            logger.Error("An error occurred when saving a printer to the printers.json file", ex);
            throw new Exception(ex.Message, ex);
        }
        
        // Reached only when nothing threw, so every failure surfaces as an exception rather than
        // false.
        return true;
    }

    [SuppressMessage("Reliability", "CA2201:Do not raise reserved exception types")]
    public bool CreateFile()
    {
        // An existing file is left untouched, contents included.
        if (File.Exists(PrintersFilePath))
            return true;
        
        try
        {
            if (PrintersFilePath is null)
                return false;
            
            // Creates any missing folders on the way to the file before it is written.
            Directory.CreateDirectory(Path.GetDirectoryName(PrintersFilePath) ?? string.Empty);
            // Writes empty text, which GetAllPrintersFromFile reads as an empty list.
            File.WriteAllText(PrintersFilePath, string.Empty);
            return true;
        }
        catch (Exception ex)
        {
            logger.Error("An error occurred when creating the printers.json file", ex);
            throw new Exception(ex.Message, ex);
        }
    }
    
    private void RefreshFromFile()
    {
        // The file is read before the lock is taken, and only the swap of the list reference
        // happens under it; if the read throws, the old cache stays in place.
        var printers = GetAllPrintersFromFile();
        lock (printerLock)
        {
            printerModels = printers;
        }
    }
}
