/*
 * Mutable holder that joins a printer's stored model, its looked-up model info, its status, a
 * connection flag and a MagSharp handle.
 */
using MagSharp;

namespace ElmeVio.Printer;

public class PrinterInfo
{
    public Guid Id { get; set; }
    public bool Setup { get; set; }
    public PrinterModel Model { get; set; }
    public PrinterModelInfo ModelInfo { get; set; }
    public PrinterStatus PrinterStatus { get; set; }
    public bool IsConnected { get; set; }
    /// <summary>
    /// The type is fully qualified because inside ElmeVio.Printer the bare name Printer would
    /// resolve to the namespace.
    /// </summary>
    public MagSharp.Printer Printer { get; set; }
}
