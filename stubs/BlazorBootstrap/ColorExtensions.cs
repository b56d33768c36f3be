// Stands in for Blazor.Bootstrap: its colour extension.
using System.Drawing;

namespace BlazorBootstrap;

public static class ColorExtensions
{
    /// <summary>"#RRGGBB", e.g. "#FF8000".</summary>
    public static string ToHexString(this Color color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}";
}
