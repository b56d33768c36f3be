/*
 * Immutable record describing a HoloKote image: payload, key, size, slot, bit depth and resolution
 * flag. Payload and key start empty, not null.
 */
using MagSharp.Enums;

namespace MagSharp.Models.Responses;

public record HoloKote
{
    public HoloKote()
    {
        Payload = Array.Empty<byte>();
        Key = string.Empty;
    }

    public byte[] Payload { get; init; }

    public string Key { get; init; }

    public int Width { get; init; }

    public int Height { get; init; }

    public int Slot { get; init; }

    public int BitsPerPixel { get; init; }

    public bool FullResolution { get; init; }
}
