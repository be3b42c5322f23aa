/*
 * Types an auto-type run into the window in front with SendInput: text as Unicode key events,
 * keys as virtual keys, waits as delays. It stops and returns false as soon as another window, or
 * the same window under another title, comes to the front.
 */
using System.Runtime.InteropServices;
using Talvino.Core.Services;

namespace Talvino.App.Services;

public sealed class InputSimulator
{
    private const uint InputKeyboard = 1;
    private const uint KeyEventExtendedKey = 0x0001;
    private const uint KeyEventKeyUp = 0x0002;
    private const uint KeyEventUnicode = 0x0004;

    private readonly ActiveWindowService _activeWindow = new();

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput
    {
        public ushort VirtualKey;
        public ushort ScanCode;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    // The INPUT structure of 64-bit Windows: the type, then the largest member of its union
    // (MOUSEINPUT, 32 bytes) at offset 8.
    [StructLayout(LayoutKind.Explicit, Size = 40)]
    private struct Input
    {
        [FieldOffset(0)] public uint Type;
        [FieldOffset(8)] public KeyboardInput Keyboard;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    public async Task<bool> ExecuteAsync(
        IReadOnlyList<AutoTypeAction> actions,
        int initialDelayMs,
        nint expectedForegroundWindow,
        string expectedWindowTitle)
    {
        await Task.Delay(initialDelayMs);
        foreach (var action in actions)
        {
            var front = _activeWindow.CaptureForegroundWindow();
            if (front.Hwnd != expectedForegroundWindow
                || (expectedWindowTitle.Length > 0 && front.Context.WindowTitle != expectedWindowTitle))
            {
                return false;
            }

            switch (action.Kind)
            {
                case AutoTypeActionKind.Delay:
                    await Task.Delay(action.DelayMilliseconds);
                    break;
                case AutoTypeActionKind.Key:
                    var (virtualKey, extended) = VirtualKeyFor(action.Key!.Value);
                    if (!Send([KeyEvent(virtualKey, (char)0, extended ? KeyEventExtendedKey : 0), KeyEvent(virtualKey, (char)0, (extended ? KeyEventExtendedKey : 0) | KeyEventKeyUp)]))
                        return false;
                    break;
                default:
                    var text = action.Text ?? string.Empty;
                    if (text.Length > 0 && !Send(text.SelectMany(c => new[] { KeyEvent(0, c, KeyEventUnicode), KeyEvent(0, c, KeyEventUnicode | KeyEventKeyUp) }).ToArray()))
                        return false;
                    break;
            }
        }

        return true;
    }

    /// <summary>The virtual key of an auto-type key, and whether it is an extended key.</summary>
    public static (ushort VirtualKey, bool Extended) VirtualKeyFor(AutoTypeKey key) => key switch
    {
        AutoTypeKey.Tab => (0x09, false),
        AutoTypeKey.Enter => (0x0D, false),
        AutoTypeKey.Space => (0x20, false),
        AutoTypeKey.Escape => (0x1B, false),
        AutoTypeKey.Backspace => (0x08, false),
        AutoTypeKey.Delete => (0x2E, true),
        AutoTypeKey.Up => (0x26, true),
        AutoTypeKey.Down => (0x28, true),
        AutoTypeKey.Left => (0x25, true),
        AutoTypeKey.Right => (0x27, true),
        _ => throw new ArgumentOutOfRangeException(nameof(key)),
    };

    private static Input KeyEvent(ushort virtualKey, char scanCode, uint flags) => new()
    {
        Type = InputKeyboard,
        Keyboard = new KeyboardInput { VirtualKey = virtualKey, ScanCode = scanCode, Flags = flags },
    };

    private static bool Send(Input[] inputs) =>
        SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>()) == inputs.Length;
}
