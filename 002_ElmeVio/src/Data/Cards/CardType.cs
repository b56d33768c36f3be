using MagSharp.Enums;
using System.Globalization;

namespace ElmeVio.Data.Cards;

/// <summary>
/// CardType holds the card size needed to generate commands for a print.
/// </summary>
public class CardType
{

    /// <summary>
    /// List of all card types recognised by the designer, the target printer may limit this.
    /// </summary>
    public static readonly List<CardType> AllTypes = [
        new() { namePrefix = "CR80", widthMM = 86.0f, heightMM = 54.0f, CardSize = CardSize.CR80 },
        new() { namePrefix = "CR79", widthMM = 83.9f, heightMM = 51.0f, CardSize = CardSize.CR79 },
        new() { namePrefix = "Xtended", widthMM = 109.0f, heightMM = 54.0f, allowDoubleSided = false, CardSize = CardSize.Xtended, },
        new() { namePrefix = "Xtended (140mm)", widthMM = 140.0f, heightMM = 54.0f, allowDoubleSided = false, CardSize = CardSize.Xtended140 }
    ];
    /// <summary>
    /// Set by callers; nothing here reads it.
    /// </summary>
    public bool selected;

    /// <summary>
    /// Returns a list of card types supported by the connected printer.
    /// </summary>
    public static List<CardType> GetSupportedCardTypes(Printer.PrinterModelInfo modelInfo)
    {
        List<CardType> validTypes = [];
        List<CardSize> supportedSizes = [];
        // Order follows the model flags, but AllTypes.Where keeps the AllTypes order in the
        // result.
        if (modelInfo.SupportsCR80) supportedSizes.Add(CardSize.CR80);
        if (modelInfo.SupportsCR79) supportedSizes.Add(CardSize.CR79);
        if (modelInfo.SupportsXtended) supportedSizes.Add(CardSize.Xtended);
        if (modelInfo.SupportsXtended140) supportedSizes.Add(CardSize.Xtended140);

        validTypes.AddRange(AllTypes.Where(ct => supportedSizes.Contains(ct.CardSize)));
        return validTypes;
    }

    public string name => GetName();

    public float widthMM { get; set; }

    public float heightMM { get; set; }


    /// <summary>
    /// Gets or sets a value indicating whether two sided printing is permitted to this size of card
    /// </summary>
    public bool allowDoubleSided { get; set; } = true;

    public string namePrefix { get; private set; } = string.Empty;


    public CardSize CardSize { get; set; }

    /// <summary>
    /// Pixel dimensions are scaled by 0.1 and formatted invariantly so a comma never appears as the
    /// decimal separator in CSS.
    /// </summary>
    public string widthPX => (widthPixels * 0.1f).ToString(CultureInfo.InvariantCulture) + "px";

    public string heightPX => (heightPixels * 0.1f).ToString(CultureInfo.InvariantCulture) + "px";

    public int widthPixels => MagSharp.Constants.CardDimension.GetCardDimensions(CardSize).Item1;

    public int heightPixels => MagSharp.Constants.CardDimension.GetCardDimensions(CardSize).Item2;

    /// <summary>
    /// Extracts the size of the card from the JSON and returns the matching 
    /// CardType value
    /// </summary>
    /// <see cref="CardType.AllTypes"/>
    public static CardType ExtractFromJson(string json)
    {
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.TryGetProperty("about", out var about) &&
                about.TryGetProperty("type", out var typeObj) &&
                typeObj.TryGetProperty("name", out var nameObj) &&
                nameObj.GetString() is string cardTypeName)
            {
                // Matched by display name, so renaming a namePrefix makes saved cards using the
                // old name load as CR80.
                return AllTypes.FirstOrDefault(x => x.name == cardTypeName, AllTypes[0]);
            }
        }
        catch (Exception) { }
        return AllTypes[0];
    }

    public string GetSizeString(string unitsOfMeasurement)
    {
        // Anything other than exactly "mm" is shown in inches.
        if (unitsOfMeasurement == "mm")
            return $"{widthMM}mm x {heightMM}mm";
        else
            return $"{MMtoIN(widthMM):0.000}\" x {MMtoIN(heightMM):0.000}\"";
    }

    /// <summary>
    /// Truncates toward zero; for example, 86 mm at 150 dpi is 86 * 5.9055, about 507.87, giving
    /// 507.
    /// </summary>
    public static int MMtoPX(float mm, int dpi = 150) => (int)(mm * (dpi / 25.4f));

    /// <summary>
    /// Rounded to three places to match the display; for example, 54 mm gives 2.126.
    /// </summary>
    public static float MMtoIN(float mm) => (float)Math.Round(mm / 25.4f, 3);

    private string GetName()
    {
        return namePrefix;
    }
}

/// <summary>
/// Mutable struct; changing an entry read from the list only alters a copy, which is why
/// CardService replaces entries by index.
/// </summary>
public struct RecentCardEntry
{
    public CardFile CardFile { get; set; }
    /// <summary>
    /// Opened from the default directory, do not add to recently opened file list if opened
    /// </summary>
    public bool HarvestedFromDefault { get; set; }
    public RecentCardEntry(CardFile cardFile, bool harvestedFromDefault)
    {
        CardFile = cardFile;
        HarvestedFromDefault = harvestedFromDefault;
    }
}
