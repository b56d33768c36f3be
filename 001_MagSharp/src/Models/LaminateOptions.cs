namespace MagSharp.Models;

/// <summary>
/// Options for laminate.
/// </summary>
public record LaminateOptions
{
    /// <summary>
    /// Gets the temperature setting.
    /// </summary>
    public int Temperature { get; init; }

    /// <summary>
    /// Gets the speed setting.
    /// </summary>
    public int Speed { get; init; }

    /// <summary>
    /// Gets the patch adjustment.
    /// </summary>
    public int PatchAdjust { get; init; }
}
