namespace ElmeVio.Interfaces
{
    /// <summary>
    /// The inputs the colour picker shows, in the order its mode button cycles through them.
    /// Stored in the settings as HubSettings.PreferredColorPickerMode.
    /// </summary>
    public enum ColorPickerMode
    {
        RGB,
        CMY,
        HSL,
        HEX
    }
}
