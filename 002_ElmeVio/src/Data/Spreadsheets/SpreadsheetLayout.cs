using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElmeVio.Data.Spreadsheets;

/// <summary>
/// Defines the structure of a spreadsheet, including column names, titles, and the definition file source.
/// </summary>
public class SpreadsheetLayout
{
    /// <summary>
    /// Gets the number of columns defined in the spreadsheet layout.
    /// </summary>
    [JsonIgnore]
    public int ColumnCount => Columns.Count;

    /// <summary>
    /// Determines whether the specified object is equal to the current <see cref="SpreadsheetLayout"/> instance.
    /// </summary>
    /// <param name="obj">The object to compare with the current instance.</param>
    /// <returns><c>true</c> if the specified object is equal to the current instance; otherwise, <c>false</c>.</returns>
    public override bool Equals(object? obj)
    {
        // Key and value order must match too, so layouts with the same columns in a different
        // order are unequal. Path is not compared.
        if (obj is not SpreadsheetLayout other)
            return false;

        if (ColumnCount != other.Columns.Count)
            return false;

        if (!Columns.Keys.SequenceEqual(other.Columns.Keys))
            return false;

        if (!Columns.Values.SequenceEqual(other.Columns.Values))
            return false;

        if (!Titles.Keys.SequenceEqual(other.Titles.Keys))
            return false;

        if (!Titles.Values.SequenceEqual(other.Titles.Values))
            return false;

        return true;
    }

    /// <summary>
    /// Extracts the <see cref="SpreadsheetLayout"/> from a JSON string if present.
    /// </summary>
    /// <param name="json">The JSON string containing the spreadsheet definition.</param>
    /// <returns>The extracted <see cref="SpreadsheetLayout"/> or <c>null</c> if not found.</returns>
    public static SpreadsheetLayout? ExtractFromJson(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // The layout is read only from a top-level "spreadsheet" property. Its absence or
            // invalid JSON gives null.
            if (root.TryGetProperty("spreadsheet", out var spreadsheetElement))
            {
                return JsonSerializer.Deserialize<SpreadsheetLayout>(spreadsheetElement.GetRawText());
            }
        }
        catch
        {
            // Swallow exceptions, since JSON parsing is best-effort
        }

        return null;
    }

    /// <summary>
    /// Serializes the current <see cref="SpreadsheetLayout"/> into a JSON string.
    /// </summary>
    /// <returns>A JSON representation of the layout.</returns>
    public string ToJson()
    {
        return JsonSerializer.Serialize(this);
    }

    /// <summary>
    /// Gets the list of columns that were changed between this layout and another.
    /// </summary>
    /// <param name="other">The other layout to compare with.</param>
    /// <returns>A list of column IDs that changed.</returns>
    public List<string> GetChangedColumns(SpreadsheetLayout other)
    {
        var changed = new List<string>();

        // Only this layout's keys are checked, so columns that exist only in other are not
        // reported.
        foreach (var key in Columns.Keys)
        {
            if (!other.Columns.ContainsKey(key) || other.Columns[key] != Columns[key])
            {
                changed.Add(key);
            }
        }

        return changed;
    }

    /// <summary>
    /// The file path of the definition JSON used to generate this layout.
    /// </summary>
    [JsonPropertyName("path")]
    public string Path { get; set; } = string.Empty;

    /// <summary>
    /// Mapping from column ID (e.g., "A") to column definition name.
    /// </summary>
    [JsonPropertyName("columns")]
    public Dictionary<string, string> Columns { get; set; } = new();

    /// <summary>
    /// Mapping from column ID to human-readable title.
    /// </summary>
    [JsonPropertyName("titles")]
    public Dictionary<string, string> Titles { get; set; } = new();
}
