/*
 * Turns a Card into one print job blob. The blob starts with an XML header that describes the card
 * size, each side's panels, holes, erase and laminate settings, and the mag track layout.
 * CreatePrintPrn encodes the mag data with MagEncoder first, so the total binary size is known
 * before PrnBuilder.BuildPrn writes it into the header. The private Write helpers then fill the
 * card element through one shared XmlWriter. After the XML and its 0x00 separator come the mag
 * payload, the front image and, on duplex jobs only, the back image, and a CRC32 over everything
 * is appended last.
 */
using MagSharp.Constants;
using MagSharp.Encoding;
using MagSharp.Enums;
using MagSharp.Models;
using System.Linq;
using System.Xml;

namespace MagSharp.PRNs;

/// <summary>
/// Provides helpers for building print-related PRN commands (card XML, mag XML, or a combined XML payload).
/// </summary>
public static class PrintPrnBuilder
{
    // High-level helper: builds a combined print PRN with side images and mag track data.
    public static byte[] CreatePrintPrn(Card card)
    {
        // Fails fast when there is nothing to print or encode, so an empty job never gets built. A
        // back alone prints only on a duplex job.
        if (card.Front == null && (card.Back == null || !card.Duplex) && card.MagEncoding == null)
        {
            throw new ArgumentException("Card must have at least one side (front or back) or mag encoding to print.");
        }

        // Pre-encode mag so we can determine that binary payload size (card + mag + 2 sides)
        EncodedMagCard? encodedMagCard = card.MagEncoding == null
            ? null
            : MagEncoder.EncodeCard(card.MagEncoding);

        // binary-size must match the bytes appended below. For example, a 1000-byte front, an
        // 800-byte duplex back and a 60-byte mag payload give 1860.
        int binarySize = (card.Front?.Payload.Length ?? 0);
        if (card.Duplex)
        {
            // The back counts only on duplex jobs, which matches the append condition further
            // down, so a back on a simplex card is neither declared nor sent.
            binarySize += card.Back?.Payload.Length ?? 0;
        }
        binarySize += encodedMagCard?.Payload.Length ?? 0;
        // The checksum is turned off here because the CRC has to cover the binary sections
        // appended afterwards. BuildPrn's result already ends with the 0x00 separator, so payloads
        // go straight after it.
        var bytes = PrnBuilder.BuildPrn(Guid.Empty, w =>
        {
            // Card start
            w.WriteStartElement("card");

            // card options
            WriteCardOptions(w, card);

            // sides (0 = front, 1 = back)
            WriteSide(w, card.Size, 0, card.Front);
            if (card.Duplex)
            {
                // WriteSide returns at once for a null side, so a duplex card with no back adds no
                // side 1 element.
                WriteSide(w, card.Size, 1, card.Back);
            }

            // mag options (encoded with requested coercivity)
            WriteMagOptions(w, encodedMagCard, card.MagEncoding);

            // Card end
            w.WriteEndElement();
        }, binarySize, false);

        // Append mag card binary if present
        if (card.MagEncoding != null && encodedMagCard.HasValue)
        {
            // After the separator, binary sections follow in the order mag, front, back. Each
            // Concat builds a new array holding everything so far.
            bytes = bytes.Concat(encodedMagCard.Value.Payload).ToArray();
        }

        // Append side 0 binary (front) if present
        if (card.Front != null)
        {
            bytes = bytes.Concat(card.Front.Payload).ToArray();
        }

        // Append side 1 binary (back) if present and duplex
        if (card.Back != null && card.Duplex)
        {
            bytes = bytes.Concat(card.Back.Payload).ToArray();
        }

        // The CRC32 covers the XML, the separator and every appended payload.
        return CalculateCRC32.AppendChecksum(bytes);
    }

