/*
 * The foreground window for auto-type: its handle, title and process name when the hotkey is
 * pressed, and bringing a window back to the front before typing into it.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Talvino.Core.Services;

namespace Talvino.App.Services;

public sealed record ForegroundWindowSnapshot(nint Hwnd, AutoTypeContext Context);

public sealed class ActiveWindowService
{
    private const int SwRestore = 9;

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetForegroundWindow(nint hwnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint hwnd, StringBuilder text, int maxCount);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsIconic(nint hwnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ShowWindow(nint hwnd, int command);

    public nint GetCurrentForegroundWindow() => GetForegroundWindow();

    public ForegroundWindowSnapshot CaptureForegroundWindow()
    {
        var hwnd = GetForegroundWindow();
        if (hwnd == 0)
        {
            return new ForegroundWindowSnapshot(0, new AutoTypeContext(string.Empty, string.Empty));
        }

        var title = new StringBuilder(512);
        GetWindowText(hwnd, title, title.Capacity);
        GetWindowThreadProcessId(hwnd, out var processId);
        string processName;
        try
        {
            using var process = Process.GetProcessById((int)processId);
            processName = process.ProcessName;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // The process ended in the meantime.
            processName = string.Empty;
        }

        return new ForegroundWindowSnapshot(hwnd, new AutoTypeContext(title.ToString(), processName));
    }

    /// <summary>Restores the window if minimized and brings it to the front; true when it is in front.</summary>
    public bool TryRestoreForegroundWindow(nint hwnd)
    {
        if (hwnd == 0)
        {
            return false;
        }

        if (IsIconic(hwnd))
        {
            ShowWindow(hwnd, SwRestore);
        }

        return SetForegroundWindow(hwnd) && GetForegroundWindow() == hwnd;
    }
}
