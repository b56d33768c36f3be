// Stands in for a network card printer: one emulated printer on its own loopback address, speaking
// the PRN protocol on port 9120 (commands, one reply each) and port 9100 (print jobs).

using System.IO.Hashing;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Xml;

namespace PrinterEmulator;

public sealed class EmulatedPrinter : IAsyncDisposable
{
    public const int CommandPort = 9120;
    public const int PrintJobPort = 9100;

    /// <summary>The error an emulator started "in error" shows unless told otherwise.</summary>
    public const string DefaultErrorCode = "03:07";

    private static readonly string[] HoloKoteNames = ["Rings", "Diamonds", "Waves"];

    private readonly object state = new();
    private readonly Dictionary<string, string> settings;
    private readonly List<PrintJob> jobs = new();
    private readonly string? jobsFolder;
    private readonly TextWriter log;
    private readonly CancellationTokenSource stopping = new();
    private readonly List<TcpListener> listeners = new();
    private readonly List<Task> acceptLoops = new();
    private string? error;

    public string Address { get; }
    public string Manufacturer { get; }
    public string ModelName { get; }
    public string SerialNumber { get; }

    /// <summary>The current error as the wire carries it (TAB-separated), or null when there is none.</summary>
    public string? Error
    {
        get { lock (state) return error; }
    }

    /// <summary>The print jobs received so far, oldest first.</summary>
    public IReadOnlyList<PrintJob> Jobs
    {
        get { lock (state) return jobs.ToArray(); }
    }

    /// <param name="address">A loopback address of its own, e.g. 127.0.0.2.</param>
    /// <param name="manufacturer">With modelName, a pair from the app's PrinterModelList.</param>
    /// <param name="wifi">Whether the printer is reached over Wi-Fi (its wifi-ip is its address).</param>
    /// <param name="errorCode">"MAJOR:MINOR" to start in that error, or null.</param>
    /// <param name="jobsFolder">Where each print job is written as JSON, or null.</param>
    /// <param name="log">Where the printer logs what it does; nothing when null.</param>
    public EmulatedPrinter(string address, string manufacturer = "Ralrovia", string modelName = "300",
        bool wifi = false, string? errorCode = null, string? jobsFolder = null, TextWriter? log = null)
    {
        var octets = IPAddress.Parse(address).GetAddressBytes();
        Address = address;
        Manufacturer = manufacturer;
        ModelName = modelName;
        SerialNumber = $"EMU{octets[2]:D3}{octets[3]:D3}";
        this.jobsFolder = jobsFolder;
        this.log = log ?? TextWriter.Null;
        if (errorCode != null)
        {
            error = ErrorText(errorCode);
        }

        var officeSsid = Hex("Office");
        settings = new Dictionary<string, string>
        {
            ["id-manufacturer"] = manufacturer,
            ["id-model-name"] = modelName,
            ["id-printer-serial"] = SerialNumber,
            ["id-version-system"] = "1.10.2",
            ["id-capability-wifi"] = "true",
            ["id-capability-duplex"] = "true",
            ["id-capability-600dpi"] = "false",
            ["id-capability-mag"] = "true",
            ["id-capability-chip"] = "false",
            ["stats-pending-jobs"] = "0",
            ["stats-total-cards"] = "1250",
            ["stats-cards-since-cleaned"] = "85",
            ["stats-total-panels"] = "6200",
            ["clean-overdue"] = "false",
            ["card-position"] = "standby",
            ["dye-ribbon-detected"] = "true",
            ["dye-name"] = "YMCKO",
            ["dye-total-prints"] = "300",
            ["dye-prints-remaining"] = "240",
            ["dye-ymc-panel-length"] = "600",
            ["power-standby-timeout"] = "60",
            ["power-off-timeout"] = "240",
            ["operation-hand-feed"] = "false",
            ["operation-watermark-slots"] = "1,2,3",
            ["ui-language"] = "en_GB",
            ["net-use-dhcp"] = "true",
            ["net-ip"] = address,
            ["net-gateway"] = "127.0.0.1",
            ["net-subnet"] = "255.0.0.0",
            ["net-static-ip"] = address,
            ["net-static-gateway"] = "127.0.0.1",
            ["net-static-subnet"] = "255.0.0.0",
            ["wifi-dongle-connected"] = "true",
            ["wifi-enable"] = wifi ? "true" : "false",
            ["wifi-use-dhcp"] = "true",
            ["wifi-ip"] = wifi ? address : "0.0.0.0",
            ["wifi-gateway"] = wifi ? "127.0.0.1" : "0.0.0.0",
            ["wifi-subnet"] = wifi ? "255.0.0.0" : "0.0.0.0",
            ["wifi-static-ip"] = "0.0.0.0",
            ["wifi-static-gateway"] = "0.0.0.0",
            ["wifi-static-subnet"] = "0.0.0.0",
            ["wifi-network"] = wifi ? officeSsid : "",
            ["wifi-networks-list"] = $"{officeSsid},{Hex("Workshop")}",
            ["wifi-connection-status"] = wifi ? $"{officeSsid},online" : "",
            ["sensor-opto-hopper"] = "false",
            ["sensor-opto-exit"] = "false",
            ["sensor-opto-mid"] = "false",
            ["sensor-opto-flip"] = "false",
            ["sensor-opto-rear"] = "false",
            ["sensor-opto-front"] = "false",
            ["sensor-opto-enc-out"] = "false",
            ["sensor-opto-enc-in"] = "false",
            ["sensor-opto-lid"] = "false",
            ["sensor-adc-dye"] = "512",
            ["sensor-position-dye"] = "120",
            ["sensor-printhead-temperature"] = "32",
        };
    }