    private static void WriteCardOptions(XmlWriter w, Card card)
    {
        // Card width and height go out in the unscaled units that GetCardDimensions returns,
        // unlike non-overcoat hole rectangles, which WriteSide scales by a DPI ratio.
        var (width, height) = CardDimension.GetCardDimensions(card.Size);

        w.WriteStartElement("card-options");
        w.WriteElementString("num-copies", card.Copies.ToString());
        w.WriteElementString("width", width.ToString());
        w.WriteElementString("height", height.ToString());
        w.WriteEndElement();
    }

    private static void WriteSide(XmlWriter w, CardSize size, int sideIndex, Side? side)
    {
        if (side == null)
        {
            return;
        }
        // The panel set decides which panel-options children get written. Any PanelOptions value
        // not listed throws NotImplementedException.
        char[] panels = side.Panels switch
        {
            PanelOptions.YMCKO => new[] { 'y', 'm', 'c', 'k', 'o' },
            PanelOptions.YMCK => new[] { 'y', 'm', 'c', 'k' },
            PanelOptions.KO => new[] { 'k', 'o' },
            PanelOptions.K => new[] { 'k' },
            _ => throw new NotImplementedException(),
        };
        w.WriteStartElement("side-options");
        w.WriteAttributeString("side", sideIndex.ToString());

        foreach (var panel in panels)
        {
            w.WriteStartElement("panel-options");
            w.WriteAttributeString("panel", panel.ToString());

            // Each panel type draws its power-adjust from its own Side property: overcoat from
            // OvercoatPowerAdjust, resin 'k' from ResinPowerAdjust, and y/m/c from
            // ColourPowerAdjust.
            if (panel == 'o')
            {
                // HoloKote / overcoat settings
                if (side.HoloKote > 0)
                {
                    // watermark-index is written only for a positive HoloKote. The secure-shield
                    // flag appears only together with it, when laminate options are also present.
                    w.WriteElementString("watermark-index", side.HoloKote.ToString());
                    if (side.Laminate != null)
                    {
                        w.WriteElementString("watermark-secure-shield", "true");
                    }
                }

                w.WriteElementString("power-adjust", side.OvercoatPowerAdjust.ToString());
            }
            else if (panel == 'k')
            {
                w.WriteElementString("power-adjust", side.ResinPowerAdjust.ToString());
            }
            else if (panel == 'y' || panel == 'm' || panel == 'c')
            {
                w.WriteElementString("power-adjust", side.ColourPowerAdjust.ToString());
            }

            // The overcoat gets no density elements. Other panels take DpiMode as parsed by
            // PrnParser.GetDpiValues, so "300x600" gives 300 and 600, and "300" gives 300 for
            // both.
            if (panel != 'o')
            {
                // DPI settings
                var (xDensity, yDensity) = PrnParser.GetDpiValues(side.DpiMode);
                w.WriteElementString("x-density", xDensity.ToString());
                w.WriteElementString("y-density", yDensity.ToString());
            }

            w.WriteElementString("x-adjust", side.XAdjust.ToString());
            w.WriteElementString("y-adjust", side.YAdjust.ToString());
            // On the overcoat, holes are written in raw card units with no DPI scaling.
            if (panel == 'o')
            {
                WriteRect(w, "hole", side.HoleA);
                WriteRect(w, "hole", side.HoleB);
            }
            else
            {
                // Hole A / hole B (scale to DPI)
                var (cardWidthDpi, cardHeightDpi) = CardDimension.GetCardDimensionsDpi(size, side.DpiMode);
                var (cardWidth, cardHeight) = CardDimension.GetCardDimensions(size);

                // These are integer divisions, so any remainder is dropped. For example, a DPI
                // width of 2000 over a card width of 1000 gives 2, turning a hole at X 10 with
                // width 50 into X 20 with width 100.
                int horizRatio = cardWidthDpi / cardWidth;
                int vertRatio = cardHeightDpi / cardHeight;

                // A missing hole stays null, so WriteRect below writes nothing for it.
                Rect? holeA = side.HoleA == null
                    ? null
                    : new Rect
                    {
                        X = side.HoleA.X * horizRatio,
                        Y = side.HoleA.Y * vertRatio,
                        Width = side.HoleA.Width * horizRatio,
                        Height = side.HoleA.Height * vertRatio
                    };

                Rect? holeB = side.HoleB == null
                    ? null
                    : new Rect
                    {
                        X = side.HoleB.X * horizRatio,
                        Y = side.HoleB.Y * vertRatio,
                        Width = side.HoleB.Width * horizRatio,
                        Height = side.HoleB.Height * vertRatio
                    };

                WriteRect(w, "hole", holeA);
                WriteRect(w, "hole", holeB);
            }

            w.WriteEndElement(); // </panel-options>
        }

        // Rewrite / erase
        if (side.Rewrite)
        {
            // The erase area always spans the whole card from 0,0, in the same unscaled units as
            // card-options.
            var (cardWidth, cardHeight) = CardDimension.GetCardDimensions(size);
            w.WriteStartElement("erase-options");
            WriteRect(w, "area", new Rect { X = 0, Y = 0, Width = cardWidth, Height = cardHeight });
            w.WriteElementString("power-adjust", side.ErasePowerAdjust.ToString());
            w.WriteEndElement();
        }

        // patch-options and laminate settings come after the erase block, and each is left out
        // when null.
        WriteRect(w, "patch-options", side.HoloPatch);
        WriteLaminateOptions(w, side.Laminate);

        w.WriteEndElement(); // </side-options>
    }

