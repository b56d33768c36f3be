/*
 * Runs one eyedropper pick: Activate sets the picker cursor and listens for Escape and a
 * left-button release, and either one ends the pick through Deactivate. A release also raises
 * ColorSelected with the colour MouseInfoProvider sampled at the cursor.
 */
using System;
using ElmeVio.Data;

namespace ElmeVio.Platforms.Windows;

public class EyedropperTool : IDisposable, IEyeDropperTool
{
    public event EventHandler<string> ColorSelected;

    private ColorProvider _colorProvider;
    private KeyboardMonitor _keyboardMonitor;
    private MouseInfoProvider _mouseInfoProvider;

    public EyedropperTool()
    {
        _colorProvider = new ();
        _keyboardMonitor = new ();
        // MouseInfoProvider samples through this same ColorProvider, which this class disposes.
        _mouseInfoProvider = new (_colorProvider);
    }

    public void Activate()
    {
        CursorManager.SetColorPickerCursor();
        _keyboardMonitor.OnEscapePressed += KeyboardMonitor_OnEscapePressed;
        _mouseInfoProvider.OnLeftMouseUp += MouseInfoProvider_OnLeftMouseUp;
        _keyboardMonitor.Start();
        _mouseInfoProvider.ConnectMouseHook();
    }

    public void Deactivate()
    {
        CursorManager.RestoreOriginalCursors();
        _keyboardMonitor.Stop();
        _keyboardMonitor.OnEscapePressed -= KeyboardMonitor_OnEscapePressed;
        _mouseInfoProvider.DisconnectMouseHook();
        _mouseInfoProvider.OnLeftMouseUp -= MouseInfoProvider_OnLeftMouseUp;
    }

    private void KeyboardMonitor_OnEscapePressed(object sender, EventArgs e)
    {
        Deactivate();
    }

    private void MouseInfoProvider_OnLeftMouseUp(object sender, Tuple<int, int> p)
    {
        var mouseInfoProvider = sender as MouseInfoProvider;
        
        if (mouseInfoProvider != null)
        {
            // Hooks and cursor are restored before ColorSelected fires; CurrentColor was already
            // set by MouseInfoProvider before it raised the event.
            Deactivate();

            var currentColor = mouseInfoProvider.CurrentColor;
            ColorSelected?.Invoke(this, currentColor);
        }
    }

    public void Dispose()
    {
        CursorManager.RestoreOriginalCursors();
        // Removing handlers that were never added has no effect in C#.
        Deactivate();
        _keyboardMonitor.Dispose();
        _colorProvider.Dispose();
        _mouseInfoProvider.Dispose();
    }
}
