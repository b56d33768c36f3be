using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace ElmeVio.FilePickers;

/// <summary>
/// What the pickers share: on Windows the common dialogs of comdlg32 and shell32, shown modal to
/// the calling thread's active window; on other systems Debian's zenity file dialog.
/// </summary>
internal static class FileDialogs
{
    internal const int MaxPath = 260;
    internal const int OFN_OVERWRITEPROMPT = 0x00000002;
    /// <summary>
    /// Keeps the dialog from changing the process's current folder, which relative paths rely on.
    /// </summary>
    internal const int OFN_NOCHANGEDIR = 0x00000008;
    internal const int OFN_PATHMUSTEXIST = 0x00000800;
    internal const int OFN_FILEMUSTEXIST = 0x00001000;
    internal const uint BIF_RETURNONLYFSDIRS = 0x00000001;
    internal const uint BIF_NEWDIALOGSTYLE = 0x00000040;

    /// <summary>
    /// OPENFILENAMEW. A class, so it is passed by reference and the chosen path is copied back into
    /// File, whose length is the size of the buffer the dialog may fill.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal class OpenFileName
    {
        public int StructSize = Marshal.SizeOf<OpenFileName>();
        public IntPtr Owner = GetActiveWindow();
        public IntPtr Instance;
        public string? Filter;
        public string? CustomFilter;
        public int MaxCustomFilter;
        public int FilterIndex;
        public string File = new('\0', MaxPath);
        public int MaxFile = MaxPath;
        public string? FileTitle;
        public int MaxFileTitle;
        public string? InitialDir;
        public string? Title;
        public int Flags;
        public short FileOffset;
        public short FileExtension;
        public string? DefExt;
        public IntPtr CustData;
        public IntPtr Hook;
        public string? TemplateName;
        public IntPtr Reserved;
        public int ReservedInt;
        public int FlagsEx;
    }

    /// <summary>
    /// BROWSEINFOW.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct BrowseInfo
    {
        public IntPtr Owner;
        public IntPtr Root;
        public string DisplayName;
        public string? Title;
        public uint Flags;
        public IntPtr Callback;
        public IntPtr Param;
        public int Image;
    }

    [DllImport("comdlg32.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetOpenFileName([In, Out] OpenFileName ofn);

    [DllImport("comdlg32.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetSaveFileName([In, Out] OpenFileName ofn);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    internal static extern IntPtr SHBrowseForFolder(ref BrowseInfo bi);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool SHGetPathFromIDList(IntPtr pidl, StringBuilder path);

    [DllImport("ole32.dll")]
    internal static extern void CoTaskMemFree(IntPtr pv);

    [DllImport("user32.dll")]
    internal static extern IntPtr GetActiveWindow();

    /// <summary>
    /// Runs `zenity --file-selection` with the given options and waits for it. Returns the chosen
    /// path, or null when zenity exits non-zero (cancelled or closed).
    /// </summary>
    internal static string? RunZenity(params string[] options)
    {
        var startInfo = new ProcessStartInfo("zenity") { RedirectStandardOutput = true, UseShellExecute = false };
        startInfo.ArgumentList.Add("--file-selection");
        foreach (var option in options)
        {
            startInfo.ArgumentList.Add(option);
        }

        using var process = Process.Start(startInfo)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        var path = output.TrimEnd('\r', '\n');
        return process.ExitCode == 0 && path.Length > 0 ? path : null;
    }

    /// <summary>
    /// Asks a yes/no question with `zenity --question`. Returns true when the user answers Yes.
    /// </summary>
    internal static bool AskZenity(string text)
    {
        using var process = Process.Start("zenity", ["--question", "--no-markup", "--text=" + text])!;
        process.WaitForExit();
        return process.ExitCode == 0;
    }
}
