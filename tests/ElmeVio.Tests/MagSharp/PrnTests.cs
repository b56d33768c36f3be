/*
 * Checks PrnBuilder, PrintPrnBuilder, PrnParser, MagTrackValidator and CardDimension with no
 * connection at all. Builders produce byte arrays that Split takes apart and checks against the
 * frame every PRN must keep. It then hands the parsed XML and binary to each test's own checks.
 * The parser tests read reply strings written by hand, and Texts flattens XPath results so element
 * and attribute values compare as string arrays.
 */
namespace ElmeVio.Tests.MagSharpTests;

using System.IO.Hashing;
using System.Text;
using System.Xml;
using MagSharp.Constants;
using MagSharp.Encoding;
using MagSharp.Enums;
using MagSharp.Models;
using MagSharp.Models.Responses;
using MagSharp.PRNs;

/// <summary>
/// Building PRNs (XML, 0x00, binary section, CRC32) and parsing replies.
/// </summary>
public class PrnTests
{
    /// <summary>
    /// A fixed id lets Split compare the id element; print PRNs are checked against Guid.Empty
    /// instead.
    /// </summary>
    private static readonly Guid Id = new("11111111-2222-3333-4444-555555555555");

    /// <summary>
    /// Shared by two print tests and copied with `with` in a third. It has front and back payloads
    /// of 3 and 2 bytes, and tracks 1 and 2 only.
    /// </summary>
    private static readonly Card StripedDuplexCard = new()
    {
        Duplex = true,
        Copies = 1,
        Size = CardSize.CR80,
        Front = new Side { Panels = PanelOptions.YMCKO, Payload = [1, 2, 3] },
        Back = new Side { Panels = PanelOptions.KO, Payload = [4, 5] },
        MagEncoding = new MagEncodingOptions { Coercivity = Coercivity.Medium, Track1 = "%A?", Track2 = ";1?" },
    };

    /// <summary>
    /// Splits a PRN, checking the parts every PRN shares: the XML declaration without a BOM, the id,
    /// the 0x00 separator, binary-size equal to the binary section, and the trailing CRC32 of the rest.
    /// </summary>
    private static (XmlDocument Xml, byte[] Binary) Split(byte[] prn, Guid id)
    {
        // The XML ends at its closing tag; everything after that is binary and is not decoded as
        // text.
        var xmlEnd = prn.AsSpan().IndexOf("</prn>"u8) + "</prn>".Length;
        var text = Encoding.UTF8.GetString(prn, 0, xmlEnd);
        var xml = new XmlDocument();
        xml.LoadXml(text);
        // The separator sits one byte past the XML and the last four bytes are the CRC, so an
        // empty binary section gives an empty slice.
        var binary = prn[(xmlEnd + 1)..^4];

        // Starting with "<?xml" shows no BOM precedes the declaration, and the newline before
        // <prn> belongs to the expected frame.
        Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<prn>", text);
        Assert.Equal(id.ToString(), xml.SelectSingleNode("/prn/id")!.InnerText);
        Assert.Equal(0, prn[xmlEnd]);
        Assert.Equal(binary.Length.ToString(), xml.SelectSingleNode("/prn/binary-size")!.InnerText);
        // The CRC covers the XML, the separator and the binary: everything but itself.
        Assert.Equal(Crc32.Hash(prn[..^4]), prn[^4..]);
        return (xml, binary);
    }

    /// <summary>
    /// Attribute nodes carry their text in Value. Element nodes have a null Value, so InnerText is
    /// used for them.
    /// </summary>
    private static string[] Texts(XmlDocument xml, string xpath) =>
        xml.SelectNodes(xpath)!.Cast<XmlNode>().Select(n => n.Value ?? n.InnerText).ToArray();

    [Fact]
    public void ReadManyPrn_AsksForEachKeyInOneGet()
    {
        var (xml, binary) = Split(PrnBuilder.CreateReadManySettingPrn(Id, "net-ip", "wifi-ip", "dye-name"), Id);

        // The keys come back in the order given, all inside one get element.
        Assert.Equal(["net-ip", "wifi-ip", "dye-name"], Texts(xml, "/prn/get/param/@id"));
        Assert.Empty(binary);
    }

    [Fact]
    public void SetPrn_CarriesTheEscapedValue()
    {
        var (xml, _) = Split(PrnBuilder.CreateSetSettingPrn(Id, "wifi-network", "6162,<&>"), Id);

        Assert.Equal("wifi-network", xml.SelectSingleNode("/prn/set/param/@id")!.Value);
        // InnerText is the unescaped value, so "<&>" surviving the XML load shows the builder
        // escaped it.
        Assert.Equal("6162,<&>", xml.SelectSingleNode("/prn/set/param")!.InnerText);
    }

    [Fact]
    public void ErrorClearPrn_CarriesTheAction()
    {
        var (xml, _) = Split(PrnBuilder.CreateErrorClearPrn(Id, ClearErrorCommand.CancelCurrentPrintJob), Id);

        // The enum value is written as lowercase words joined by hyphens.
        Assert.Equal("cancel-current-print-job", xml.SelectSingleNode("/prn/error-clear/action")!.InnerText);
    }

