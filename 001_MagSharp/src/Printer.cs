using MagSharp.Connections;
using MagSharp.Constants;
using MagSharp.Models;
using MagSharp.Models.Responses;
using MagSharp.PRNs;

namespace MagSharp;

/// <summary>
/// A card printer reached through one connection. Every command is a single PRN with a fresh id,
/// answered by one reply on the command port; print jobs go out on the print-job path unanswered.
/// </summary>
public class Printer
{
    /// <summary>
    /// Large enough for the biggest reply the app asks for (27 keys in one read) in a single read.
    /// </summary>
    private const int ReplyBufferSize = 65536;

    public IConnection Connection { get; }

    public string Manufacturer { get; private set; } = string.Empty;

    public string ModelName { get; private set; } = string.Empty;

    public string SerialNumber { get; private set; } = string.Empty;

    /// <summary>
    /// The error of the last reply; an ErrorInfo with MajorCode 0 when there is none.
    /// </summary>
    public ErrorInfo Error { get; private set; } = new ErrorInfo();

    public Printer(IConnection connection)
    {
        Connection = connection;
    }

    /// <summary>
    /// Reads the printer's identity.
    /// </summary>
    public async Task Initialize()
    {
        var identity = await ReadMany(
            PrinterSetting.IdManufacturer,
            PrinterSetting.IdModelName,
            PrinterSetting.IdPrinterSerial);

        Manufacturer = identity.Get(PrinterSetting.IdManufacturer);
        ModelName = identity.Get(PrinterSetting.IdModelName);
        SerialNumber = identity.Get(PrinterSetting.IdPrinterSerial);
    }

    public async Task<string> Read(string setting)
    {
        var id = Guid.NewGuid();
        var reply = await Exchange(id, PrnBuilder.CreateReadSettingPrn(id, setting));
        return PrnParser.ReadValue(reply.Text, setting);
    }

    public async Task<ReadResponse> ReadMany(params string[] settings)
    {
        var id = Guid.NewGuid();
        var reply = await Exchange(id, PrnBuilder.CreateReadManySettingPrn(id, settings));
        return new ReadResponse { ReadData = PrnParser.ReadManyValues(reply.Text) };
    }

    public async Task Set(string setting, string value)
    {
        var id = Guid.NewGuid();
        await Exchange(id, PrnBuilder.CreateSetSettingPrn(id, setting, value));
    }

    public async Task SetMany(params (string Setting, string Value)[] settings)
    {
        var id = Guid.NewGuid();
        await Exchange(id, PrnBuilder.CreateSetManySettingPrn(id, settings));
    }

    /// <summary>
    /// Clears the current error with one of the ClearErrorCommand actions.
    /// </summary>
    public async Task ClearError(string command)
    {
        var id = Guid.NewGuid();
        await Exchange(id, PrnBuilder.CreateErrorClearPrn(id, command));
    }

    public async Task StartCleanRollers()
    {
        var id = Guid.NewGuid();
        await Exchange(id, PrnBuilder.CreateStartCleanRollersPrn(id));
    }

    /// <summary>
    /// Prints one of the built-in TestPrintCommand cards.
    /// </summary>
    public async Task TestPrint(string testPrintCommand)
    {
        var id = Guid.NewGuid();
        await Exchange(id, PrnBuilder.CreateTestPrintPrn(id, testPrintCommand));
    }

    public async Task Print(Card card)
    {
        await Connection.SendPrintPrn(PrintPrnBuilder.CreatePrintPrn(card));
    }

    /// <summary>
    /// One preview per HoloKote slot that operation-watermark-slots names (a comma-separated list).
    /// The preview image is the reply's binary section, between the 0x00 separator and the CRC.
    /// </summary>
    public async Task<List<HoloKote>> GetAllHoloKotes(bool fullResolution)
    {
        var slots = (await Read(PrinterSetting.OperationWatermarkSlots))
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(int.Parse);

        var holoKotes = new List<HoloKote>();
        foreach (var slot in slots)
        {
            var id = Guid.NewGuid();
            var reply = await Exchange(id, PrnBuilder.CreateHoloKotePreviewPrn(id, slot, fullResolution));
            var payloadStart = Array.IndexOf(reply.Bytes, (byte)0) + 1;

            holoKotes.Add(new HoloKote
            {
                Slot = slot,
                Key = PrnParser.GetNodeValue(reply.Text, "key"),
                Width = ReadResponse.ParseOrDefault<int>(PrnParser.GetNodeValue(reply.Text, "width")),
                Height = ReadResponse.ParseOrDefault<int>(PrnParser.GetNodeValue(reply.Text, "height")),
                BitsPerPixel = ReadResponse.ParseOrDefault<int>(PrnParser.GetNodeValue(reply.Text, "bits-per-pixel")),
                FullResolution = fullResolution,
                Payload = reply.Bytes[payloadStart..Math.Max(payloadStart, reply.Bytes.Length - 4)],
            });
        }

        return holoKotes;
    }

    /// <summary>
    /// Sends one command and takes the error state from its reply. A reply that carries another id
    /// is not the answer to this command.
    /// </summary>
    private async Task<(byte[] Bytes, string Text)> Exchange(Guid id, byte[] prn)
    {
        var bytes = await Connection.SendPrnAndGetResponse(prn, ReplyBufferSize);
        var text = System.Text.Encoding.UTF8.GetString(bytes);

        if (PrnParser.GetId(text) != id)
        {
            throw new PrinterConnectionException("The printer's reply does not answer the request " + id + ".");
        }

        Error = PrnParser.ReadError(text);
        return (bytes, text);
    }
}
