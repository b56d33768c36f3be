/*
 * Turns MouseHook left-button events into colour samples. While connected, a release reads the
 * cursor position, stores that pixel's colour from the shared ColorProvider in CurrentColor,
 * forwards the event, then disconnects, so each connection yields one pick. Presses are only
 * forwarded.
 */
using System;

namespace ElmeVio.Platforms.Windows;

public class MouseInfoProvider : IDisposable
{
    public event MouseUpEventHandler OnLeftMouseUp;
    public event MouseUpEventHandler OnLeftMouseDown;
    /// <summary>
    /// Stays "#000000" until the first release is sampled.
    /// </summary>
    public string CurrentColor { get; private set; } = "#000000";

    private readonly MouseHook _mouseHook;
    private readonly ColorProvider _colorProvider;
    public MouseInfoProvider(ColorProvider colorProvider)
    {
        _mouseHook = new ();
        _colorProvider = colorProvider;
    }

    public void ConnectMouseHook()
    {
        _mouseHook.OnLeftMouseUp += MouseHook_OnLeftMouseUp;
        _mouseHook.OnLeftMouseDown += MouseHook_OnLeftMouseDown;
    }
    public void DisconnectMouseHook()
    {
        _mouseHook.OnLeftMouseUp -= MouseHook_OnLeftMouseUp;
        _mouseHook.OnLeftMouseDown -= MouseHook_OnLeftMouseDown;
    }

    private static Tuple<int, int> GetCursorPosition()
    {
        Win32Apis.GetCursorPos(out var w32Mouse);
        return new(w32Mouse.X, w32Mouse.Y);
    }
    private void MouseHook_OnLeftMouseUp(object sender, Tuple<int, int> p)
    {
        // The position comes from GetCursorPos, not from the hook's p.
        var cursorPosition = GetCursorPosition();

        CurrentColor = _colorProvider.GetPixelColor(cursorPosition.Item1, cursorPosition.Item2);
        
        // CurrentColor is set before this event so handlers read the new value.
        OnLeftMouseUp?.Invoke(this, p);
        DisconnectMouseHook();
        
    }
    private void MouseHook_OnLeftMouseDown(object sender, Tuple<int, int> p)
    {
        OnLeftMouseDown?.Invoke(this, p);
    }

    public void Dispose()
    {
        DisconnectMouseHook();
    }
}
