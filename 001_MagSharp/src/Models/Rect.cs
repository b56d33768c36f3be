namespace MagSharp.Models;

/// <summary>
/// A rectangle.
/// </summary>
public record Rect
{
    /// <summary>
    /// Gets the pixel X position.
    /// </summary>
    public int X { get; init; }

    /// <summary>
    /// Gets the pixel Y position.
    /// </summary>
    public int Y { get; init; }

    /// <summary>
    /// Gets the width in pixels.
    /// </summary>
    public int Width { get; init; }

    /// <summary>
    /// Gets the height in pixels.
    /// </summary>
    public int Height { get; init; }
}
