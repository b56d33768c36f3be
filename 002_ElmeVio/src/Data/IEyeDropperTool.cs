namespace ElmeVio.Data
{
    /// <summary>
    /// Picks a colour from anywhere on the screen. Activate starts one pick; ColorSelected then
    /// carries the picked colour as a hex string.
    /// </summary>
    public interface IEyeDropperTool
    {
        event EventHandler<string> ColorSelected;

        void Activate();
    }
}
