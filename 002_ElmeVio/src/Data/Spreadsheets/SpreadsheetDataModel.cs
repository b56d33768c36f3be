/*
 * Holds a spreadsheet's JSON content: column types, column titles, images and rows of key-value
 * cells, with helpers to look up a column's type and build a complete title map.
 */
namespace ElmeVio.Data.Spreadsheets
{
    using System.Text.Json;
    using System.Text.Json.Serialization;

    public class SpreadsheetDataModel
    {
        /// <summary>
        /// Property names match case-insensitively; the JSON literal null gives a null result.
        /// </summary>
        public static SpreadsheetDataModel? FromJson(string json)
        {
            return JsonSerializer.Deserialize<SpreadsheetDataModel>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }

        public string ToJson()
        {
            return JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
        }

        [JsonPropertyName("columns")]
        public Dictionary<string, string> Columns { get; set; } = [];

        [JsonPropertyName("titles")]
        public Dictionary<string, string> Titles { get; set; } = [];

        [JsonPropertyName("images")]
        public Dictionary<string, string> Images { get; set; } = [];

        [JsonPropertyName("data")]
        public List<Dictionary<string, string>> Data { get; set; } = [];

        /// <summary>
        /// Falls back to SpreadsheetImporter.TextColumnType when Columns is null or lacks the key.
        /// </summary>
        public string GetColumnType(string key)
        {
            if (Columns != null && Columns.TryGetValue(key, out string? value))
            {
                return value;
            }
            else
            {
                return SpreadsheetImporter.TextColumnType;
            }
        }

        /// <summary>
        /// Example: Titles {"b": "", "a": "Alpha"} and one row {"c": "1"} give a→Alpha, b→b, c→c,
        /// built in key order, so every key seen in titles or rows gets a non-blank title.
        /// </summary>
        public Dictionary<string, string> GetAllColumnTitles()
        {
            Dictionary<string, string> allTitles = new Dictionary<string, string>(Titles);
            foreach (var row in Data)
            {
                foreach (var key in row.Keys)
                {
                    if (!allTitles.ContainsKey(key))
                    {
                        allTitles.Add(key, key);
                    }
                }
            }
            // If the value is empty, set it to the key
            foreach (var key in allTitles.Keys.ToList())
            {
                if (string.IsNullOrWhiteSpace(allTitles[key]))
                {
                    allTitles[key] = key;
                }
            }
            // Make sure all keys are alphabetised before returning
            return allTitles.OrderBy(kvp => kvp.Key)
                            .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
        }

    }
}
