using ExcelDataReader;
using CsvHelper;
using CsvHelper.Configuration;
using System.Globalization;
using System.Data;

namespace ElmeVio.Data.Spreadsheets;

/// <summary>
/// Handles the importing and merging of spreadsheet data into a <see cref="Spreadsheet"/> instance.
/// </summary>
public static class SpreadsheetImporter
{
    /// <summary>
    /// Indicates that imported data should be skipped.
    /// </summary>
    public const string DoNotImport = "__DO_NOT_IMPORT__";

    /// <summary>
    /// Indicates that a new column should be created for the imported data.
    /// </summary>
    public const string NewColumn = "__NEW_COLUMN__";

    /// <summary>
    /// The type identifier used for columns containing images.
    /// </summary>
    public const string ImageColumnType = "PlaceholderImage";

    /// <summary>
    /// The type identifier used for columns containing standard text data.
    /// </summary>
    public const string TextColumnType = "text";

    /// <summary>
    /// Imports a spreadsheet from the specified path and returns a <see cref="Spreadsheet"/> instance.
    /// </summary>
    /// <param name="pathToImport">The file path to import from.</param>
    /// <param name="firstRowAsHeaders">Whether the first row should be treated as column headers.</param>
    /// <param name="convertFilePathsToImages">Whether to convert file paths to embedded images.</param>
    /// <param name="progress">Progress reporting callback (0–100).</param>
    /// <param name="isCancelled">Cancellation check function.</param>
    /// <returns>The imported <see cref="Spreadsheet"/>.</returns>
    public static Spreadsheet ImportSpreadsheet(
        string pathToImport,
        bool firstRowAsHeaders,
        bool convertFilePathsToImages,
        IProgress<int> progress,
        Func<bool> isCancelled)
    {
        // Reading fails with NotSupportedException for any extension other than .xlsx, .xls or
        // .csv, before any spreadsheet object is created.
        var dataModel = ReadDataModel(pathToImport, firstRowAsHeaders);
        var spreadsheet = new Spreadsheet(dataModel);

        // A false result means the user cancelled mid-conversion, and null is returned instead of
        // a partly converted sheet; progress then never reaches 100.
        if (convertFilePathsToImages && !ConvertFilePathsToImages(spreadsheet, dataModel, progress, isCancelled))
            return null;

        progress.Report(100);
        return spreadsheet;
    }

    /// <summary>
    /// Merges an external spreadsheet into an existing data model, returning a new <see cref="Spreadsheet"/> instance.
    /// </summary>
    /// <param name="pathToImport">The path of the spreadsheet to import.</param>
    /// <param name="existing">The existing <see cref="SpreadsheetDataModel"/> to merge with.</param>
    /// <param name="pruneDuplicateRows">Whether to remove duplicate rows after merging.</param>
    /// <param name="firstRowAsHeaders">Whether the first row should be treated as headers.</param>
    /// <param name="convertFilePathsToImages">Whether to convert file paths to images.</param>
    /// <param name="columnMapping">Mapping of incoming columns to target ones (or <see cref="DoNotImport"/>/<see cref="NewColumn"/>).</param>
    /// <param name="progress">Progress reporting callback.</param>
    /// <param name="isCancelled">Cancellation check function.</param>
    /// <returns>The merged <see cref="Spreadsheet"/> instance.</returns>
    public static Spreadsheet MergeWithExisting(
        string pathToImport,
        SpreadsheetDataModel existing,
        bool pruneDuplicateRows,
        bool firstRowAsHeaders,
        bool convertFilePathsToImages,
        Dictionary<string, string> columnMapping,
        IProgress<int> progress,
        Func<bool> isCancelled)
    {
        // ImportSpreadsheet can return null on cancellation, so the cancellation check below must
        // run before newSpreadsheet is dereferenced.
        using var newSpreadsheet = ImportSpreadsheet(pathToImport, firstRowAsHeaders, convertFilePathsToImages, progress, isCancelled);
        if (isCancelled())
            return null;

        // Mapping is applied to the imported model only, so its renamed titles line up with
        // existing titles before the columns are merged by title.
        var importedModel = newSpreadsheet.GetDataModel();
        ApplyColumnMapping(importedModel, columnMapping);

        // Columns are matched by title text, not by letter key, so an incoming column only joins
        // an existing one when the titles are identical.
        var mergedModel = MergeColumnDefinitions(existing, importedModel);
        MergeRowData(mergedModel, existing, importedModel);
        foreach (var (key, title) in mergedModel.Titles.Where(kvp => kvp.Value.StartsWith(NewColumn)).ToList())
            mergedModel.Titles[key] = title[NewColumn.Length..];
        // Images are merged after rows; on a duplicate file name the imported thumbnail replaces
        // the existing one.
        MergeImages(mergedModel, existing, importedModel);

        if (pruneDuplicateRows)
            RemoveDuplicateRows(mergedModel);

        var merged = new Spreadsheet(mergedModel);
        // Full-size images from the new import are copied onto the merged sheet, since the merged
        // model was built only from thumbnails and row data.
        merged.CopyImagesFrom(newSpreadsheet);
        return merged;
    }

