using System;

namespace ElmeVio.Platforms.Windows;

/// <summary>
/// Swaps the system cursors for the crosshair while the eyedropper picks, over every window, and
/// puts the user's cursors back afterwards. Windows only.
/// </summary>
public static class CursorManager
{
    private const int IDC_CROSS = 32515;
    private const uint SPI_SETCURSORS = 0x0057;

    /// <summary>
    /// OCR_NORMAL, OCR_IBEAM and OCR_HAND: the cursors a pick may show over other windows.
    /// </summary>
    private static readonly uint[] _replacedCursors = [32512, 32513, 32649];

    private static bool _cursorsReplaced;

    public static void SetColorPickerCursor()
    {
        var cross = Win32Apis.LoadCursor(IntPtr.Zero, IDC_CROSS);
        foreach (var id in _replacedCursors)
        {
            // SetSystemCursor destroys the handle it is given, so each cursor gets its own copy.
            Win32Apis.SetSystemCursor(Win32Apis.CopyIcon(cross), id);
        }
        _cursorsReplaced = true;
    }

    /// <summary>
    /// Reloads the user's cursor scheme, only when SetColorPickerCursor replaced it; otherwise it
    /// calls nothing.
    /// </summary>
    public static void RestoreOriginalCursors()
    {
        if (!_cursorsReplaced)
        {
            return;
        }
        Win32Apis.SystemParametersInfo(SPI_SETCURSORS, 0, IntPtr.Zero, 0);
        _cursorsReplaced = false;
    }
}