    [Fact]
    public void PrintPrn_DuplexCardWithStripe_HasBothSidesAndTheBinaryInOrder()
    {
        var (xml, binary) = Split(PrintPrnBuilder.CreatePrintPrn(StripedDuplexCard), Guid.Empty);

        // The children of card-options in order: the copy count, then the CR80 width and height in
        // dots.
        Assert.Equal(["1", "1013", "642"], Texts(xml, "/prn/card/card-options/*"));
        // There is one panel-options element per panel letter; side 0 holds the front's panels and
        // side 1 the back's.
        Assert.Equal(["y", "m", "c", "k", "o"], Texts(xml, "/prn/card/side-options[@side='0']/panel-options/@panel"));
        Assert.Equal(["k", "o"], Texts(xml, "/prn/card/side-options[@side='1']/panel-options/@panel"));
        // Coercivity.Medium is written as "mid".
        Assert.Equal("mid", xml.SelectSingleNode("/prn/card/mag-options/coercivity")!.InnerText);
        // 4 bytes of track 1 and 3 of track 2, then the front, then the back.
        Assert.Equal([1, 2, 3, 4, 5], binary[7..]);
    }

    [Fact]
    public void PrintPrn_EncodesEachTrackWithParityAndLrc()
    {
        var (xml, binary) = Split(PrintPrnBuilder.CreatePrintPrn(StripedDuplexCard), Guid.Empty);

        // "%A?" + LRC: 4 characters of 6 data bits and odd parity, lowest bit first, from 0x20.
        // ";1?" + LRC: 4 characters of 4 data bits and odd parity, from 0x30.
        Assert.Equal(["28", "210", "20", "75"], Texts(xml, "/prn/card/mag-options/track-options/*"));
        // Only tracks 1 and 2 are set on the card, so only those two get track-options.
        Assert.Equal(["1", "2"], Texts(xml, "/prn/card/mag-options/track-options/@track"));
        // Seven bytes in all, matching the 4 + 3 characters counted in the comments above.
        Assert.Equal(new byte[] { 0xA3, 0x0F, 0xE6, 0xE0, 0xD4, 0x3F, 0x50 }, binary[..7]);
    }

    [Fact]
    public void MagTrackValidator_AcceptsAValidTrackAndRejectsBadCharactersAndLength()
    {
        static void Track2(string track) => MagTrackValidator.ValidateTrack(track,
            MagTrackValidator.Track2StartChar, MagTrackValidator.TrackEndChar,
            MagTrackValidator.Track2ValidChars, MagTrackValidator.Track2MaxChars);

        // 37 digits between the sentinels are accepted; one digit more is rejected below for its
        // length.
        Track2(";" + new string('1', 37) + "?");
        // The message quotes the offending character.
        Assert.Contains("'A'", Assert.Throws<ArgumentException>(() => Track2(";12A4?")).Message);
        Assert.Contains("maximum length", Assert.Throws<ArgumentException>(() => Track2(";" + new string('1', 38) + "?")).Message);
        // CreatePrintPrn applies the same track check, so one bad track fails the whole build. The
        // with-copy changes only MagEncoding.
        Assert.Throws<ArgumentException>(() => PrintPrnBuilder.CreatePrintPrn(StripedDuplexCard with
        {
            MagEncoding = new MagEncodingOptions { Track2 = ";12A4?" },
        }));
    }

    [Fact]
    public void ReadError_ReadsTheErrorOfAReplyAndNothingWithoutOne()
    {
        const string withError = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<prn><id>x</id><binary-size>0</binary-size>"
            + "<error>03:07\t\tCard jam\tretry\t</error><ack /></prn>\0\u0001\u0002\u0003\u0004";

        var error = PrnParser.ReadError(withError);

        // "03:07" is split at the colon into major 3 and minor 7, and the message is the third
        // tab-separated field.
        Assert.Equal(("03:07", 3, 7, "Card jam"), (error.ErrorCode, error.MajorCode, error.MinorCode, error.Message));
        // Only retry appears among the fields, and the result is CanRetry true with CanCancel
        // false.
        Assert.True(error.CanRetry);
        Assert.False(error.CanCancel);
        // A reply with no error element reads as MajorCode 0.
        Assert.Equal(0, PrnParser.ReadError("<prn><id>x</id><binary-size>0</binary-size><ack /></prn>\0").MajorCode);
    }

    [Fact]
    public void ReadManyValues_GivesEachKeyTypedOrDefault()
    {
        const string reply = "<prn><id>x</id><binary-size>0</binary-size><get>"
            + "<param id=\"stats-pending-jobs\">2</param><param id=\"wifi-enable\">true</param>"
            + "<param id=\"dye-name\">YMCKO</param><param id=\"dye-total-prints\">n/a</param></get></prn>\0";

        var read = new ReadResponse { ReadData = PrnParser.ReadManyValues(reply) };

        Assert.Equal(2, read.Get<int>("stats-pending-jobs"));
        Assert.True(read.Get<bool>("wifi-enable"));
        Assert.Equal("YMCKO", read.Get("dye-name"));
        // "n/a" cannot be read as an int, so Get<int> gives 0, and a key missing from the reply
        // gives an empty string.
        Assert.Equal(0, read.Get<int>("dye-total-prints"));
        Assert.Equal("", read.Get("net-ip"));
        // ReadValue pulls one key out of the same reply.
        Assert.Equal("YMCKO", PrnParser.ReadValue(reply, "dye-name"));
    }

    [Theory]
    [InlineData(CardSize.CR80, 1013, 642)]
    [InlineData(CardSize.CR79, 991, 615)]
    [InlineData(CardSize.Xtended, 1288, 642)]
    [InlineData(CardSize.Xtended128, 1513, 638)]
    [InlineData(CardSize.Xtended140, 1654, 642)]
    public void CardDimension_GivesEachSizeIn300DpiDots(CardSize size, int width, int height)
    {
        // Width and height in 300 dpi dots: CR79 is smaller than CR80 on both sides, and each
        // Xtended size is wider.
        Assert.Equal((width, height), CardDimension.GetCardDimensions(size));
    }
}
