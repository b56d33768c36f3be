/*
 * Runs MagSharp's Printer against EmulatedPrinter instances over TCP and checks both ends: what
 * the client holds after Initialize, Set, ReadMany or ClearError, and what the emulator received,
 * such as a whole print job. The tests in PrinterTests start their emulator through Start and
 * dispose it with await using, so the listener closes when the test ends. NetworkScannerTests
 * scans a loopback subnet chosen through an environment variable, and its collection has
 * parallelization switched off so that setting can't leak into other running tests.
 */
namespace ElmeVio.Tests.MagSharpTests;

using MagSharp;
using MagSharp.Connections;
using MagSharp.Constants;
using MagSharp.Enums;
using MagSharp.Models;
using MagSharp.Scanning;
using PrinterEmulator;

/// <summary>
/// MagSharp.Printer over TCP against the printer emulator, each test on a loopback address of its own.
/// </summary>
public class PrinterTests
{
    /// <summary>
    /// Builds and starts an emulator. The default model "300" is relied on by the identity checks,
    /// and errorCode, when given, is the error the printer reports after Initialize.
    /// </summary>
    private static EmulatedPrinter Start(string address, string manufacturer = "Ralrovia", string model = "300",
        string? errorCode = null)
    {
        var emulator = new EmulatedPrinter(address, manufacturer, model, errorCode: errorCode);
        emulator.Start();
        return emulator;
    }

    [Fact]
    public async Task Initialize_ReadsTheIdentity()
    {
        await using var emulator = Start("127.0.0.50", "Ralrovia", "E+");
        var printer = new Printer(new TcpConnection("127.0.0.50"));

        await printer.Initialize();

        Assert.Equal("Ralrovia", printer.Manufacturer);
        Assert.Equal("E+", printer.ModelName);
        // The serial number comes from the emulator, so it is compared rather than written out.
        Assert.Equal(emulator.SerialNumber, printer.SerialNumber);
        // With no errorCode configured, the error reads as MajorCode 0.
        Assert.Equal(0, printer.Error.MajorCode);
    }

    [Fact]
    public async Task SetThenReadMany_RoundTripsTheManagePrinterRead()
    {
        await using var emulator = Start("127.0.0.51");
        var printer = new Printer(new TcpConnection("127.0.0.51"));
        // 27 keys, and the reply has to hold each one of them.
        string[] managePrinterKeys =
        [
            "id-version-system", "clean-overdue", "card-position", "dye-total-prints", "dye-prints-remaining",
            "dye-ribbon-detected", "dye-name", "dye-ymc-panel-length", "stats-total-cards",
            "stats-cards-since-cleaned", "stats-total-panels", "power-standby-timeout", "power-off-timeout",
            "operation-hand-feed", "id-capability-duplex", "id-capability-600dpi", "id-capability-mag",
            "id-capability-chip", "id-capability-wifi", "net-use-dhcp", "net-ip", "net-gateway", "net-subnet",
            "net-static-ip", "net-static-gateway", "net-static-subnet", "ui-language",
        ];

        // Set and SetMany are both exercised; the reads below must see all three values they
        // changed.
        await printer.Set("power-standby-timeout", "120");
        await printer.SetMany(("operation-hand-feed", "true"), ("ui-language", "de_DE"));
        var read = await printer.ReadMany(managePrinterKeys);

        // Sorting both sides compares the key sets regardless of reply order, and fails on any
        // missing or extra key.
        Assert.Equal(managePrinterKeys.Order(), read.ReadData.Keys.Order());
        // Get<int> converts the stored text "120" back to a number.
        Assert.Equal(120, read.Get<int>("power-standby-timeout"));
        Assert.True(read.Get<bool>("operation-hand-feed"));
        Assert.Equal("de_DE", read.Get("ui-language"));
        // A single Read returns the same value that ReadMany gave.
        Assert.Equal("de_DE", await printer.Read("ui-language"));
    }

    [Fact]
    public async Task AnError_IsReportedThenCleared()
    {
        // The emulator reports "03:07" from its first answer.
        await using var emulator = Start("127.0.0.52", errorCode: "03:07");
        var printer = new Printer(new TcpConnection("127.0.0.52"));

        await printer.Initialize();
        Assert.Equal("03:07", printer.Error.ErrorCode);
        Assert.True(printer.Error.CanRetry);
        Assert.True(printer.Error.CanCancel);

        // Clearing has to reset both the client's Error and the emulator's own state.
        await printer.ClearError(ClearErrorCommand.CancelCurrentPrintJob);
        Assert.Equal(0, printer.Error.MajorCode);
        Assert.Null(emulator.Error);
    }