    /// <summary>
    /// Extracts header titles from a spreadsheet file.
    /// </summary>
    /// <param name="path">Path to the spreadsheet file.</param>
    /// <param name="useFirstRow">Whether to use the first row as headers.</param>
    /// <returns>Array of column titles.</returns>
    public static string[] GetHeadersFromFile(string path, bool useFirstRow = true)
    {
        var dataModel = ReadDataModel(path, useFirstRow);
        return dataModel.Titles.Values.ToArray();
    }

    /// <summary>
    /// Converts a zero-based index to spreadsheet-style letters, e.g. 0 gives "A", 25 gives "Z", 26
    /// gives "AA", 27 gives "AB". A negative index returns an empty string.
    /// </summary>
    public static string GetColumnLetter(int index)
    {
        string result = string.Empty;
        while (index >= 0)
        {
            char letter = (char)('A' + (index % 26));
            result = letter + result;
            // Subtracting one after dividing makes the scheme bijective (no zero digit), which is
            // why 26 becomes "AA" rather than "BA".
            index = (index / 26) - 1;
        }
        return result;
    }

    /// <summary>
    /// Applies a mapping from import source columns to destination ones.
    /// </summary>
    private static void ApplyColumnMapping(SpreadsheetDataModel importedModel, Dictionary<string, string> columnMapping)
    {
        var columnsToDelete = new List<string>();

        foreach (var (incomingColumnName, targetColumnOrAction) in columnMapping)
        {
            // Blank targets are left untouched, so the incoming column keeps its own title.
            if (string.IsNullOrWhiteSpace(targetColumnOrAction))
                continue;

            var incomingTitleKey = importedModel.GetAllColumnTitles()
                .FirstOrDefault(kvp => kvp.Value == incomingColumnName);

            // Mapping entries naming a title that is not in the file are ignored.
            if (string.IsNullOrEmpty(incomingTitleKey.Key))
                continue;

            if (targetColumnOrAction == DoNotImport)
                columnsToDelete.Add(incomingTitleKey.Key);
            else if (targetColumnOrAction == NewColumn)
                // Marked so that the merge by title does not join it to an existing column of the
                // same title; the mark is taken off once the rows are merged.
                importedModel.Titles[incomingTitleKey.Key] = NewColumn + incomingColumnName;
            else
                importedModel.Titles[incomingTitleKey.Key] = targetColumnOrAction;
        }

        // Deletions are collected first and applied afterwards so the title dictionary is not
        // modified while mappings are still being looked up against it.
        foreach (var key in columnsToDelete)
        {
            importedModel.Titles.Remove(key);
            importedModel.Columns.Remove(key);

            foreach (var row in importedModel.Data)
                row.Remove(key);
        }
    }

