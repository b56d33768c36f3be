/*
 * Shows a native folder chooser and returns the chosen path, or null when the user gives none. On
 * Windows it opens the shell's folder browser, turns the returned item ID list into a file-system
 * path and frees the list. On any other system it hands over to FileDialogs.RunZenity with the
 * directory option.
 */
using System.Text;

namespace ElmeVio.FilePickers;

/// <summary>
/// Asks the user for a folder. Returns its path, or null when cancelled.
/// </summary>
public static class FolderPicker
{
    public static string? Show()
    {
        if (OperatingSystem.IsWindows())
        {
            var bi = new FileDialogs.BrowseInfo
            {
                Owner = FileDialogs.GetActiveWindow(),
                DisplayName = new string('\0', FileDialogs.MaxPath),
                Flags = FileDialogs.BIF_RETURNONLYFSDIRS | FileDialogs.BIF_NEWDIALOGSTYLE
            };
            var pidl = FileDialogs.SHBrowseForFolder(ref bi);
            // A zero item ID list means the dialog was cancelled, and there is nothing to free.
            if (pidl == IntPtr.Zero)
            {
                return null;
            }
            try
            {
                var path = new StringBuilder(FileDialogs.MaxPath);
                return FileDialogs.SHGetPathFromIDList(pidl, path) ? path.ToString() : null;
            }
            finally
            {
                // Frees the shell-allocated list whether or not it converted to a path.
                FileDialogs.CoTaskMemFree(pidl);
            }
        }

        return FileDialogs.RunZenity("--directory");
    }
}
