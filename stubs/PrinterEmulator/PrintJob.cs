// Stands in for a network card printer: what it makes of one print job received on port 9100
// (card options, sides and panels, magnetic tracks decoded back to text, image payload size).

using System.Xml;

namespace PrinterEmulator;

public sealed record PrintSide(int Side, string Panels, int WatermarkIndex);

public sealed record PrintJob
{
    public int Number { get; init; }
    public DateTime Received { get; init; }
    public int Copies { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public List<PrintSide> Sides { get; init; } = new();
    public string? Coercivity { get; init; }

    /// <summary>Track number to the text read back from its bits, sentinels included.</summary>
    public Dictionary<int, string> Tracks { get; init; } = new();

    /// <summary>Bytes of image data after the magnetic data (front, then back when duplex).</summary>
    public int PayloadSize { get; init; }
    public int BinarySize { get; init; }
    public bool ChecksumOk { get; init; }

    /// <summary>Anything in the job that does not add up (parity, LRC, sizes).</summary>
    public List<string> Problems { get; init; } = new();

    public static PrintJob Decode(int number, Request request)
    {
        var card = request.Xml.SelectSingleNode("/prn/card")
            ?? throw new FormatException("A print job must hold a card element.");
        var problems = new List<string>();
        if (!request.ChecksumOk)
        {
            problems.Add("CRC does not match");
        }

        var sides = new List<PrintSide>();
        foreach (XmlElement side in card.SelectNodes("side-options")!)
        {
            var panels = side.SelectNodes("panel-options")!.OfType<XmlElement>().ToList();
            var watermark = panels.Select(p => p["watermark-index"]?.InnerText).FirstOrDefault(t => t != null);
            sides.Add(new PrintSide(
                int.Parse(side.GetAttribute("side")),
                string.Concat(panels.Select(p => p.GetAttribute("panel"))),
                watermark == null ? 0 : int.Parse(watermark)));
        }

        // The binary section holds the tracks first, each from a byte boundary, then the images.
        var tracks = new Dictionary<int, string>();
        var offset = 0;
        foreach (XmlElement trackOptions in card.SelectNodes("mag-options/track-options")!)
        {
            var track = int.Parse(trackOptions.GetAttribute("track"));
            var bits = int.Parse(trackOptions["num-bits"]!.InnerText);
            var length = (bits + 7) / 8;
            if (offset + length > request.Binary.Length)
            {
                problems.Add($"track {track}: {length} bytes announced, {request.Binary.Length - offset} left");
                break;
            }

            tracks[track] = DecodeTrack(request.Binary.AsSpan(offset, length), bits, track, problems);
            offset += length;
        }

        return new PrintJob
        {
            Number = number,
            Received = DateTime.Now,
            Copies = int.Parse(card.SelectSingleNode("card-options/num-copies")!.InnerText),
            Width = int.Parse(card.SelectSingleNode("card-options/width")!.InnerText),
            Height = int.Parse(card.SelectSingleNode("card-options/height")!.InnerText),
            Sides = sides,
            Coercivity = card.SelectSingleNode("mag-options/coercivity")?.InnerText,
            Tracks = tracks,
            PayloadSize = Math.Max(0, request.Binary.Length - offset),
            BinarySize = request.Binary.Length,
            ChecksumOk = request.ChecksumOk,
            Problems = problems,
        };
    }

    /// <summary>
    /// Track 1 has 7 bits a character (6 data from 0x20, odd parity), tracks 2 and 3 have 5 (4 data
    /// from 0x30, odd parity); a character's lowest bit comes first, bits run from each byte's top.
    /// The last character is the LRC, the XOR of the data bits of the others.
    /// </summary>
    private static string DecodeTrack(ReadOnlySpan<byte> data, int bits, int track, List<string> problems)
    {
        var bitsPerChar = track == 1 ? 7 : 5;
        var asciiOffset = track == 1 ? 0x20 : 0x30;
        var dataMask = (1 << (bitsPerChar - 1)) - 1;
        if (bits % bitsPerChar != 0)
        {
            problems.Add($"track {track}: {bits} bits is not whole characters");
        }

        var values = new List<int>();
        for (var start = 0; start + bitsPerChar <= bits; start += bitsPerChar)
        {
            var value = 0;
            for (var i = 0; i < bitsPerChar; i++)
            {
                var bit = start + i;
                if ((data[bit / 8] & (0x80 >> (bit % 8))) != 0)
                {
                    value |= 1 << i;
                }
            }

            if (int.PopCount(value) % 2 == 0)
            {
                problems.Add($"track {track}: character {values.Count} fails odd parity");
            }

            values.Add(value & dataMask);
        }

        if (values.Count == 0)
        {
            return "";
        }

        var lrc = values[^1];
        var text = values.Take(values.Count - 1).ToList();
        if (text.Aggregate(0, (x, v) => x ^ v) != lrc)
        {
            problems.Add($"track {track}: LRC does not match");
        }

        return string.Concat(text.Select(v => (char)(v + asciiOffset)));
    }

    public override string ToString()
    {
        var sides = string.Join(", ", Sides.Select(s => $"side {s.Side} {s.Panels}"
            + (s.WatermarkIndex > 0 ? $" holokote {s.WatermarkIndex}" : "")));
        var mag = Coercivity == null ? "" :
            $", mag {Coercivity} " + string.Join(" ", Tracks.Select(t => $"T{t.Key} {t.Value}"));
        var problems = Problems.Count == 0 ? "" : $", problems: {string.Join("; ", Problems)}";
        return $"print job {Number}: {Copies} cop{(Copies == 1 ? "y" : "ies")} {Width}x{Height}, {sides}{mag}, "
            + $"image payload {PayloadSize} B{problems}";
    }
}