    private static SpreadsheetDataModel MergeColumnDefinitions(SpreadsheetDataModel existingModel, SpreadsheetDataModel imported)
    {
        var mergedModel = new SpreadsheetDataModel();
        // Existing titles come first, so existing columns keep their relative order and new titles
        // are appended. Each incoming title joins one existing column of that title that no
        // earlier incoming column joined, so columns that share a title within one file stay
        // apart.
        var existingTitles = existingModel.GetAllColumnTitles().Values.ToList();
        var unmatchedTitles = existingTitles.ToList();
        var allTitles = existingTitles.Concat(imported.GetAllColumnTitles().Values.Where(title => !unmatchedTitles.Remove(title))).ToList();

        for (int i = 0; i < allTitles.Count; i++)
        {
            // Merged columns are re-lettered from "A" in order, so a column's key in the result
            // can differ from its key in either source.
            string columnKey = GetColumnLetter(i);
            string title = allTitles[i];
            string colType = GetColumnTypeForTitle(title, existingModel, imported);

            mergedModel.Columns[columnKey] = colType;
            mergedModel.Titles[columnKey] = title;
        }

        return mergedModel;
    }

    /// <summary>
    /// An image column on either side wins over text, so a merge never turns an image column back
    /// into text.
    /// </summary>
    private static string GetColumnTypeForTitle(string title, SpreadsheetDataModel existingModel, SpreadsheetDataModel imported)
    {
        var existingMatch = existingModel.Titles
            .FirstOrDefault(kvp => kvp.Value == title);

        if (!string.IsNullOrEmpty(existingMatch.Key) &&
            existingModel.Columns.TryGetValue(existingMatch.Key, out var existingColType) &&
            existingColType == ImageColumnType)
        {
            return ImageColumnType;
        }

        var incomingMatch = imported.Titles
            .FirstOrDefault(kvp => kvp.Value == title);

        if (!string.IsNullOrEmpty(incomingMatch.Key) &&
            imported.Columns.TryGetValue(incomingMatch.Key, out var incomingColType) &&
            incomingColType == ImageColumnType)
        {
            return ImageColumnType;
        }

        return TextColumnType;
    }

    private static void MergeRowData(SpreadsheetDataModel result, SpreadsheetDataModel existingModel, SpreadsheetDataModel imported)
    {
        // Rows from the existing model come first, which lets duplicate pruning keep the existing
        // copy of a repeated row.
        result.Data.AddRange(existingModel.Data.Select(row => RemapRow(row, existingModel.GetAllColumnTitles(), result.GetAllColumnTitles())));
        result.Data.AddRange(imported.Data.Select(row => RemapRow(row, imported.GetAllColumnTitles(), result.GetAllColumnTitles())));
    }

    private static Dictionary<string, string> RemapRow(
        Dictionary<string, string> oldRow,
        Dictionary<string, string> oldTitles,
        Dictionary<string, string> newTitles)
    {
        var newRow = new Dictionary<string, string>();
        // Each source column fills one merged column, so the second column of a title fills the
        // second merged column of that title.
        var unmatchedTitles = new Dictionary<string, string>(oldTitles);
        foreach (var (newKey, title) in newTitles)
        {
            var oldKey = unmatchedTitles.FirstOrDefault(kvp => kvp.Value == title).Key;
            if (oldKey != null)
                unmatchedTitles.Remove(oldKey);
            // Cells whose title is absent from the source become empty strings, so every merged
            // row has a value for every merged column.
            newRow[newKey] = oldKey != null && oldRow.TryGetValue(oldKey, out var value) ? value : string.Empty;
        }
        return newRow;
    }

    private static void MergeImages(SpreadsheetDataModel merged, SpreadsheetDataModel existing, SpreadsheetDataModel imported)
    {
        foreach (var kvp in existing.Images)
            merged.Images[kvp.Key] = kvp.Value;

        foreach (var kvp in imported.Images)
            merged.Images[kvp.Key] = kvp.Value;
    }

