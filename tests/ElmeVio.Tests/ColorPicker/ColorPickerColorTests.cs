/*
 * Checks ColorPickerColor as a value that keeps RGB, HSL and CMY views of one color in step. Tests
 * build colors from channels or from hex and rgb text, derive new colors through the Set methods,
 * and compare channels, HSL values and printed text. The HSL setters return a new color and leave
 * the source as it was, and setters can be chained, each call working on the previous result.
 */
using ElmeVio.Components.HUBColorPicker;

namespace ElmeVio.Tests.ColorPicker;

public class ColorPickerColorTests
{
    [Fact]
    public void RgbGivesHueSaturationAndLightnessOnEverySideOfTheWheel()
    {
        (int r, int g, int b, double h, double s, double l)[] cases =
        [
            (255, 0, 0, 0, 1, 0.5),
            (200, 100, 50, 20, 0.6, 0.4902),
            (0, 255, 0, 120, 1, 0.5),
            (0, 0, 255, 240, 1, 0.5),
            (255, 0, 255, 300, 1, 0.5),
            (255, 128, 128, 0, 1, 0.751),
            (128, 128, 128, 0, 0, 0.502),
        ];
        foreach (var (r, g, b, h, s, l) in cases)
        {
            var color = new ColorPickerColor(r, g, b, 255);
            // The third argument is the number of decimal places compared, so hue is checked to
            // 0.1 degree and S and L to 0.001.
            Assert.Equal(h, color.H, 1);
            Assert.Equal(s, color.S, 3);
            Assert.Equal(l, color.L, 3);
        }
    }

    [Fact]
    public void HslSettersGiveTheMatchingRgb()
    {
        var red = new ColorPickerColor("#ff0000");

        var green = red.SetH(120);
        Assert.Equal((0, 255, 0), (green.R, green.G, green.B));
        var blue = red.SetH(240);
        Assert.Equal((0, 0, 255), (blue.R, blue.G, blue.B));
        // With S=1, SetL(0.75) puts the low channels at (2·0.75−1)·255=127.5. SetS(0) puts every
        // channel at 0.5·255=127.5. Both cases expect 128.
        var pink = red.SetL(0.75);
        Assert.Equal((255, 128, 128), (pink.R, pink.G, pink.B));
        var gray = red.SetS(0);
        Assert.Equal((128, 128, 128), (gray.R, gray.G, gray.B));

        // The original is left as it was.
        Assert.Equal((255, 0, 0), (red.R, red.G, red.B));
    }

    [Fact]
    public void RgbSurvivesTheWayThroughHsl()
    {
        // Steps of 51 give the six values 0, 51, …, 255 per channel, 216 colors in all, including
        // the grays and the corners of the cube.
        for (int r = 0; r <= 255; r += 51)
        for (int g = 0; g <= 255; g += 51)
        for (int b = 0; b <= 255; b += 51)
        {
            var color = new ColorPickerColor(r, g, b, 255);
            // SetH recomputes RGB from H, S and L.
            var again = color.SetH(color.H);
            Assert.Equal((r, g, b), (again.R, again.G, again.B));
        }
    }

    [Fact]
    public void GrayKeepsTheHueItIsGivenAndOnlyHslChangedSeesIt()
    {
        var gray = new ColorPickerColor(128, 128, 128, 255);
        var hued = gray.SetH(200);

        Assert.Equal(200, hued.H);
        // == holds even though H differs, because a hue set on a gray changes no channel;
        // HslChanged compares the HSL values and sees the 200.
        Assert.True(hued == gray);
        Assert.True(hued.HslChanged(gray));
        // A gray parsed from hex gets the same HSL as the constructed one, so nothing is reported
        // as changed.
        Assert.False(new ColorPickerColor("#808080").HslChanged(gray));
    }

    [Fact]
    public void CmyIsTheInkLeftOutOfEachChannel()
    {
        var color = new ColorPickerColor(200, 100, 50, 255);
        // Each ink is 255 minus its channel: 255−200=55, 255−100=155 and 255−50=205.
        Assert.Equal((55, 155, 205), ((int)color.C, (int)color.M, (int)color.Y));

        // Setting C=0 gives R=255, M=255 gives G=0, and Y=100 gives B=155.
        var changed = color.SetC(0).SetM(255).SetY(100);
        Assert.Equal((255, 0, 155), (changed.R, changed.G, changed.B));
        // Out of range ink is clamped, not wrapped.
        Assert.Equal(0, color.SetC(258).R);
    }

    [Fact]
    public void HexAndRgbTextAreParsedAndPrinted()
    {
        var color = new ColorPickerColor("#FF8000");
        Assert.Equal((255, 128, 0), (color.R, color.G, color.B));
        Assert.Equal("#ff8000", color.ToString(HUBColorOutputFormats.Hex));
        Assert.Equal("rgb(255,128,0)", color.ToString(HUBColorOutputFormats.RGB));

        // A three-digit hex doubles each digit, so f80 reads as ff8800.
        Assert.Equal("#ff8800", new ColorPickerColor("#f80").ToString(HUBColorOutputFormats.Hex));
        Assert.Equal("#010203", new ColorPickerColor("rgb(1, 2, 3)").ToString(HUBColorOutputFormats.Hex));
        // Alpha is carried through a change and printed only when not opaque.
        var halfRed = new ColorPickerColor("rgba(255,0,0,0.5)").SetG(255);
        Assert.Equal("rgba(255,255,0,0.5)", halfRed.ToString(HUBColorOutputFormats.RGB));
        // Half alpha appears as the fourth hex byte 80, and the RGB form switches to rgba with the
        // alpha as it was given.
        Assert.Equal("#ffff0080", halfRed.ToString(HUBColorOutputFormats.Hex));

        // Five digits, a non-hex digit and an rgb with only two channels each throw
        // FormatException.
        Assert.Throws<FormatException>(() => new ColorPickerColor("#12345"));
        Assert.Throws<FormatException>(() => new ColorPickerColor("#gg0000"));
        Assert.Throws<FormatException>(() => new ColorPickerColor("rgb(1,2)"));
    }
}
