/*
 * Holds APDU bytes for reading a card UID; each access builds a new array.
 */
namespace MagSharp.Constants;

public static class ApduCommand
{
    public static byte[] ReadUid => new byte[] { 0xFF, 0xCA, 0x00, 0x00, 0x00 };
}
