/*
 * Turns a text box into a shortcut recorder. Focus or a tap starts recording, and while recording
 * every key press is swallowed and built into a combination such as Ctrl+Shift+K. _isRecording
 * decides whether the box shows the stored shortcut or a prompt. _previousHotkey keeps the value
 * from when recording began so that Escape can restore it. Each accepted combination, and a value
 * that Escape restores, is stored and reported through HotkeyChanged, and RecordingStateChanged
 * reports when recording starts or ends.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Talvino.Core.Localization;
using Windows.Foundation;
using Windows.System;

namespace Talvino.App.Controls;

public sealed partial class HotkeyBox
{
    /// <summary>
    /// While true, setting Hotkey leaves the displayed text alone so a prompt is not overwritten.
    /// </summary>
    private bool _isRecording;
    private string _hotkey = string.Empty;
    private string _previousHotkey = string.Empty;

    public HotkeyBox()
    {
        InitializeComponent();
    }

    public event EventHandler<string>? HotkeyChanged;
    public event EventHandler<bool>? RecordingStateChanged;

    /// <summary>
    /// Setting the value trims it, turns null into empty and raises no event, so only key presses
    /// during recording raise HotkeyChanged.
    /// </summary>
    public string Hotkey
    {
        get => _hotkey;
        set
        {
            var normalized = value?.Trim() ?? string.Empty;
            if (string.Equals(_hotkey, normalized, StringComparison.Ordinal))
            {
                if (!_isRecording)
                {
                    DisplayBox.Text = _hotkey;
                }

                return;
            }

            _hotkey = normalized;
            if (!_isRecording)
            {
                DisplayBox.Text = _hotkey;
            }
        }
    }

    private void DisplayBox_GotFocus(object sender, RoutedEventArgs e)
    {
        StartRecording();
    }

    /// <summary>
    /// A tap on a box that already has focus raises no GotFocus, so this is how recording restarts
    /// after Escape ended it.
    /// </summary>
    private void DisplayBox_Tapped(object sender, TappedRoutedEventArgs e)
    {
        if (!_isRecording)
        {
            StartRecording();
        }
    }

    private void StartRecording()
    {
        _previousHotkey = _hotkey;
        _isRecording = true;
        DisplayBox.Text = Strings.Get("Hotkey_PressEscCancel");
        RecordingStateChanged?.Invoke(this, true);
    }

    /// <summary>
    /// Leaving the box ends recording but keeps the last accepted combination, unlike Escape.
    /// </summary>
    private void DisplayBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (!_isRecording)
        {
            return;
        }

        _isRecording = false;
        DisplayBox.Text = _hotkey;
        RecordingStateChanged?.Invoke(this, false);
    }

    private void DisplayBox_PreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (!_isRecording)
        {
            return;
        }

        // Every key is marked handled while recording, so the text box never receives it as typed
        // input.
        e.Handled = true;

        if (e.Key == VirtualKey.Escape)
        {
            // A combination already reported during this recording is reported back as reverted.
            var reverted = !string.Equals(_hotkey, _previousHotkey, StringComparison.Ordinal);
            _hotkey = _previousHotkey;
            _isRecording = false;
            DisplayBox.Text = _hotkey;
            RecordingStateChanged?.Invoke(this, false);
            if (reverted)
            {
                HotkeyChanged?.Invoke(this, _hotkey);
            }

            return;
        }

        // A lone modifier press is ignored, so the user can hold Ctrl or Alt first and the
        // combination is built on the later main key.
        if (IsModifierKey(e.Key))
        {
            return;
        }

        if (!TryFormatKey(e.Key, out var keyName))
        {
            return;
        }

        var ctrl = IsKeyDown(VirtualKey.Control);
        var alt = IsKeyDown(VirtualKey.Menu);
        var shift = IsKeyDown(VirtualKey.Shift);
        var win = IsKeyDown(VirtualKey.LeftWindows) || IsKeyDown(VirtualKey.RightWindows);

        // A key without any modifier only shows a prompt; _hotkey is unchanged and recording
        // continues.
        if (!ctrl && !alt && !shift && !win)
        {
            DisplayBox.Text = Strings.Get("Hotkey_UseModifier");
            return;
        }

        // Modifiers always come in the order Ctrl, Alt, Shift, Win, so pressing Shift then Ctrl
        // then K still gives Ctrl+Shift+K.
        var parts = new List<string>(5);
        if (ctrl)
        {
            parts.Add("Ctrl");
        }

        if (alt)
        {
            parts.Add("Alt");
        }

        if (shift)
        {
            parts.Add("Shift");
        }

        if (win)
        {
            parts.Add("Win");
        }

        parts.Add(keyName);

        // Recording stays on after a combination is accepted, so a later press replaces it.
        var display = string.Join("+", parts);
        _hotkey = display;
        DisplayBox.Text = display;
        HotkeyChanged?.Invoke(this, display);
    }

    private static bool IsKeyDown(VirtualKey key)
    {
        var state = InputKeyboardSource.GetKeyStateForCurrentThread(key);
        return (state & Windows.UI.Core.CoreVirtualKeyStates.Down) == Windows.UI.Core.CoreVirtualKeyStates.Down;
    }

    private static bool IsModifierKey(VirtualKey key)
    {
        return key is VirtualKey.Control
            or VirtualKey.Menu
            or VirtualKey.Shift
            or VirtualKey.LeftMenu
            or VirtualKey.RightMenu
            or VirtualKey.LeftWindows
            or VirtualKey.RightWindows
            or VirtualKey.LeftControl
            or VirtualKey.RightControl
            or VirtualKey.LeftShift
            or VirtualKey.RightShift;
    }

    private static bool TryFormatKey(VirtualKey key, out string name)
    {
        if (key >= VirtualKey.A && key <= VirtualKey.Z)
        {
            // This relies on consecutive enum values: VirtualKey.C is two past A, giving 'A' + 2 =
            // 'C'.
            name = ((char)('A' + (key - VirtualKey.A))).ToString();
            return true;
        }

        if (key >= VirtualKey.Number0 && key <= VirtualKey.Number9)
        {
            name = ((char)('0' + (key - VirtualKey.Number0))).ToString();
            return true;
        }

        if (key >= VirtualKey.F1 && key <= VirtualKey.F24)
        {
            // F12 is 11 past F1, giving F12.
            name = $"F{1 + (key - VirtualKey.F1)}";
            return true;
        }

        name = key switch
        {
            VirtualKey.Space => "Space",
            VirtualKey.Tab => "Tab",
            VirtualKey.Enter => "Enter",
            VirtualKey.Insert => "Insert",
            VirtualKey.Home => "Home",
            VirtualKey.End => "End",
            _ => string.Empty
        };

        return name.Length > 0;
    }
}
