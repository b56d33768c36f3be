namespace ElmeVio.Printer;
/// <summary>
/// Status of a connected printer. Header ranks these by number (0 to 2), so keep exactly these
/// three in this order.
/// </summary>
public enum PrinterStatus
{
    Ready,
    Printing,
    Error
}
