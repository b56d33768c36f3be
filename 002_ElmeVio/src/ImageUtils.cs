using System.Drawing;
using System.Drawing.Imaging;
using Image = System.Drawing.Image;
using ImageFormat = System.Drawing.Imaging.ImageFormat;

namespace ElmeVio;

/// <summary>
/// Turns image files and printer images into the forms the app sends: PNG bytes for a print
/// payload, and base64 data URLs (data:image/...;base64,...) that pages and scripts use as an
/// image source.
/// </summary>
public static class ImageUtils
{
    /// <summary>
    /// Longest side of the thumbnails shown in spreadsheet cells, in pixels.
    /// </summary>
    private const int ThumbnailSize = 100;

    /// <summary>
    /// The print payload of an image file: the image as PNG bytes.
    /// </summary>
    public static byte[] ImageToPayload(string imagePath)
    {
        using var image = Image.FromFile(ResolvePath(imagePath));
        return ToPng(image);
    }

    /// <summary>
    /// The image file as a data URL in its own format, and a PNG thumbnail of it no larger than
    /// ThumbnailSize on either side.
    /// </summary>
    public static (string base64, string thumbnail) ImagePathToBase64AndThumbnail(string path)
    {
        path = ResolvePath(path);
        using var image = Image.FromFile(path);
        var mimeType = ImageCodecInfo.GetImageDecoders().First(c => c.FormatID == image.RawFormat.Guid).MimeType;

        var scale = Math.Min(1.0, (double)ThumbnailSize / Math.Max(image.Width, image.Height));
        using var thumbnail = new Bitmap(image, Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale)));

        return (ToDataUrl(mimeType, File.ReadAllBytes(path)), ToDataUrl("image/png", ToPng(thumbnail)));
    }

    /// <summary>
    /// A PNG data URL of a HoloKote preview, whatever image format the printer sent it in.
    /// </summary>
    public static string HolokotePreviewToBase64(byte[] payload)
    {
        using var stream = new MemoryStream(payload);
        using var image = Image.FromStream(stream);
        return ToDataUrl("image/png", ToPng(image));
    }

    private static byte[] ToPng(Image image)
    {
        using var stream = new MemoryStream();
        image.Save(stream, ImageFormat.Png);
        return stream.ToArray();
    }

    private static string ToDataUrl(string mimeType, byte[] bytes) => $"data:{mimeType};base64,{Convert.ToBase64String(bytes)}";

    /// <summary>
    /// Callers write paths with Windows separators ("wwwroot\\testcardimage.png"), which become this
    /// system's separator. A relative path is taken from the current directory, or else from the
    /// app's folder.
    /// </summary>
    private static string ResolvePath(string path)
    {
        path = path.Replace('\\', Path.DirectorySeparatorChar);
        if (Path.IsPathRooted(path) || File.Exists(path)) return path;
        return Path.Combine(AppContext.BaseDirectory, path);
    }
}
