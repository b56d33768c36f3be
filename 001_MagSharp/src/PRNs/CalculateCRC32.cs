using System.IO.Hashing;

namespace MagSharp.PRNs;

/// <summary>
/// The CRC32 trailer of a PRN blob.
/// </summary>
public static class CalculateCRC32
{
    /// <summary>
    /// Returns the bytes with the IEEE CRC-32 of all of them appended (4 bytes, little-endian).
    /// </summary>
    public static byte[] AppendChecksum(byte[] data)
    {
        var result = new byte[data.Length + 4];
        data.CopyTo(result, 0);
        Crc32.Hash(data, result.AsSpan(data.Length));
        return result;
    }
}
