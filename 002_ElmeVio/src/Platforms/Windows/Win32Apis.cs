/*
 * Declares the native calls and structs behind GlobalKeyboardHook, MouseHook and CursorManager:
 * installing, chaining and removing low-level hooks, and loading, copying, replacing and reloading
 * system cursors. The structs are sequential layouts read from a hook's lParam with
 * Marshal.PtrToStructure, so their field order and sizes must match the Windows structs. Imports
 * marked SetLastError let a caller read Marshal.GetLastWin32Error after a failure, as the hooks'
 * Activate does.
 */
using System;
using System.Runtime.InteropServices;

namespace ElmeVio.Platforms.Windows;

/// <summary>
/// The user32 and kernel32 calls behind the eyedropper's low-level hooks and cursors. Windows only.
/// </summary>
internal static class Win32Apis
{
    internal const int WH_KEYBOARD_LL = 13;
    internal const int WH_MOUSE_LL = 14;

    /// <summary>
    /// Returning nonzero without calling CallNextHookEx swallows the message, as GlobalKeyboardHook
    /// does when Handled is set.
    /// </summary>
    internal delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential)]
    internal struct POINT
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// KBDLLHOOKSTRUCT, handed to a WH_KEYBOARD_LL hook.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct LowLevelKeyboardInputEvent
    {
        public int VirtualCode;
        public int HardwareScanCode;
        public int Flags;
        public int TimeStamp;
        /// <summary>
        /// A pointer-sized field, so IntPtr keeps the struct 24 bytes on 64-bit.
        /// </summary>
        public IntPtr AdditionalInformation;
    }

    /// <summary>
    /// MSLLHOOKSTRUCT, handed to a WH_MOUSE_LL hook.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct LowLevelMouseInputEvent
    {
        public POINT Point;
        public int MouseData;
        public int Flags;
        public int TimeStamp;
        public IntPtr AdditionalInformation;
    }

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool UnhookWindowsHookEx(IntPtr hhk);

    [DllImport("user32.dll")]
    internal static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// With null, this returns the running executable's handle, which serves as hMod for a
    /// low-level hook.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    internal static extern IntPtr GetModuleHandle(string? lpModuleName);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetCursorPos(out POINT lpPoint);

    /// <summary>
    /// An IntPtr here lets a predefined id such as IDC_CROSS go in as an integer resource, with
    /// hInstance zero.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern IntPtr LoadCursor(IntPtr hInstance, IntPtr lpCursorName);

    [DllImport("user32.dll")]
    internal static extern IntPtr CopyIcon(IntPtr hIcon);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool SetSystemCursor(IntPtr hcur, uint id);

    /// <summary>
    /// SPI_SETCURSORS with zero arguments reloads the user's cursor scheme, undoing
    /// SetSystemCursor.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool SystemParametersInfo(uint uiAction, uint uiParam, IntPtr pvParam, uint fWinIni);
}