    /// <summary>Starts listening on both ports of the address.</summary>
    public void Start()
    {
        foreach (var port in new[] { CommandPort, PrintJobPort })
        {
            var listener = new TcpListener(IPAddress.Parse(Address), port);
            listener.Start();
            listeners.Add(listener);
            acceptLoops.Add(AcceptLoop(listener, port));
        }

        log.WriteLine($"{Address}: {Manufacturer} {ModelName}, serial {SerialNumber}, listening on {CommandPort} and {PrintJobPort}"
            + (error != null ? $", in error {error.Split('\t')[0]}" : ""));
    }

    public async ValueTask DisposeAsync()
    {
        stopping.Cancel();
        foreach (var listener in listeners)
        {
            listener.Stop();
        }

        try
        {
            await Task.WhenAll(acceptLoops);
        }
        catch
        {
            // The loops end by the listeners being stopped.
        }
    }

    /// <summary>Waits until at least count print jobs have arrived, or the timeout passes.</summary>
    public async Task<IReadOnlyList<PrintJob>> WaitForJobs(int count, TimeSpan timeout)
    {
        var until = DateTime.UtcNow + timeout;
        while (Jobs.Count < count && DateTime.UtcNow < until)
        {
            await Task.Delay(20);
        }

        return Jobs;
    }

