/*
 * Watches global keyboard input through a GlobalKeyboardHook and raises OnEscapePressed whenever
 * Escape is the only key held. Each hook callback updates a list of pressed virtual-key codes,
 * adding on key-down and removing on key-up, then checks the list. Start replaces any existing
 * hook, and Stop or Dispose detaches it and clears the list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using static ElmeVio.Platforms.Windows.GlobalKeyboardHook;

namespace ElmeVio.Platforms.Windows;
    /// <summary>
    /// Carries a hook callback's raw key data and its transition state; as HandledEventArgs it also
    /// has a Handled flag.
    /// </summary>
    internal class GlobalKeyboardHookEventArgs : HandledEventArgs
    {
        internal KeyboardState KeyboardState { get; private set; }

        internal Win32Apis.LowLevelKeyboardInputEvent KeyboardData { get; private set; }

        internal GlobalKeyboardHookEventArgs(
            Win32Apis.LowLevelKeyboardInputEvent keyboardData,
            KeyboardState keyboardState)
        {
            KeyboardData = keyboardData;
            KeyboardState = keyboardState;
        }
    }
    public class KeyboardMonitor : IDisposable
    {
        public event EventHandler OnEscapePressed;


        private GlobalKeyboardHook _keyboardHook;

        /// <summary>
        /// Virtual-key codes currently held, each at most once.
        /// </summary>
        private List<int> _currentlyPressedKeys = new();

        public void Start()
        {
            // A second Start disposes the old hook first, so only one subscription exists.
            if(_keyboardHook != null)
            {
                Stop();
            }
            _keyboardHook = new GlobalKeyboardHook();
            _keyboardHook.KeyboardPressed += Hook_KeyboardPressed;
        }

        
        public void Stop()
        {
            // Clearing keeps keys held at stop time from counting as pressed after a restart.
            _currentlyPressedKeys.Clear();
            if (_keyboardHook != null)
            { 
                _keyboardHook.KeyboardPressed -= Hook_KeyboardPressed;
                _keyboardHook?.Dispose();
                _keyboardHook = null;
            }
        }
        public void Dispose()
        {
            Stop();
        }

        private void Hook_KeyboardPressed(object sender, GlobalKeyboardHookEventArgs e)
        {
            int key = e.KeyboardData.VirtualCode;

            if(e.KeyboardState == KeyboardState.KeyDown || e.KeyboardState == KeyboardState.SysKeyDown)
            {
                // Auto-repeat sends repeated key-downs; this check keeps each code once.
                if (!_currentlyPressedKeys.Contains(key))
                {
                    _currentlyPressedKeys.Add(key);
                }
            }
            else if(e.KeyboardState == KeyboardState.KeyUp || e.KeyboardState == KeyboardState.SysKeyUp)
            {
                if (_currentlyPressedKeys.Contains(key))
                {
                    _currentlyPressedKeys.Remove(key);
                }
            }


            _currentlyPressedKeys.Sort();
            // Example: Escape alone gives [27] and fires, on every auto-repeat too; Ctrl+Escape
            // gives two entries and nothing fires until Ctrl is released.
            if (_currentlyPressedKeys.Count == 1 && _currentlyPressedKeys[0] == 27)
            {
                OnEscapePressed?.Invoke(this, EventArgs.Empty);
            }
        }
    }
