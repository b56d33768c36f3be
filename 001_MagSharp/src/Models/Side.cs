using MagSharp.Enums;

namespace MagSharp.Models;

/// <summary>
/// A side to print.
/// </summary>
public record Side
{
    /// <summary>
    /// Gets the image bytes.
    /// </summary>
    public byte[] Payload { get; init; } = Array.Empty<byte>();

    /// <summary>
    /// Gets the hologram resin to write to the hologram patch.
    /// </summary>
    public int HoloKote { get; init; }

    /// <summary>
    /// Gets the panel option.
    /// </summary>
    public PanelOptions Panels { get; init; }

    /// <summary>
    /// Gets the DPI mode.
    /// </summary>
    /// <value>
    /// Values are "300x300", "300x600", or "600x600".
    /// Defaults to "300x300" if not specified.
    /// Panel EYMCO does not support "600x600".
    /// </value>
    public string DpiMode { get; init; } = "300x300";

    /// <summary>
    /// Gets a value indicating whether to rewrite an existing image.
    /// </summary>
    public bool Rewrite { get; init; }

    /// <summary>
    /// Gets the hologram patch rectangle.
    /// </summary>
    public Rect HoloPatch { get; init; }

    /// <summary>
    /// Gets the magnetic stripe rectangle for any hologram laminate / patch, not erase.
    /// </summary>
    public Rect HoleA { get; init; }

    /// <summary>
    /// Gets the last magnetic stripe rectangle for the last hologram laminate or erase.
    /// </summary>
    public Rect HoleB { get; init; }

    /// <summary>
    /// Gets the options for laminate.
    /// </summary>
    public LaminateOptions Laminate { get; init; }

    /// <summary>
    /// Gets the colour power adjustment.
    /// </summary>
    public int ColourPowerAdjust { get; init; }

    /// <summary>
    /// Gets the resin power adjustment.
    /// </summary>
    public int ResinPowerAdjust { get; init; }

    /// <summary>
    /// Gets the overcoat power adjustment.
    /// </summary>
    public int OvercoatPowerAdjust { get; init; }

    /// <summary>
    /// Gets the erase power adjustment.
    /// </summary>
    public int ErasePowerAdjust { get; init; }

    /// <summary>
    /// Gets the X axis adjustment in microns.
    /// </summary>
    public int XAdjust { get; init; }

    /// <summary>
    /// Gets the Y axis adjustment in microns.
    /// </summary>
    public int YAdjust { get; init; }
}
