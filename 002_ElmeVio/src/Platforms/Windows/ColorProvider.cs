/*
 * Samples the colour of one screen pixel by copying it into a reusable 1×1 ARGB bitmap and
 * formatting it with ToHexString; the bitmap and its Graphics live until Dispose.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using BlazorBootstrap;

namespace ElmeVio.Platforms.Windows;

public class ColorProvider : IDisposable
{
    private Bitmap _bmp;
    private Graphics _bmpGraphics;
    public ColorProvider()
    {
        _bmp = new Bitmap(1, 1, PixelFormat.Format32bppArgb);
        _bmpGraphics = Graphics.FromImage(_bmp);
    }

    public string GetPixelColor(int pixelPositionX, int pixelPositionY)
    {
        // Only _bmp.Size (1×1) is copied, from the screen point to the bitmap's origin.
        _bmpGraphics.CopyFromScreen(pixelPositionX, pixelPositionY, 0, 0, _bmp.Size, CopyPixelOperation.SourceCopy);
        return _bmp.GetPixel(0, 0).ToHexString();
    }
    public void Dispose()
    {
        _bmpGraphics.Dispose();
        _bmp.Dispose();
    }
}
