using MagSharp.Enums;

namespace MagSharp.Models;

/// <summary>
/// Options for magnetic encoding.
/// </summary>
public record MagEncodingOptions
{
    /// <summary>
    /// Gets the target coercivity.
    /// </summary>
    public Coercivity Coercivity { get; init; }

    /// <summary>
    /// Gets the data to write to track 1.
    /// </summary>
    public string Track1 { get; init; } = string.Empty;

    /// <summary>
    /// Gets the data to write to track 2.
    /// </summary>
    public string Track2 { get; init; } = string.Empty;

    /// <summary>
    /// Gets the data to write to track 3.
    /// </summary>
    public string Track3 { get; init; } = string.Empty;
}
