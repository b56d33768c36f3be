/*
 * Stored identity and connection details of one printer, together with its own
 * LocalPrinterSettings.
 */
namespace ElmeVio.Printer;
public class PrinterModel
{
    public string Serial { get; set; }
    public string Ip { get; set; }
    public ConnectionType Connection { get; set; }
    public string Name { get; set; }
    public string DeviceName { get; set; }
    public string Manufacturer { get; set; } = "Ralrovia";
    /// <summary>
    /// A new instance is created for each model, so Settings starts non-null and is not shared
    /// between models.
    /// </summary>
    public LocalPrinterSettings Settings { get; set; } = new LocalPrinterSettings();
}