    private static void WriteRect(XmlWriter w, string name, Rect? rect)
    {
        // A null rectangle writes nothing, so optional holes and patches need no check at the call
        // site.
        if (rect == null) return;

        w.WriteStartElement(name);
        w.WriteElementString("x", rect.X.ToString());
        w.WriteElementString("y", rect.Y.ToString());
        w.WriteElementString("width", rect.Width.ToString());
        w.WriteElementString("height", rect.Height.ToString());
        w.WriteEndElement();
    }

    private static void WriteMagOptions(XmlWriter w, EncodedMagCard? encodedMagCard, MagEncodingOptions? magEncodingOptions)
    {
        // Both values are needed. In CreatePrintPrn they are either both present or both null,
        // because the encoding comes from the options.
        if (!encodedMagCard.HasValue || magEncodingOptions == null) return;

        // Medium is spelled "mid", and any unlisted coercivity falls back to "low".
        string coercivity = magEncodingOptions.Coercivity switch
        {
            Coercivity.Low => "low",
            Coercivity.Medium => "mid",
            Coercivity.High => "high",
            _ => "low",
        };

        w.WriteStartElement("mag-options");
        w.WriteElementString("coercivity", coercivity);

        // Tracks go out in order 1 to 3, and a track with no encoded value is skipped.
        WriteTrackOptions(w, encodedMagCard.Value.EncodedMagTrack1, 1);
        WriteTrackOptions(w, encodedMagCard.Value.EncodedMagTrack2, 2);
        WriteTrackOptions(w, encodedMagCard.Value.EncodedMagTrack3, 3);

        w.WriteEndElement(); // </mag-options>
    }

    private static void WriteTrackOptions(XmlWriter w, EncodedMagTrack? track, int index)
    {
        if (!track.HasValue) return;

        // Track 2 is written at 75 bpi, and tracks 1 and 3 at 210 bpi.
        int bpi = index == 2 ? 75 : 210;

        w.WriteStartElement("track-options");
        w.WriteAttributeString("track", index.ToString());
        w.WriteElementString("num-bits", track.Value.NumBits.ToString());
        w.WriteElementString("bpi", bpi.ToString());
        w.WriteEndElement();
    }

    private static void WriteLaminateOptions(XmlWriter w, LaminateOptions? laminate)
    {
        // With no laminate options, no laminate-side-options element is written.
        if (laminate == null) return;

        w.WriteStartElement("laminate-side-options");
        w.WriteElementString("temperature", laminate.Temperature.ToString());
        w.WriteElementString("speed", laminate.Speed.ToString());
        w.WriteElementString("patch-adjust", laminate.PatchAdjust.ToString());
        w.WriteEndElement();
    }
}
