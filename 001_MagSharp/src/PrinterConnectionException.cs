namespace MagSharp;

/// <summary>
/// Thrown when a PRN cannot be sent to, or answered by, a printer connection.
/// </summary>
public class PrinterConnectionException(string message) : Exception(message)
{
}
