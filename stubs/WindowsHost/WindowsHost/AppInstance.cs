// Stands in for the Windows App SDK's Microsoft.Windows.AppLifecycle: AppInstance and its activation
// arguments. The instances of the program on this machine are kept in a small file under the program's
// data folder, <LocalApplicationData>/<entry assembly name>/AppInstances.json (each registered key with its
// process id and start time; entries of dead processes are ignored). An instance that listens for activations opens a loopback port and writes it beside its
// entry; RedirectActivationToAsync sends the activation there and returns once the target has raised
// its Activated event.

using System.Diagnostics;
using System.Reflection;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Windows.Foundation;

namespace Microsoft.Windows.AppLifecycle
{
    public enum ExtendedActivationKind
    {
        Launch = 0,
    }

    public sealed class AppActivationArguments
    {
        public ExtendedActivationKind Kind { get; init; }

        /// <summary>For a launch, the command-line arguments of the launched process.</summary>
        public string[] Data { get; init; } = [];
    }

    public sealed class AppInstance
    {
        private sealed record Entry(string Key, uint ProcessId, long StartTime, int Port);

        private static readonly string RegistryPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            Assembly.GetEntryAssembly()?.GetName().Name ?? Process.GetCurrentProcess().ProcessName,
            "AppInstances.json");

        private static readonly AppInstance current = new(string.Empty, (uint)Environment.ProcessId);
        private static TcpListener? listener;
        private EventHandler<AppActivationArguments>? activated;

        private AppInstance(string key, uint processId)
        {
            Key = key;
            ProcessId = processId;
        }

        /// <summary>Raised in this process when another instance redirects its activation here.</summary>
        public event EventHandler<AppActivationArguments>? Activated
        {
            add
            {
                activated += value;
                StartListening();
            }
            remove => activated -= value;
        }

        public string Key { get; private set; }

        public uint ProcessId { get; }

        public bool IsCurrent => ProcessId == Environment.ProcessId;

        public static AppInstance FindOrRegisterForKey(string key)
        {
            AppInstance? found = null;
            Update(entries =>
            {
                var owner = entries.FirstOrDefault(e => e.Key == key);
                if (owner != null && owner.ProcessId != current.ProcessId)
                {
                    found = new AppInstance(owner.Key, owner.ProcessId);
                    return;
                }
                // An instance holds one key: registering another replaces it.
                entries.RemoveAll(e => e.ProcessId == current.ProcessId);
                entries.Add(new Entry(key, current.ProcessId, StartTimeOf(Process.GetCurrentProcess()), ListeningPort()));
                current.Key = key;
            });
            return found ?? current;
        }

        public static AppInstance GetCurrent() => current;

        public static IList<AppInstance> GetInstances() =>
            Update(null).Select(e => e.ProcessId == current.ProcessId ? current : new AppInstance(e.Key, e.ProcessId)).ToList();

        public AppActivationArguments GetActivatedEventArgs() =>
            new() { Kind = ExtendedActivationKind.Launch, Data = Environment.GetCommandLineArgs() };

        public IAsyncAction RedirectActivationToAsync(AppActivationArguments args) =>
            new AsyncAction(Task.Run(() => Redirect(args)));

        public void UnregisterKey()
        {
            Update(entries => entries.RemoveAll(e => e.ProcessId == ProcessId));
            if (IsCurrent)
            {
                Key = string.Empty;
            }
        }

        private void Redirect(AppActivationArguments args)
        {
            // The target writes its port once it listens (right after it registers its key).
            var deadline = DateTime.UtcNow.AddSeconds(30);
            int port;
            while ((port = Update(null).FirstOrDefault(e => e.ProcessId == ProcessId)?.Port ?? 0) == 0)
            {
                if (DateTime.UtcNow > deadline)
                {
                    throw new TimeoutException($"The instance with key '{Key}' does not take activations.");
                }
                Thread.Sleep(100);
            }

            using var client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            using var stream = client.GetStream();
            using var writer = new StreamWriter(stream) { AutoFlush = true };
            using var reader = new StreamReader(stream);
            writer.WriteLine(JsonSerializer.Serialize(args));
            // The reply comes after the target's Activated handlers have returned.
            if (reader.ReadLine() == null)
            {
                throw new IOException($"The instance with key '{Key}' closed before taking the activation.");
            }
        }

        private static void StartListening()
        {
            lock (current)
            {
                if (listener != null)
                {
                    return;
                }
                listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
            }
            var port = ListeningPort();
            Update(entries =>
            {
                var i = entries.FindIndex(e => e.ProcessId == current.ProcessId);
                if (i >= 0)
                {
                    entries[i] = entries[i] with { Port = port };
                }
            });
            new Thread(Listen) { IsBackground = true, Name = "AppInstance activations" }.Start();
        }

        private static void Listen()
        {
            while (true)
            {
                using var client = listener!.AcceptTcpClient();
                using var stream = client.GetStream();
                using var reader = new StreamReader(stream);
                using var writer = new StreamWriter(stream) { AutoFlush = true };
                var line = reader.ReadLine();
                if (line == null)
                {
                    continue;
                }
                var args = JsonSerializer.Deserialize<AppActivationArguments>(line)!;
                current.activated?.Invoke(current, args);
                writer.WriteLine("activated");
            }
        }

        private static int ListeningPort() => listener == null ? 0 : ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>
        /// Reads the registry file under an exclusive lock, drops the entries of processes that have
        /// ended, applies the change (if any) and writes it back. Returns the live entries.
        /// </summary>
        private static List<Entry> Update(Action<List<Entry>>? change)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(RegistryPath)!);
            while (true)
            {
                try
                {
                    using var file = new FileStream(RegistryPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    var entries = file.Length == 0 ? [] : JsonSerializer.Deserialize<List<Entry>>(file)!;
                    entries.RemoveAll(e => !IsAlive(e));
                    change?.Invoke(entries);
                    file.SetLength(0);
                    JsonSerializer.Serialize(file, entries);
                    return entries;
                }
                catch (IOException) when (File.Exists(RegistryPath))
                {
                    // Another instance holds the file; try again shortly.
                    Thread.Sleep(20);
                }
            }
        }

        private static bool IsAlive(Entry entry)
        {
            try
            {
                using var process = Process.GetProcessById((int)entry.ProcessId);
                // The start time is worked out afresh on each read and can differ by a little.
                return !process.HasExited && Math.Abs(StartTimeOf(process) - entry.StartTime) < TimeSpan.TicksPerSecond;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        // A process id can be reused once its process has ended; the start time tells them apart.
        private static long StartTimeOf(Process process) => process.StartTime.ToUniversalTime().Ticks;
    }
}
