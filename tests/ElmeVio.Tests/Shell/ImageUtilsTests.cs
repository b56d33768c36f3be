/*
 * Checks ImageUtils' image conversions on bitmaps built in code, red on the left half and blue on
 * the right, so a decoded result can be checked both for its size and for the colour on each side.
 * Inputs are written to the test output folder or the temp folder. Data URLs are checked for their
 * prefix and then decoded back into bitmaps for the assertions.
 */
namespace ElmeVio.Tests.Shell;

using System.Drawing;
using ElmeVio;
using Color = System.Drawing.Color;
using ImageFormat = System.Drawing.Imaging.ImageFormat;
using Size = System.Drawing.Size;

/// <summary>
/// ImageUtils on small images made here (System.Drawing, libgdiplus on Linux).
/// </summary>
public class ImageUtilsTests
{
    /// <summary>
    /// These are the leading bytes of every PNG file under the PNG standard. Comparing them with
    /// the payload's first eight bytes shows that the BMP input came back PNG-encoded.
    /// </summary>
    private static readonly byte[] PngSignature = [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>
    /// A width x height image, red on its left half and blue on its right.
    /// </summary>
    private static Bitmap MakeImage(int width, int height)
    {
        var bitmap = new Bitmap(width, height);
        for (var x = 0; x < width; x++)
            for (var y = 0; y < height; y++)
                bitmap.SetPixel(x, y, x < width / 2 ? Color.Red : Color.Blue);
        return bitmap;
    }

    private static Bitmap FromDataUrl(string dataUrl, string mimeType)
    {
        var prefix = $"data:{mimeType};base64,";
        Assert.StartsWith(prefix, dataUrl);
        // The prefix is asserted first, so a wrong MIME type fails clearly instead of as a base64
        // or image decoding error.
        return new Bitmap(new MemoryStream(Convert.FromBase64String(dataUrl[prefix.Length..])));
    }

    [Fact]
    public void ImageToPayloadGivesThePngOfAFileNamedWithWindowsSeparators()
    {
        // The callers pass "wwwroot\\testcardimage.png", relative to the app.
        Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "shellimages"));
        using (var image = MakeImage(40, 20))
            image.Save(Path.Combine(AppContext.BaseDirectory, "shellimages", "payload.bmp"), ImageFormat.Bmp);

        var payload = ImageUtils.ImageToPayload("shellimages\\payload.bmp");

        Assert.Equal(PngSignature, payload[..8]);
        using var decoded = new Bitmap(new MemoryStream(payload));
        Assert.Equal(new Size(40, 20), decoded.Size);
        // Column 5 lies in the red half and column 35 in the blue half of the 40-pixel width, so
        // the left-to-right layout survived.
        Assert.Equal(Color.Red.ToArgb(), decoded.GetPixel(5, 10).ToArgb());
        Assert.Equal(Color.Blue.ToArgb(), decoded.GetPixel(35, 10).ToArgb());
    }

    [Fact]
    public void ImagePathToBase64AndThumbnailGivesTheFileAndASmallPng()
    {
        var path = Path.Combine(Path.GetTempPath(), $"shell-{Guid.NewGuid()}.jpg");
        using (var image = MakeImage(300, 150))
            image.Save(path, ImageFormat.Jpeg);

        try
        {
            var (full, thumbnail) = ImageUtils.ImagePathToBase64AndThumbnail(path);

            // The full data URL must hold the file's exact bytes, so the JPEG is passed through
            // without being re-encoded.
            Assert.Equal($"data:image/jpeg;base64,{Convert.ToBase64String(File.ReadAllBytes(path))}", full);
            using var small = FromDataUrl(thumbnail, "image/png");
            // For this 300x150 input the thumbnail is 100x50, which keeps the 2:1 aspect ratio.
            Assert.Equal(new Size(100, 50), small.Size);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void HolokotePreviewToBase64GivesAPngDataUrlOfTheBitmap()
    {
        // The printer sends its HoloKote previews as bitmaps.
        using var stream = new MemoryStream();
        using (var image = MakeImage(64, 32))
            image.Save(stream, ImageFormat.Bmp);

        using var preview = FromDataUrl(ImageUtils.HolokotePreviewToBase64(stream.ToArray()), "image/png");

        Assert.Equal(new Size(64, 32), preview.Size);
        // Column 60 is in the right half of the 64-pixel width (32 and up), so it must be blue.
        Assert.Equal(Color.Blue.ToArgb(), preview.GetPixel(60, 16).ToArgb());
    }
}
