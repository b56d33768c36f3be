/*
 * Records one recently opened spreadsheet's path, display name and last-opened time.
 */
namespace ElmeVio.Data.Spreadsheets
{
    public class RecentSpreadsheetEntry
    {
        public string Path { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public DateTime LastOpened { get; set; } = DateTime.MinValue;
    }
}
