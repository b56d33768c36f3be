using System.Net.NetworkInformation;
using System.Net.Sockets;
using MagSharp.Connections;

namespace MagSharp.Scanning;

/// <summary>
/// Finds printers on the command port of every address in the subnets to scan.
/// </summary>
public static class NetworkScanner
{
    /// <summary>
    /// Names the /24 subnets to scan instead of the machine's interfaces, as their first three
    /// octets, comma-separated; for example "127.0.0" or "192.168.1,10.0.0".
    /// </summary>
    public const string ScanSubnetVariable = "MAGSHARP_SCAN_SUBNET";

    /// <summary>
    /// How long one address may take to connect and answer the identity read.
    /// </summary>
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromMilliseconds(1500);

    public static int MaxConcurrentNetworkScans { get; set; } = 256;

    /// <summary>
    /// An initialized printer at the address, or null when nothing there answers as a printer.
    /// Never throws.
    /// </summary>
    public static async Task<Printer?> CheckAddress(string address)
    {
        try
        {
            var printer = new Printer(new TcpConnection(address));
            await printer.Initialize().WaitAsync(ProbeTimeout);
            return printer;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Every printer in the subnets to scan, probing at most MaxConcurrentNetworkScans addresses
    /// at once.
    /// </summary>
    public static async Task<List<Printer>> GetNetworkDevices()
    {
        using var gate = new SemaphoreSlim(Math.Max(1, MaxConcurrentNetworkScans));

        var probes = GetSubnets()
            .SelectMany(subnet => Enumerable.Range(1, 254).Select(host => $"{subnet}.{host}"))
            // On the thread pool, so that the caller's synchronization context (a UI thread) does
            // not have to run every probe's continuations and push them past the probe timeout.
            .Select(address => Task.Run(async () =>
            {
                await gate.WaitAsync();
                try
                {
                    return await CheckAddress(address);
                }
                finally
                {
                    gate.Release();
                }
            }));

        return (await Task.WhenAll(probes)).OfType<Printer>().ToList();
    }

    /// <summary>
    /// The subnets the variable names, else the /24 of each IPv4 address of every up, non-loopback
    /// interface.
    /// </summary>
    private static List<string> GetSubnets()
    {
        var setting = Environment.GetEnvironmentVariable(ScanSubnetVariable);
        if (!string.IsNullOrWhiteSpace(setting))
        {
            return setting.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Distinct()
                .ToList();
        }

        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
            .Select(a => string.Join('.', a.Address.GetAddressBytes().Take(3)))
            .Distinct()
            .ToList();
    }
}
