using System.Diagnostics;
using System.Reflection;

namespace ElmeVio.Tests.Shell
{
    /// <summary>
    /// A second start of the app in a child process, as a double-click on a .card file makes one: the test process's
    /// own entry program (testhost, so that the AppInstance stand-in keeps both instances in the same file) started
    /// with the file as its argument, whose startup hook constructs ElmeVio.WinUI.App before anything else.
    /// </summary>
    internal static class SecondInstance
    {
        public const string Variable = "ELMEVIO_TEST_SECOND_INSTANCE";

        public static Process Start(string argument)
        {
            var folder = AppContext.BaseDirectory;
            var tests = Assembly.GetExecutingAssembly().GetName().Name!;
            var entry = Assembly.GetEntryAssembly()!.GetName().Name!;
            var start = new ProcessStartInfo("dotnet")
            {
                ArgumentList =
                {
                    "exec",
                    "--runtimeconfig", Path.Combine(folder, tests + ".runtimeconfig.json"),
                    "--depsfile", Path.Combine(folder, tests + ".deps.json"),
                    Path.Combine(folder, entry + ".dll"),
                    argument,
                },
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.Environment["DOTNET_STARTUP_HOOKS"] = Path.Combine(folder, tests + ".dll");
            start.Environment[Variable] = "1";
            // The data folder of this test process, where the running app's AppInstance stand-in keeps its file.
            start.Environment["XDG_DATA_HOME"] = ShellApp.DataHome;
            return Process.Start(start)!;
        }

        /// <summary>Waits for the second start to end; one that does not is ended, and the test fails.</summary>
        public static async Task WaitForExit(Process process)
        {
            try
            {
                await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(60));
            }
            catch (TimeoutException)
            {
                process.Kill();
                throw new TimeoutException("The second start did not end: " + await process.StandardError.ReadToEndAsync()
                    + await process.StandardOutput.ReadToEndAsync());
            }
        }
    }
}

/// <summary>
/// The startup hook (DOTNET_STARTUP_HOOKS: a StartupHook class outside any namespace) of the second start: the app's
/// own start, which hands over and ends, before the entry program's Main.
/// </summary>
internal static class StartupHook
{
    public static void Initialize()
    {
        if (Environment.GetEnvironmentVariable(ElmeVio.Tests.Shell.SecondInstance.Variable) == null)
            return;
        _ = new ElmeVio.WinUI.App();
        // Reached only if this start found no running instance.
        Console.Error.WriteLine("No running instance took the activation.");
        Environment.Exit(3);
    }
}
