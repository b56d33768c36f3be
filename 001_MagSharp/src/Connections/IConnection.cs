/*
 * Contract for a printer link that sends PRN bytes and can read back a reply.
 */
namespace MagSharp.Connections;

public interface IConnection
{
    string Address { get; }

    Task SendPrn(byte[] prn);

    Task<byte[]> SendPrnAndGetResponse(byte[] prn, int bufferSize = 1024);

    Task SendPrintPrn(byte[] prn);
}