    private async Task AcceptLoop(TcpListener listener, int port)
    {
        while (!stopping.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(stopping.Token);
            }
            catch
            {
                return;
            }

            // Print jobs are taken one at a time, in the order they arrive, as a printer queues them.
            if (port == PrintJobPort)
                await Serve(client, port);
            else
                _ = Task.Run(() => Serve(client, port));
        }
    }

    private async Task Serve(TcpClient client, int port)
    {
        using (client)
        {
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stopping.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(30));
                var stream = client.GetStream();

                var request = await Request.Read(stream, timeout.Token);
                if (request == null)
                {
                    log.WriteLine($"{Address}:{port}: connection closed before a whole request arrived");
                    return;
                }

                if (!request.ChecksumOk)
                {
                    log.WriteLine($"{Address}:{port}: request {request.Id} has a CRC that does not match");
                }

                if (port == PrintJobPort)
                {
                    ReceiveJob(request);
                    return;
                }

                var reply = Answer(request);
                try
                {
                    await stream.WriteAsync(reply, timeout.Token);
                }
                catch (IOException)
                {
                    // A client that sent without waiting for the reply has already gone.
                }
            }
            catch (Exception ex)
            {
                log.WriteLine($"{Address}:{port}: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    /// <summary>Carries out one command and builds its reply.</summary>
    private byte[] Answer(Request request)
    {
        var command = request.Command;
        lock (state)
        {
            switch (command.Name)
            {
                case "get":
                case "read":
                case "read-many":
                    var values = new List<(string Key, string Value)>();
                    foreach (XmlElement param in command.SelectNodes("param")!)
                    {
                        var key = param.GetAttribute("id");
                        if (key == "error")
                        {
                            values.Add((key, error ?? "0:0\t\t\t\t"));
                        }
                        else if (settings.TryGetValue(key, out var value))
                        {
                            values.Add((key, value));
                        }
                    }

                    return Reply(request.Id, w =>
                    {
                        w.WriteStartElement("get");
                        foreach (var (key, value) in values)
                        {
                            w.WriteStartElement("param");
                            w.WriteAttributeString("id", key);
                            w.WriteString(value);
                            w.WriteEndElement();
                        }
                        w.WriteEndElement();
                    });

                case "set":
                case "set-many":
                    foreach (XmlElement param in command.SelectNodes("param")!)
                    {
                        ApplySetting(param.GetAttribute("id"), param.InnerText);
                    }
                    return Ack(request.Id);

                case "error-clear":
                case "clear-error":
                    log.WriteLine($"{Address}: error-clear {command["action"]?.InnerText}"
                        + (error != null ? $", cleared {error.Split('\t')[0]}" : ", no error to clear"));
                    error = null;
                    return Ack(request.Id);

                case "start-clean-rollers":
                    settings["stats-cards-since-cleaned"] = "0";
                    settings["clean-overdue"] = "false";
                    log.WriteLine($"{Address}: cleaning the rollers");
                    return Ack(request.Id);

                case "test-print":
                    CountCards(1, 5);
                    log.WriteLine($"{Address}: test print {command["test-id"]?.InnerText}");
                    return Ack(request.Id);

                case "get-holokote-preview":
                    var slot = int.Parse(command["slot"]!.InnerText);
                    var full = command["resolution"]?.InnerText == "full-resolution";
                    var (width, height) = full ? (1013, 642) : (64, 40);
                    var name = slot >= 1 && slot <= HoloKoteNames.Length ? HoloKoteNames[slot - 1] : $"Slot {slot}";
                    return Reply(request.Id, w =>
                    {
                        w.WriteStartElement("holokote-preview");
                        w.WriteElementString("slot", slot.ToString());
                        w.WriteElementString("key", name);
                        w.WriteElementString("width", width.ToString());
                        w.WriteElementString("height", height.ToString());
                        w.WriteElementString("bits-per-pixel", "24");
                        w.WriteElementString("resolution", full ? "full-resolution" : "thumbnail");
                        w.WriteEndElement();
                    }, HoloKoteImage.Bitmap(slot, width, height));

                default:
                    log.WriteLine($"{Address}: {command.Name} acknowledged, nothing to do");
                    return Ack(request.Id);
            }
        }
    }

    /// <summary>Applies a set; joining a Wi-Fi network ("hexssid,hexpassword") brings the link online.</summary>
    private void ApplySetting(string key, string value)
    {
        settings[key] = value;
        log.WriteLine($"{Address}: set {key} = {value}");

        if (key == "wifi-network" && value.Length > 0)
        {
            var ssid = value.Split(',')[0];
            settings["wifi-enable"] = "true";
            settings["wifi-connection-status"] = $"{ssid},online";
            settings["wifi-ip"] = Address;
            settings["wifi-gateway"] = "127.0.0.1";
            settings["wifi-subnet"] = "255.0.0.0";
        }
    }

    private void CountCards(int cards, int panelsPerCard)
    {
        settings["stats-total-cards"] = (int.Parse(settings["stats-total-cards"]) + cards).ToString();
        settings["stats-cards-since-cleaned"] = (int.Parse(settings["stats-cards-since-cleaned"]) + cards).ToString();
        settings["stats-total-panels"] = (int.Parse(settings["stats-total-panels"]) + cards * panelsPerCard).ToString();
        settings["dye-prints-remaining"] = Math.Max(0, int.Parse(settings["dye-prints-remaining"]) - cards).ToString();
    }

    private void ReceiveJob(Request request)
    {
        PrintJob job;
        lock (state)
        {
            job = PrintJob.Decode(jobs.Count + 1, request);
            jobs.Add(job);
            CountCards(job.Copies, job.Sides.Sum(s => s.Panels.Length));
        }

        log.WriteLine($"{Address}: {job}");
        if (jobsFolder != null)
        {
            Directory.CreateDirectory(jobsFolder);
            File.WriteAllText(Path.Combine(jobsFolder, $"{Address}-job-{job.Number:D4}.json"),
                JsonSerializer.Serialize(job, new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    private byte[] Ack(string id) => Reply(id, w =>
    {
        w.WriteStartElement("ack");
        w.WriteEndElement();
    });

    /// <summary>
    /// A reply: XML, 0x00, the binary section, a CRC32. With a binary section, binary-size counts
    /// the whole reply, which is how far the client reads; without one it is 0.
    /// </summary>
    private byte[] Reply(string id, Action<XmlWriter> body, byte[]? binary = null)
    {
        var binarySize = 0;
        byte[] xml;
        while (true)
        {
            xml = ReplyXml(id, binarySize, body);
            var total = binary == null ? 0 : xml.Length + 1 + binary.Length + 4;
            if (total == binarySize)
            {
                break;
            }

            binarySize = total;
        }

        var reply = new byte[xml.Length + 1 + (binary?.Length ?? 0) + 4];
        xml.CopyTo(reply, 0);
        binary?.CopyTo(reply, xml.Length + 1);
        Crc32.Hash(reply.AsSpan(0, reply.Length - 4), reply.AsSpan(reply.Length - 4));
        return reply;
    }

    private byte[] ReplyXml(string id, int binarySize, Action<XmlWriter> body)
    {
        var xmlSettings = new XmlWriterSettings
        {
            Encoding = new UTF8Encoding(false),
            Indent = true,
            IndentChars = "\t",
            NewLineChars = "\n",
        };

        using var ms = new MemoryStream();
        using (var w = XmlWriter.Create(ms, xmlSettings))
        {
            w.WriteStartDocument();
            w.WriteStartElement("prn");
            w.WriteElementString("id", id);
            w.WriteElementString("binary-size", binarySize.ToString());
            w.WriteElementString("time", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString());
            if (error != null)
            {
                w.WriteElementString("error", error);
            }

            body(w);
            w.WriteEndElement();
            w.WriteEndDocument();
        }

        return ms.ToArray();
    }

    /// <summary>"MAJOR:MINOR" as the error text: code, unused, message, retry allowed, cancel allowed.</summary>
    private static string ErrorText(string code)
    {
        var message = code == DefaultErrorCode ? "Card jam" : "Printer error";
        return $"{code}\t\t{message}\tretry\tcancel";
    }

    private static string Hex(string text) => Convert.ToHexString(Encoding.UTF8.GetBytes(text)).ToLowerInvariant();
}
