/*
 * Turns the three magnetic track strings of MagEncodingOptions into packed bit streams. EncodeCard
 * first validates each track with MagTrackValidator, so a bad track throws before anything is
 * encoded. Track 1 uses 7 bits per character and tracks 2 and 3 use 5. Each character is offset,
 * masked and given an odd-parity top bit, then packed least significant bit first into bytes
 * filled from the high bit down. A closing character holds the XOR of all character values, and
 * the payload joins the per-track bytes in order.
 */
using System.Text;
using MagSharp.Models;

namespace MagSharp.Encoding;

/// <summary>
/// Payload joins the bytes of the tracks that are present, and each track field is null when that
/// track was null or empty.
/// </summary>
internal struct EncodedMagCard
{
    public byte[] Payload { get; set; }

    public EncodedMagTrack? EncodedMagTrack1 { get; set; }

    public EncodedMagTrack? EncodedMagTrack2 { get; set; }

    public EncodedMagTrack? EncodedMagTrack3 { get; set; }
}

/// <summary>
/// NumBits counts the meaningful bits, and Result is padded with zero bits up to a whole byte.
/// </summary>
internal struct EncodedMagTrack
{
    public int NumBits { get; set; }

    public byte[] Result { get; set; }
}

internal static class MagEncoder
{
    public static EncodedMagCard EncodeCard(MagEncodingOptions encodingOptions)
    {
        MagTrackValidator.ValidateTrack(
            encodingOptions.Track1,
            MagTrackValidator.Track1StartChar,
            MagTrackValidator.TrackEndChar,
            MagTrackValidator.Track1ValidChars,
            MagTrackValidator.Track1MaxChars);

        MagTrackValidator.ValidateTrack(
            encodingOptions.Track2,
            MagTrackValidator.Track2StartChar,
            MagTrackValidator.TrackEndChar,
            MagTrackValidator.Track2ValidChars,
            MagTrackValidator.Track2MaxChars);

        MagTrackValidator.ValidateTrack(
            encodingOptions.Track3,
            MagTrackValidator.Track3StartChar,
            MagTrackValidator.TrackEndChar,
            MagTrackValidator.Track3ValidChars,
            MagTrackValidator.Track3MaxChars);

        // Each offset is subtracted from the ASCII code; for example, track 2's ';' (0x3B) becomes
        // 0x0B.
        var result1 = EncodeMagTrack(encodingOptions.Track1, 7, 0x20);
        var result2 = EncodeMagTrack(encodingOptions.Track2, 5, 0x30);
        var result3 = EncodeMagTrack(encodingOptions.Track3, 5, 0x20);

        // Each track ends on a byte boundary, so the tracks simply follow one another. An absent
        // track adds no bytes, so only the track fields show which tracks are present.
        var encodedBytes = Array.Empty<byte>()
            .Concat(result1 == null ? Array.Empty<byte>() : result1.Value.Result)
            .Concat(result2 == null ? Array.Empty<byte>() : result2.Value.Result)
            .Concat(result3 == null ? Array.Empty<byte>() : result3.Value.Result)
            .ToArray();

        return new EncodedMagCard
        {
            Payload = encodedBytes,
            EncodedMagTrack1 = result1,
            EncodedMagTrack2 = result2,
            EncodedMagTrack3 = result3
        };
    }

    /// <summary>
    /// Returns null for a null or empty track. For n characters the result has (n + 1) *
    /// bitsPerChar bits; for example, ';12?' on track 2 gives 25 bits in 4 bytes.
    /// </summary>
    public static EncodedMagTrack? EncodeMagTrack(string track, int bitsPerChar, int asciiOffset)
    {
        if (string.IsNullOrEmpty(track))
        {
            return null;
        }

        var data = System.Text.Encoding.ASCII.GetBytes(track);

        var result = new List<byte>();
        var bitPtr = 0;

        if (data == null || data.Length == 0)
        {
            return new EncodedMagTrack { NumBits = bitPtr, Result = result.ToArray() };
        }

        var dataList = new List<byte>(data);
        // Keeps the data bits below the parity bit: 0x3F for 7 bits per character, 0x0F for 5.
        var mask = unchecked((byte)((1 << (bitsPerChar - 1)) - 1));
        byte accumulatedHorizontalParity = 0;

        for (var i = 0; i < dataList.Count; i++)
        {
            var b = unchecked((byte)((dataList[i] - asciiOffset) & mask));
            // The XOR uses the masked values before their parity bits are added.
            accumulatedHorizontalParity ^= b;
            // Sets the parity bit in the top position. For example, track 1 '%' gives 0x05, which
            // has two set bits, so it becomes 0x45.
            b |= unchecked((byte)(ComputeParity(b) << (bitsPerChar - 1)));
            WriteBits(result, ref bitPtr, b, bitsPerChar);
        }

        // The XOR character gets its own parity bit the same way and is written after all data
        // characters.
        accumulatedHorizontalParity |= unchecked((byte)(ComputeParity(accumulatedHorizontalParity) << (bitsPerChar - 1)));
        WriteBits(result, ref bitPtr, accumulatedHorizontalParity, bitsPerChar);

        return new EncodedMagTrack { NumBits = bitPtr, Result = result.ToArray() };
    }

    private static int ComputeParity(byte value)
    {
        var setBits = 0;

        while (value != 0)
        {
            setBits += value & 1;
            value = (byte)(value >> 1);
        }

        // Returns 1 when the set-bit count is even, so the value plus this bit always has an odd
        // count.
        return setBits % 2 == 0 ? 1 : 0;
    }

    private static void WriteBits(List<byte> result, ref int bitPtr, byte bits, int bitsPerChar)
    {
        // Pads the list with zero bytes so the new bits fit; for example, bitPtr 5 plus 5 bits
        // needs (5 + 5 + 7) / 8 = 2 bytes.
        var bitsNeeded = (bitPtr + bitsPerChar + 7) / 8;
        while (result.Count < bitsNeeded)
        {
            result.Add(0);
        }

        for (var i = 0; i < bitsPerChar; ++i)
        {
            // Bits go out least significant first, and each lands at bitPtr counted from the high
            // bit of its byte. So 0x0B written at bitPtr 0 makes the first byte 0xD0.
            if ((bits & (1 << i)) != 0)
            {
                var byteIndex = bitPtr / 8;
                var bitIndex = bitPtr % 8;
                result[byteIndex] |= unchecked((byte)(0x80 >> bitIndex));
            }

            ++bitPtr;
        }
    }
}
