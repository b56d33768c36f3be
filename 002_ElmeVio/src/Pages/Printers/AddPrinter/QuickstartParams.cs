namespace ElmeVio.Pages.Printers.AddPrinter
{
    /// <summary>
    /// The query parameter names of the Quickstart page.
    /// </summary>
    public static class QuickstartParams
    {
        public const string IpAddress = nameof(Quickstart.IpAddress);
        public const string Step = nameof(Quickstart.Step);
    }
}
