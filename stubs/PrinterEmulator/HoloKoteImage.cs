// Stands in for a network card printer: draws the preview of a HoloKote slot as a 24-bit BMP file.

using System.Buffers.Binary;

namespace PrinterEmulator;

/// <summary>
/// Builds a bottom-up 24-bit BMP in memory: a 54-byte header, rows padded to four bytes, and each
/// pixel gold or white by a pattern picked by slot modulo three.
/// </summary>
public static class HoloKoteImage
{
    /// <summary>A gold pattern on white, different for each slot (rings, diamonds, waves).</summary>
    public static byte[] Bitmap(int slot, int width, int height)
    {
        var rowSize = (width * 3 + 3) / 4 * 4;
        var image = new byte[54 + rowSize * height];
        var span = image.AsSpan();

        // BITMAPFILEHEADER and BITMAPINFOHEADER, rows bottom-up.
        image[0] = (byte)'B';
        image[1] = (byte)'M';
        BinaryPrimitives.WriteInt32LittleEndian(span[2..], image.Length);
        BinaryPrimitives.WriteInt32LittleEndian(span[10..], 54);
        BinaryPrimitives.WriteInt32LittleEndian(span[14..], 40);
        BinaryPrimitives.WriteInt32LittleEndian(span[18..], width);
        BinaryPrimitives.WriteInt32LittleEndian(span[22..], height);
        BinaryPrimitives.WriteInt16LittleEndian(span[26..], 1);
        BinaryPrimitives.WriteInt16LittleEndian(span[28..], 24);
        BinaryPrimitives.WriteInt32LittleEndian(span[34..], rowSize * height);

        var band = Math.Max(2, width / 16);
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                int dx = x - width / 2, dy = y - height / 2;
                var on = (slot % 3) switch
                {
                    1 => (int)Math.Sqrt(dx * dx + dy * dy) / band % 2 == 0,
                    2 => (Math.Abs(dx) + Math.Abs(dy)) / band % 2 == 0,
                    _ => (y + (int)(height / 6.0 * Math.Sin(x * 6 * Math.PI / width)) + height) / band % 2 == 0,
                };

                var pixel = 54 + (height - 1 - y) * rowSize + x * 3;
                (image[pixel], image[pixel + 1], image[pixel + 2]) = on ? ((byte)40, (byte)175, (byte)212) : ((byte)255, (byte)255, (byte)255);
            }
        }

        return image;
    }
}
