/*
 * Sends PRN byte arrays to a networked printer over TCP and opens a new connection for each call.
 * SendPrn and SendPrnAndGetResponse use DefaultPort, and SendPrintPrn uses PrintJobPort. Each
 * connect is cancelled after ConnectionTimeout milliseconds. SendPrnAndGetResponse keeps reading
 * until the peer closes or the reply length it expects has arrived. Any failure is rethrown as
 * PrinterConnectionException, and only the original exception's message is kept.
 */
using System.Buffers;
using System.Net.Sockets;
using System.Text;
using MagSharp.PRNs;

namespace MagSharp.Connections;

public class TcpConnection : IConnection
{
    /// <summary>
    /// Milliseconds allowed for the TCP connect. It is static and writable, so a change applies to
    /// every instance. The token goes only to ConnectAsync, so it does not bound writes or reads.
    /// </summary>
    public static int ConnectionTimeout = 1000;

    public const int DefaultPort = 9120;

    public const int PrintJobPort = 9100;

    public const int EventPort = 9140;

    public string Address { get; }

    public TcpConnection(string ipAddress)
    {
        Address = ipAddress;
    }

    public async Task SendPrn(byte[] prn)
    {
        await SendPrnOverPort(prn, DefaultPort);
    }

    public async Task<byte[]> SendPrnAndGetResponse(byte[] prn, int bufferSize = 1024)
    {
        try
        {
            using var client = new TcpClient();
            using var cts = new CancellationTokenSource(ConnectionTimeout);
            await client.ConnectAsync(this.Address, DefaultPort, cts.Token);

            using var networkStream = client.GetStream();
            await networkStream.WriteAsync(prn);

            var buffer = new byte[bufferSize];

            using var memoryStream = new MemoryStream();
            var totalBytesRead = 0;
            // -1 means the expected reply length is not known yet. It is set once, from the bytes
            // that have arrived by the first read.
            var binarySize = -1;

            while (true)
            {
                var bytesRead = await networkStream.ReadAsync(buffer);

                if (bytesRead == 0)
                {
                    break;
                }

                memoryStream.Write(buffer, 0, bytesRead);
                totalBytesRead += bytesRead;

                if (binarySize == -1)
                {
                    var dataBytes = memoryStream.ToArray();
                    // The buffered reply so far is decoded as UTF-8, and the first value from
                    // PrnParser.GetBinarySizes becomes the byte count to wait for.
                    binarySize = PrnParser.GetBinarySizes(
                        System.Text.Encoding.UTF8.GetString(dataBytes))[0];
                }

                // For example, with a 1024-byte buffer and a size of 3000, at least three reads
                // are needed before the loop ends. A zero-byte read ends it sooner.
                if (totalBytesRead < binarySize)
                {
                    continue;
                }

                break;
            }

            return memoryStream.ToArray();
        }
        catch (Exception ex)
        {
            throw new PrinterConnectionException("Failed to send PRN to EthernetPrinter. " + ex.Message);
        }
    }

    public async Task SendPrintPrn(byte[] prn)
    {
        await SendPrnOverPort(prn, PrintJobPort);
    }

    private async Task SendPrnOverPort(byte[] prn, int port = DefaultPort)
    {
        try
        {
            using var client = new TcpClient();
            using var cts = new CancellationTokenSource(ConnectionTimeout);
            await client.ConnectAsync(Address, port, cts.Token);

            using var networkStream = client.GetStream();
            await networkStream.WriteAsync(prn);
        }
        catch (Exception ex)
        {
            throw new PrinterConnectionException("Failed to send PRN to EthernetPrinter. " + ex.Message);
        }
    }
}
