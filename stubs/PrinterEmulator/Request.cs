// Stands in for a network card printer: how it frames and reads one PRN request
// ([XML] 0x00 [binary-size bytes] [CRC32 of all before it]).

using System.Buffers.Binary;
using System.IO.Hashing;
using System.Text;
using System.Xml;

namespace PrinterEmulator;

public sealed class Request
{
    private static readonly byte[] RootEnd = "</prn>"u8.ToArray();

    public required XmlDocument Xml { get; init; }
    public required string Id { get; init; }
    public required byte[] Binary { get; init; }
    public required bool ChecksumOk { get; init; }

    /// <summary>The command: the first child of prn after id, binary-size and time.</summary>
    public XmlElement Command => Xml.DocumentElement!.ChildNodes.OfType<XmlElement>()
        .First(e => e.Name is not ("id" or "binary-size" or "time"));

    /// <summary>
    /// Reads until `&lt;/prn&gt;`, then the separator, binary-size bytes and the CRC. Null when the
    /// peer closes first. The client does not half-close, so the end is found by these counts alone.
    /// </summary>
    public static async Task<Request?> Read(Stream stream, CancellationToken token)
    {
        using var data = new MemoryStream();
        var buffer = new byte[65536];
        var rootEnd = -1;
        var expected = -1;
        XmlDocument? xml = null;

        while (expected < 0 || data.Length < expected)
        {
            var read = await stream.ReadAsync(buffer, token);
            if (read == 0)
            {
                return null;
            }

            data.Write(buffer, 0, read);
            if (expected < 0)
            {
                rootEnd = data.GetBuffer().AsSpan(0, (int)data.Length).IndexOf(RootEnd);
                if (rootEnd >= 0)
                {
                    rootEnd += RootEnd.Length;
                    xml = new XmlDocument();
                    xml.LoadXml(Encoding.UTF8.GetString(data.GetBuffer(), 0, rootEnd));
                    var binarySize = int.Parse(xml.SelectSingleNode("/prn/binary-size")!.InnerText);
                    expected = rootEnd + 1 + binarySize + 4;
                }
            }
        }

        var bytes = data.GetBuffer().AsSpan(0, expected);
        var crc = Crc32.HashToUInt32(bytes[..^4]);
        var sent = bytes[^4..];

        return new Request
        {
            Xml = xml!,
            Id = xml!.SelectSingleNode("/prn/id")?.InnerText ?? "",
            Binary = bytes[(rootEnd + 1)..^4].ToArray(),
            ChecksumOk = BinaryPrimitives.ReadUInt32LittleEndian(sent) == crc
                || BinaryPrimitives.ReadUInt32BigEndian(sent) == crc,
        };
    }
}
