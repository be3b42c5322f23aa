/*
 * Reads the messages that Windows sends to the main window through a window subclass (comctl32),
 * for the services that need them: the hotkeys and the session notices. A message that the
 * handler reports as handled gets 0; every other goes on to the window.
 */
using System.Runtime.InteropServices;

namespace Talvino.App.Services;

internal sealed class WindowSubclass
{
    private delegate nint SubclassProc(nint hwnd, uint message, nint wParam, nint lParam, nuint id, nuint data);

    // Kept in a field so the garbage collector does not free the callback while Windows holds it.
    private readonly SubclassProc _proc;

    [DllImport("comctl32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetWindowSubclass(nint hwnd, SubclassProc proc, nuint id, nuint data);

    [DllImport("comctl32.dll")]
    private static extern nint DefSubclassProc(nint hwnd, uint message, nint wParam, nint lParam);

    public WindowSubclass(nint hwnd, nuint id, Func<uint, nint, bool> handle)
    {
        _proc = (window, message, wParam, lParam, _, _) =>
            handle(message, wParam) ? 0 : DefSubclassProc(window, message, wParam, lParam);
        SetWindowSubclass(hwnd, _proc, id, 0);
    }
}
