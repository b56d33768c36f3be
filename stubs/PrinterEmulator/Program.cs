// Stands in for network card printers: starts one emulated printer per --printer address and runs
// until Ctrl+C or SIGTERM.

using System.Net;
using System.Runtime.InteropServices;
using PrinterEmulator;

const string Usage = """
    PrinterEmulator [--printer ADDRESS[:wifi]]... [--model ADDRESS=MANUFACTURER/MODEL]...
                    [--error ADDRESS[=MAJOR:MINOR]]... [--jobs FOLDER]
      --printer  an emulated printer on ADDRESS (127.x.x.x), ports 9120 and 9100; ":wifi" makes its
                 Wi-Fi address its own, so the app sees it connected over Wi-Fi. Default: 127.0.0.2.
      --model    its identity, a pair from PrinterModelList (default: Ralrovia 300, E+, Rio Pro 360,
                 Pronto 100 in turn).
      --error    start that printer in an error (default 03:07, card jam); error-clear clears it.
      --jobs     write each print job received as FOLDER/ADDRESS-job-NNNN.json.
    """;

string[] defaultModels = ["Ralrovia/300", "Ralrovia/E+", "Ralrovia/Rio Pro 360", "Ralrovia/Pronto 100"];
var printers = new List<(string Address, bool Wifi)>();
var models = new Dictionary<string, string>();
var errors = new Dictionary<string, string>();
string? jobsFolder = null;

for (var i = 0; i < args.Length; i++)
{
    var value = i + 1 < args.Length ? args[i + 1] : null;
    switch (args[i])
    {
        case "--printer" when value != null:
            var parts = value.Split(':');
            printers.Add((parts[0], parts.Length > 1 && parts[1] == "wifi"));
            i++;
            break;
        case "--model" when value != null && value.Contains('=') && value.Contains('/'):
            models[value[..value.IndexOf('=')]] = value[(value.IndexOf('=') + 1)..];
            i++;
            break;
        case "--error" when value != null:
            var error = value.Split('=');
            errors[error[0]] = error.Length > 1 ? error[1] : EmulatedPrinter.DefaultErrorCode;
            i++;
            break;
        case "--jobs" when value != null:
            jobsFolder = value;
            i++;
            break;
        default:
            Console.Error.WriteLine(Usage);
            return args[i] is "--help" or "-h" ? 0 : 2;
    }
}

if (printers.Count == 0)
{
    printers.Add(("127.0.0.2", false));
}

var emulators = new List<EmulatedPrinter>();
foreach (var (address, wifi) in printers)
{
    // Only loopback addresses are accepted, so every emulated printer is reachable from this
    // machine alone, unlike real network card printers, which sit on the local network.
    if (!IPAddress.TryParse(address, out var ip) || !IPAddress.IsLoopback(ip))
    {
        Console.Error.WriteLine($"{address}: emulated printers live on loopback addresses (127.x.x.x) only.");
        return 2;
    }

    var model = models.GetValueOrDefault(address, defaultModels[emulators.Count % defaultModels.Length]).Split('/', 2);
    var emulator = new EmulatedPrinter(address, model[0], model[1], wifi, errors.GetValueOrDefault(address),
        jobsFolder, Console.Out);
    emulator.Start();
    emulators.Add(emulator);
}

var stop = new TaskCompletionSource();
using var onInterrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.TrySetResult(); });
using var onTerminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.TrySetResult(); });
await stop.Task;

foreach (var emulator in emulators)
{
    await emulator.DisposeAsync();
}

return 0;
