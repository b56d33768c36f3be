namespace ElmeVio.FilePickers;

/// <summary>
/// Asks the user for one existing file. fileTypes is either patterns ("*.csv", "*.xlsx") shown as
/// one filter, or a single "Name|patterns" filter ("BMP files (*.bmp)|*.bmp"; more pairs may
/// follow, separated by '|', patterns separated by ';'). Returns the path, or null when cancelled.
/// </summary>
public static class FileOpenPicker
{
    public static string? Show(params string[] fileTypes)
    {
        // Name and patterns of each filter.
        var filters = new List<(string name, string patterns)>();
        if (fileTypes.Length == 1 && fileTypes[0].Contains('|'))
        {
            var parts = fileTypes[0].Split('|');
            for (int i = 0; i + 1 < parts.Length; i += 2)
            {
                filters.Add((parts[i], parts[i + 1]));
            }
        }
        else if (fileTypes.Length > 0)
        {
            filters.Add((string.Join(";", fileTypes), string.Join(";", fileTypes)));
        }

        if (OperatingSystem.IsWindows())
        {
            var ofn = new FileDialogs.OpenFileName
            {
                Filter = filters.Count > 0 ? string.Concat(filters.Select(f => f.name + "\0" + f.patterns + "\0")) + "\0" : null,
                Flags = FileDialogs.OFN_FILEMUSTEXIST | FileDialogs.OFN_PATHMUSTEXIST | FileDialogs.OFN_NOCHANGEDIR
            };
            return FileDialogs.GetOpenFileName(ofn) ? ofn.File : null;
        }

        return FileDialogs.RunZenity(filters.Select(f => $"--file-filter={f.name} | {f.patterns.Replace(';', ' ')}").ToArray());
    }
}