    private static SpreadsheetDataModel ReadDataModel(string path, bool firstRowAsHeaders)
    {
        string extension = Path.GetExtension(path).ToLowerInvariant();
        return extension switch
        {
            ".xlsx" => ReadExcelFile(path, firstRowAsHeaders),
            ".xls" => ReadExcelFile(path, firstRowAsHeaders),
            ".csv" => ReadCsvFile(path, firstRowAsHeaders),
            _ => throw new NotSupportedException($"File extension '{extension}' is not supported for import."),
        };
    }

    private static SpreadsheetDataModel ReadExcelFile(string path, bool firstRowAsHeaders)
    {
        // Registering the code-pages provider lets ExcelDataReader decode the legacy encodings
        // used by .xls files on .NET.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        // FileShare.ReadWrite lets the file be read while another program, such as Excel, still
        // has it open.
        using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = ExcelReaderFactory.CreateReader(stream);
        return ReadFileFromExcelReader(reader, firstRowAsHeaders);
    }

    private static SpreadsheetDataModel ReadCsvFile(string path, bool firstRowAsHeaders)
    {
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

        var model = new SpreadsheetDataModel();
        var columnKeys = new List<string>();

        var config = new CsvConfiguration(CultureInfo.InvariantCulture)
        {
            HasHeaderRecord = firstRowAsHeaders,
            MissingFieldFound = null,
            BadDataFound = null,
            TrimOptions = TrimOptions.Trim
        };

        using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
        using var csv = new CsvReader(reader, config);

        if (firstRowAsHeaders)
        {
            csv.Read();
            csv.ReadHeader();

            if (csv.HeaderRecord is string[] headers)
            {
                for (int i = 0; i < headers.Length; i++)
                {
                    var key = GetColumnLetter(i);
                    columnKeys.Add(key);
                    model.Columns[key] = TextColumnType;
                    model.Titles[key] = headers[i] ?? string.Empty;
                }
            }
        }

        // Read data rows
        while (csv.Read())
        {
            // Only the first record sets the column count; later fields past that count are
            // dropped when the row is mapped.
            var fields = csv.Parser?.Record;
            if (fields is null || fields.Length == 0)
                continue;

            // Generate keys/titles if not using headers
            if (columnKeys.Count == 0)
            {
                for (int i = 0; i < fields.Length; i++)
                {
                    var key = GetColumnLetter(i);
                    columnKeys.Add(key);
                    model.Columns[key] = TextColumnType;
                    // Without headers, each column's title is its own letter, e.g. "A".
                    model.Titles[key] = key;
                }
            }

            // Skip completely empty rows
            bool isEmptyRow = true;
            foreach (var field in fields)
            {
                if (!string.IsNullOrWhiteSpace(field))
                {
                    isEmptyRow = false;
                    break;
                }
            }
            if (isEmptyRow)
                continue;

            // Map the fields to columns
            var row = new Dictionary<string, string>();
            for (int i = 0; i < fields.Length && i < columnKeys.Count; i++)
            {
                var key = columnKeys[i];
                row[key] = fields[i] ?? string.Empty;
            }

            model.Data.Add(row);
        }

        return model;
    }

