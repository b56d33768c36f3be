namespace ElmeVio.Printer;
/// <summary>
/// How a printer is reached; stored by number in printers.json and sorted on in this order.
/// </summary>
public enum ConnectionType
{
    USB,
    Ethernet,
    WiFi
}
