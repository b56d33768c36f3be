namespace ElmeVio.Components.HUBColorPicker
{
    /// <summary>
    /// Text forms of a ColorPickerColor: Hex is "#rrggbb", RGB is "rgb(r,g,b)".
    /// </summary>
    public enum HUBColorOutputFormats
    {
        Hex,
        RGB
    }
}
