using MagSharp.Enums;
using MagSharp.PRNs;

namespace MagSharp.Constants;

public static class CardDimension
{
    public const int Cr80Width = 1013;

    public const int Cr80Height = 642;

    public const int Cr79Width = 991;

    public const int Cr79Height = 615;

    public const int XtendedWidth = 1288;

    public const int XtendedHeight = 642;

    public const int Xtended128Width = 1513;

    public const int Xtended128Height = 638;

    public const int Xtended140Width = 1654;

    public const int Xtended140Height = 642;

    /// <summary>
    /// Returns the card dimensions for the specified size.
    /// </summary>
    public static (int cardWidth, int cardHeight) GetCardDimensions(CardSize size)
    {
        // Values are in 300 DPI dots. An unknown size falls back to CR80 rather than throwing.
        return size switch
        {
            CardSize.CR80 => (Cr80Width, Cr80Height),
            CardSize.CR79 => (Cr79Width, Cr79Height),
            CardSize.Xtended => (XtendedWidth, XtendedHeight),
            CardSize.Xtended128 => (Xtended128Width, Xtended128Height),
            CardSize.Xtended140 => (Xtended140Width, Xtended140Height),
            _ => (Cr80Width, Cr80Height),
        };
    }

    /// <summary>
    /// Gets the card dimensions of the specified size in *printer* DPI.
    /// </summary>
    /// <param name="size">The card size.</param>
    /// <param name="dpi">The DPI (e.g. "300x300").</param>
    /// <returns>A tuple of (cardWidth, cardHeight).</returns>
    public static (int cardWidth, int cardHeight) GetCardDimensionsDpi(CardSize size, string dpi)
    {
        var (xDpi, yDpi) = PrnParser.GetDpiValues(dpi);

        // Scale is DPI / 300. X accepts 1200 but Y stops at 600, and any other value scales by 1.
        // For example, Xtended at "600x300" gives (2576, 642).
        var xScale = xDpi switch
        {
            300 => 1,
            600 => 2,
            1200 => 4,
            _ => 1,
        };

        var yScale = yDpi switch
        {
            300 => 1,
            600 => 2,
            _ => 1,
        };

        var (cardWidth, cardHeight) = GetCardDimensions(size);

        return (cardWidth * xScale, cardHeight * yScale);
    }
}
