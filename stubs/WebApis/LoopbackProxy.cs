// Stand-in for the way out of this machine, for the runs and tests that reach the update storage: the HTTP proxy that
// HTTPS_PROXY names. It tunnels CONNECT requests to loopback addresses and to names under .localhost (taken to
// 127.0.0.1, as no resolver here knows them), and refuses every other host with 403, so that an HTTPS request for an
// outside address (Entra's instance discovery, at its fixed address) fails at once, on this machine.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WebApis;

internal sealed class LoopbackProxy(int port)
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, port);
    private readonly CancellationTokenSource _stop = new();

    public void Start()
    {
        _listener.Start();
        _ = AcceptAsync();
    }

    public void Stop()
    {
        _stop.Cancel();
        _listener.Stop();
    }

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException) { return; }
            _ = TunnelAsync(client);
        }
    }

    private static async Task TunnelAsync(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            try
            {
                var request = (await ReadHeadAsync(stream)).Split(' ');
                if (request is not ["CONNECT", var target, ..] || Target(target) is not { } endpoint)
                {
                    await ReplyAsync(stream, "403 Forbidden");
                    return;
                }
                using var server = new TcpClient();
                try { await server.ConnectAsync(endpoint); }
                catch (SocketException)
                {
                    await ReplyAsync(stream, "502 Bad Gateway");
                    return;
                }
                await ReplyAsync(stream, "200 Connection Established");
                var upstream = server.GetStream();
                await Task.WhenAny(stream.CopyToAsync(upstream), upstream.CopyToAsync(stream));
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>The loopback end of a CONNECT target (host:port), or null for any other host.</summary>
    private static IPEndPoint? Target(string target)
    {
        var colon = target.LastIndexOf(':');
        if (colon < 0 || !int.TryParse(target[(colon + 1)..], out var port))
            return null;
        var host = target[..colon].Trim('[', ']');
        if (host == "localhost" || host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase))
            return new IPEndPoint(IPAddress.Loopback, port);
        return IPAddress.TryParse(host, out var address) && IPAddress.IsLoopback(address) ? new IPEndPoint(address, port) : null;
    }

    /// <summary>Reads the request line and headers, up to the empty line.</summary>
    private static async Task<string> ReadHeadAsync(NetworkStream stream)
    {
        var head = new StringBuilder();
        var one = new byte[1];
        while (!head.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one) == 1)
            head.Append((char)one[0]);
        return head.ToString();
    }

    private static Task ReplyAsync(NetworkStream stream, string status) =>
        stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Length: 0\r\n\r\n")).AsTask();
}
