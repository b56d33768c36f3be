namespace ElmeVio.Printer;

using System.Linq;

/// <summary>
/// Represents information about a printer model, including support for various features and sensors.
/// </summary>
public record PrinterModelInfo
{
    /// <summary>
    /// Represents an unknown printer model with default attributes.
    /// </summary>
    /// <remarks>This static instance serves as a default or fallback configuration for printers that do not
    /// match any known models.</remarks>
    public static readonly PrinterModelInfo Unknown = new PrinterModelInfo
        {
            DisplayName = "Ralrovia Printer",
            BoardType = "OEM_PRO360",
            Manufacturer = "Ralrovia",
            ModelName = "Ralrovia",
            BaseModelName = "Ralrovia",
            ImageFile = "images/printers/100.png",
            SupportsCR80 = true,
            SupportsCR79 = true,
            SupportsXtended = false,
            SupportsXtended140 = false,
            HasMidSensor = false,
            HasOptoSensors = false,
            HasHopperExitSensors = false,
            SupportsHandFeed = false
        };


    /// <summary>
    /// Gets the display name of the printer model.
    /// </summary>
    public string DisplayName { get; init; }

    /// <summary>
    /// Gets the type of the printer board.
    /// </summary>
    public string BoardType { get; init; }

    /// <summary>
    /// Gets the name of the printer manufacturer.
    /// </summary>
    public string Manufacturer { get; init; }

    /// <summary>
    /// Gets the name of the printer model.
    /// </summary>
    public string ModelName { get; init; }

    /// <summary>
    /// Gets the base model name of the printer.
    /// </summary>
    public string BaseModelName { get; init; }

    /// <summary>
    /// Gets the name of the image file associated with the printer model.
    /// </summary>
    public string ImageFile { get; init; }

    /// <summary>
    /// Gets a value indicating whether the printer supports CR80 feature.
    /// </summary>
    public bool SupportsCR80 { get; init; }

    /// <summary>
    /// Gets a value indicating whether the printer supports CR79 feature.
    /// </summary>
    public bool SupportsCR79 { get; init; }

    /// <summary>
    /// Gets a value indicating whether the printer supports Xtended mode.
    /// </summary>
    public bool SupportsXtended { get; init; }

    /// <summary>
    /// Gets a value indicating whether the printer supports 140% Xtended prints.
    /// </summary>
    public bool SupportsXtended140 { get; init; }

    /// <summary>
    /// Gets a value indicating whether the printer has a middle image sensor.
    /// </summary>
    public bool HasMidSensor { get; init; }

    /// <summary>
    /// Gets a value indicating whether the printer has Opto LEDs.
    /// </summary>
    public bool HasOptoSensors { get; init; }

    /// <summary>
    /// Gets a value indicating whether the printer has Hopper exit sensors.
    /// </summary>
    /// <remarks>Certain printers will include the Hopper exit sensors.</remarks>
    public bool HasHopperExitSensors { get; init; }

    /// <summary>
    /// Gets or init a value indicating whether the printer supports hand feed.
    /// </summary>
    public bool SupportsHandFeed { get; init; }

    /// <summary>
    /// Gets printer model information based on the specified manufacturer and model name.
    /// </summary>
    /// <param name="manufacturer">The manufacturer of the printer.</param>
    /// <param name="modelName">The model name of the printer.</param>
    /// <returns>A <see cref="PrinterModelInfo"/> object containing information about the specified printer model.</returns>
    public static PrinterModelInfo GetPrinterModelInfo(string manufacturer, string modelName)
    {
        // A manufacturer and model pair that matches no entry in PrinterModelList.AllModels falls
        // back to the shared Unknown instance, so callers never receive null from this method.
        if (!Exists(manufacturer, modelName))
            return Unknown;


        // Exists has already confirmed a match, so FirstOrDefault returns a real entry here; with
        // duplicate entries for one pair, the first in list order wins.
        return PrinterModelList.AllModels
            .FirstOrDefault(m => m.Manufacturer == manufacturer && m.ModelName == modelName);
    }

    /// <summary>
    /// Determines whether a printer model with the specified manufacturer and model name exists.
    /// </summary>
    /// <param name="manufacturer">The name of the printer manufacturer.</param>
    /// <param name="modelName">The name of the printer model.</param>
    /// <returns>True if a printer model with the specified manufacturer and model name exists; otherwise, false.</returns>
    public static bool Exists(string manufacturer, string modelName)
    {
        // Matching is an exact, case-sensitive ordinal comparison of both strings, so "ralrovia"
        // does not match "Ralrovia"; a null argument matches only entries whose field is also null.
        return PrinterModelList.AllModels.Any(m => m.Manufacturer == manufacturer && m.ModelName == modelName);
    }
}