    private static SpreadsheetDataModel ReadFileFromExcelReader(IExcelDataReader reader, bool firstRowAsHeaders)
    {
        var model = new SpreadsheetDataModel();
        var columnKeys = new List<string>();

        // If the file is empty, Read returns false and no headers are created.
        if (firstRowAsHeaders && reader.Read())
        {
            for (int i = 0; i < reader.FieldCount; i++)
            {
                var header = reader.GetValue(i)?.ToString() ?? string.Empty;
                var key = GetColumnLetter(i);
                columnKeys.Add(key);
                model.Columns[key] = TextColumnType;
                model.Titles[key] = header;
            }
        }

        while (reader.Read())
        {
            // Only the first data row sets the column count; later rows' extra cells are dropped.
            if (columnKeys.Count == 0)
            {
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    var key = GetColumnLetter(i);
                    columnKeys.Add(key);
                    model.Columns[key] = TextColumnType;
                    model.Titles[key] = key;
                }
            }

            bool isEmptyRow = true;
            for (int i = 0; i < reader.FieldCount; i++)
            {
                if (reader.GetValue(i) != null && !string.IsNullOrWhiteSpace(reader.GetValue(i).ToString()))
                {
                    isEmptyRow = false;
                    break;
                }
            }

            if (isEmptyRow)
                continue;

            var row = new Dictionary<string, string>();
            for (int i = 0; i < reader.FieldCount && i < columnKeys.Count; i++)
            {
                var key = columnKeys[i];
                row[key] = reader.GetValue(i)?.ToString() ?? string.Empty;
            }

            model.Data.Add(row);
        }

        return model;
    }

    /// <summary>
    /// Removes duplicate rows from a <see cref="SpreadsheetDataModel"/>.
    /// </summary>
    private static void RemoveDuplicateRows(SpreadsheetDataModel model)
    {
        var uniqueRows = new List<Dictionary<string, string>>();
        var seenRows = new HashSet<string>();

        foreach (var row in model.Data)
        {
            // The key joins cells in column order with "|", so rows whose cells differ only in
            // where a "|" falls can produce the same key and be treated as duplicates.
            string rowKey = string.Join("|", model.Columns.Keys.Select(key =>
                row.ContainsKey(key) ? row[key]?.ToString() ?? string.Empty : string.Empty));

            if (!seenRows.Contains(rowKey))
            {
                seenRows.Add(rowKey);
                uniqueRows.Add(row);
            }
        }

        model.Data = uniqueRows;
    }

    /// <summary>
    /// Converts file paths in the model to embedded images.
    /// </summary>
    private static bool ConvertFilePathsToImages(Spreadsheet spreadsheet, SpreadsheetDataModel dataModel,
        IProgress<int> progress, Func<bool> isCancelled)
    {
        // Total counts every cell, including ones that are not image paths, so progress moves
        // evenly over all cells. With no rows the loop never reports, so there is no division by
        // zero.
        int total = dataModel.Data.Sum(row => row.Count);
        int processed = 0;

        foreach (var row in dataModel.Data)
        {
            foreach (var key in row.Keys.ToList())
            {
                string path = row[key]?.ToString() ?? string.Empty;

                if (IsValidImageFile(path))
                {
                    try
                    {
                        var (full, thumbnail) = ImageUtils.ImagePathToBase64AndThumbnail(path);
                        string fileName = Path.GetFileName(path);

                        // Images are keyed by file name alone, so two paths with the same file
                        // name share one image entry.
                        spreadsheet.SetImage(fileName, full);
                        dataModel.Images[fileName] = thumbnail;
                        row[key] = fileName;

                        if (dataModel.Columns.ContainsKey(key))
                            dataModel.Columns[key] = ImageColumnType;
                    }
                    catch
                    {
                        // Skip invalid image
                        continue;
                    }
                }

                processed++;
                progress.Report((int)(100f * processed / total));

                if (isCancelled())
                    return false;
            }
        }

        // Writing the JSON back stores the changed cell values and column types; it only happens
        // when conversion was not cancelled.
        spreadsheet.SetJson(dataModel.ToJson());
        return true;
    }

    private static bool IsValidImageFile(string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;

            string[] validExtensions =
            [
                ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tiff", ".tif", ".webp"
            ];

            string extension = Path.GetExtension(path).ToLowerInvariant();
            // The file must exist as well as have an image extension. Paths that throw during
            // checking count as not an image.
            return File.Exists(path) && validExtensions.Contains(extension);
        }
        catch
        {
            return false;
        }
    }
}
