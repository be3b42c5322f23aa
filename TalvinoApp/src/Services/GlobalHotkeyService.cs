/*
 * The auto-type hotkeys: each mode's combination, as the settings' HotkeyBox records it (such as
 * Ctrl+Shift+A), is registered with RegisterHotKey on the main window, whose messages are
 * subclassed to raise HotkeyPressed with the mode.
 */
using System.Runtime.InteropServices;
using Talvino.Core.Services;

namespace Talvino.App.Services;

public sealed class GlobalHotkeyService
{
    private const uint WmHotkey = 0x0312;
    private const uint ModAlt = 0x1, ModControl = 0x2, ModShift = 0x4, ModWin = 0x8, ModNoRepeat = 0x4000;

    private readonly nint _hwnd;
    private readonly WindowSubclass _subclass;
    private readonly HashSet<int> _registeredIds = [];

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint virtualKey);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnregisterHotKey(nint hwnd, int id);

    public GlobalHotkeyService(nint hwnd)
    {
        _hwnd = hwnd;
        _subclass = new WindowSubclass(hwnd, 1, OnMessage);
    }

    public event EventHandler<AutoTypeMode>? HotkeyPressed;

    /// <summary>Registers the mode's hotkey in place of its earlier one; false for an unreadable or taken combination.</summary>
    public bool TryRegister(AutoTypeMode mode, string? hotkey)
    {
        var id = (int)mode + 1;
        if (_registeredIds.Remove(id))
        {
            UnregisterHotKey(_hwnd, id);
        }

        if (!TryParse(hotkey, out var modifiers, out var virtualKey) || !RegisterHotKey(_hwnd, id, modifiers | ModNoRepeat, virtualKey))
        {
            return false;
        }

        _registeredIds.Add(id);
        return true;
    }

    public void UnregisterAll()
    {
        foreach (var id in _registeredIds)
        {
            UnregisterHotKey(_hwnd, id);
        }

        _registeredIds.Clear();
    }

    /// <summary>
    /// Reads a combination such as Ctrl+Shift+A into RegisterHotKey's modifiers and virtual key:
    /// at least one modifier and one key (a letter, a digit, F1 to F24, Space, Tab, Enter, Insert,
    /// Home or End).
    /// </summary>
    public static bool TryParse(string? hotkey, out uint modifiers, out uint virtualKey)
    {
        modifiers = 0;
        virtualKey = 0;
        foreach (var part in (hotkey ?? string.Empty).Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var modifier = part.ToUpperInvariant() switch
            {
                "CTRL" or "CONTROL" => ModControl,
                "ALT" => ModAlt,
                "SHIFT" => ModShift,
                "WIN" => ModWin,
                _ => 0u,
            };
            if (modifier != 0)
            {
                modifiers |= modifier;
                continue;
            }

            if (virtualKey != 0 || (virtualKey = KeyCode(part.ToUpperInvariant())) == 0)
            {
                return false;
            }
        }

        return modifiers != 0 && virtualKey != 0;
    }

    private static uint KeyCode(string key) => key switch
    {
        [var c] when c is >= 'A' and <= 'Z' or >= '0' and <= '9' => c,
        ['F', .. var number] when int.TryParse(number, out var n) && n is >= 1 and <= 24 => (uint)(0x70 + n - 1),
        "SPACE" => 0x20,
        "TAB" => 0x09,
        "ENTER" => 0x0D,
        "INSERT" => 0x2D,
        "HOME" => 0x24,
        "END" => 0x23,
        _ => 0,
    };

    private bool OnMessage(uint message, nint wParam)
    {
        if (message != WmHotkey || !_registeredIds.Contains((int)wParam))
        {
            return false;
        }

        HotkeyPressed?.Invoke(this, (AutoTypeMode)((int)wParam - 1));
        return true;
    }
}
