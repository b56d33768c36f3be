namespace ElmeVio.FilePickers;

/// <summary>
/// Asks the user where to save a file of the given extension (".card"), offering
/// suggestedFileName. An existing file is only chosen after the user confirms overwriting it.
/// Returns the path, or null when cancelled.
/// </summary>
public static class FileSavePicker
{
    public static string? Show(string fileExtension, string suggestedFileName)
    {
        var pattern = "*" + fileExtension;
        if (OperatingSystem.IsWindows())
        {
            var ofn = new FileDialogs.OpenFileName
            {
                Filter = pattern + "\0" + pattern + "\0\0",
                // Padded to the buffer size the dialog may fill.
                File = suggestedFileName.PadRight(FileDialogs.MaxPath, '\0'),
                DefExt = fileExtension.TrimStart('.'),
                Flags = FileDialogs.OFN_OVERWRITEPROMPT | FileDialogs.OFN_PATHMUSTEXIST | FileDialogs.OFN_NOCHANGEDIR
            };
            return FileDialogs.GetSaveFileName(ofn) ? ofn.File : null;
        }

        while (true)
        {
            var path = FileDialogs.RunZenity("--save", "--confirm-overwrite", "--filename=" + suggestedFileName, "--file-filter=" + pattern);
            if (path == null || path.EndsWith(fileExtension, StringComparison.OrdinalIgnoreCase))
            {
                return path;
            }

            // A name typed without the file type's extension gets it, as the Windows dialog's DefExt adds it.
            // zenity asked about the name as typed, so a file that the extension makes it name is asked about
            // here; on No the dialog shows again, as the Windows one stays open.
            path += fileExtension;
            if (!File.Exists(path) || FileDialogs.AskZenity($"A file named \"{Path.GetFileName(path)}\" already exists. Do you want to replace it?"))
            {
                return path;
            }
        }
    }
}