    [Fact]
    public async Task APrintJobWithAMagneticStripe_ArrivesWhole()
    {
        await using var emulator = Start("127.0.0.53");
        var printer = new Printer(new TcpConnection("127.0.0.53"));

        await printer.Print(new Card
        {
            Duplex = true,
            Copies = 2,
            Size = CardSize.CR79,
            Front = new Side { Panels = PanelOptions.YMCKO, HoloKote = 2, Payload = new byte[300] },
            Back = new Side { Panels = PanelOptions.K, Payload = new byte[120] },
            MagEncoding = new MagEncodingOptions
            {
                Coercivity = Coercivity.High,
                Track1 = "%JOHNSMITH123?",
                Track2 = ";1234567890=12?",
                Track3 = ";999?",
            },
        });
        var job = Assert.Single(await emulator.WaitForJobs(1, TimeSpan.FromSeconds(5)));

        // 991×615 is the CR79 size in 300 dpi dots, the same pair CardDimension gives in PrnTests.
        Assert.Equal((2, 991, 615), (job.Copies, job.Width, job.Height));
        // Sides are numbered from 0. The back's HoloKote is never set and arrives as 0.
        Assert.Equal([new PrintSide(0, "ymcko", 2), new PrintSide(1, "k", 0)], job.Sides);
        Assert.Equal("high", job.Coercivity);
        Assert.Equal("%JOHNSMITH123?", job.Tracks[1]);
        Assert.Equal(";1234567890=12?", job.Tracks[2]);
        Assert.Equal(";999?", job.Tracks[3]);
        // 420 is the 300 front bytes plus the 120 back bytes.
        Assert.Equal(420, job.PayloadSize);
        // The emulator checks the job's checksum itself, and an empty Problems list means it found
        // nothing else wrong.
        Assert.True(job.ChecksumOk);
        Assert.Empty(job.Problems);
    }

    [Fact]
    public async Task GetAllHoloKotes_GivesAnImageForEachSlot()
    {
        await using var emulator = Start("127.0.0.54");
        var printer = new Printer(new TcpConnection("127.0.0.54"));

        var holoKotes = await printer.GetAllHoloKotes(false);

        // The slots come back in order 1, 2, 3.
        Assert.Equal([1, 2, 3], holoKotes.Select(h => h.Slot));
        Assert.All(holoKotes, h =>
        {
            Assert.NotEmpty(h.Key);
            // Each payload is a BMP: the "BM" signature, then at offset 2 a four-byte size that
            // must equal the payload length.
            Assert.Equal("BM"u8.ToArray(), h.Payload[..2]);
            Assert.Equal(BitConverter.ToInt32(h.Payload, 2), h.Payload.Length);
        });
    }

    [Fact]
    public async Task TestPrintAndCleaning_ReachThePrinter()
    {
        await using var emulator = Start("127.0.0.55");
        var printer = new Printer(new TcpConnection("127.0.0.55"));
        // The count is read first because the emulator's starting value is not assumed.
        var before = (await printer.ReadMany("stats-total-cards")).Get<int>("stats-total-cards");

        // As asserted below, TestPrint adds one card to stats-total-cards and StartCleanRollers
        // sets stats-cards-since-cleaned to 0.
        await printer.TestPrint(TestPrintCommand.Setup);
        await printer.StartCleanRollers();

        var after = await printer.ReadMany("stats-total-cards", "stats-cards-since-cleaned");
        Assert.Equal(before + 1, after.Get<int>("stats-total-cards"));
        Assert.Equal(0, after.Get<int>("stats-cards-since-cleaned"));
    }

    [Fact]
    public async Task CheckAddress_WhereNothingListens_GivesNull()
    {
        // Nothing is started on .59, so the check must give null rather than throw.
        Assert.Null(await NetworkScanner.CheckAddress("127.0.0.59"));
    }
}

/// <summary>
/// An environment variable is shared by the whole process, so this collection must not run
/// alongside any other.
/// </summary>
[CollectionDefinition(nameof(NetworkScanCollection), DisableParallelization = true)]
public class NetworkScanCollection
{
}

/// <summary>
/// Sets MAGSHARP_SCAN_SUBNET, so it runs alone.
/// </summary>
[Collection(nameof(NetworkScanCollection))]
public class NetworkScannerTests
{
    [Fact]
    public async Task GetNetworkDevices_FindsTheEmulatedPrintersAndNothingElse()
    {
        // Two emulators with different models, so each found entry can be matched to the right
        // one.
        await using var first = new EmulatedPrinter("127.0.9.2");
        await using var second = new EmulatedPrinter("127.0.9.3", "Ralrovia", "E+");
        first.Start();
        second.Start();
        // The old value is saved and put back in finally even when it was unset, since setting
        // null removes the variable again.
        var previous = Environment.GetEnvironmentVariable(NetworkScanner.ScanSubnetVariable);
        // The subnet is given as its first three octets.
        Environment.SetEnvironmentVariable(NetworkScanner.ScanSubnetVariable, "127.0.9");
        try
        {
            var found = await NetworkScanner.GetNetworkDevices();

            // The expected list is in address order and has nothing else in it, so any other
            // device answering in 127.0.9 fails the test.
            Assert.Equal(
                [("127.0.9.2", first.SerialNumber, "300"), ("127.0.9.3", second.SerialNumber, "E+")],
                found.Select(p => (p.Connection.Address, p.SerialNumber, p.ModelName)));
        }
        finally
        {
            Environment.SetEnvironmentVariable(NetworkScanner.ScanSubnetVariable, previous);
        }
    }
}
