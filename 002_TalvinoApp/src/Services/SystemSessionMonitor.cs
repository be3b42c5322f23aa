/*
 * The Windows session events that lock the vault: the session's idle time (GetLastInputInfo), and
 * the notices that the session is being locked (WM_WTSSESSION_CHANGE) or the machine is going to
 * sleep (WM_POWERBROADCAST), which arrive at the main window and are read through a window subclass.
 */
using System.Runtime.InteropServices;

namespace Talvino.App.Services;

public sealed class SystemSessionMonitor
{
    private const uint WmPowerBroadcast = 0x0218, PbtApmSuspend = 0x4;
    private const uint WmSessionChange = 0x02B1, WtsSessionLock = 0x7;
    private const uint NotifyForThisSession = 0;

    private delegate nint SubclassProc(nint hwnd, uint message, nint wParam, nint lParam, nuint id, nuint data);

    // Kept in a field so the garbage collector does not free the callback while Windows holds it.
    private readonly SubclassProc _subclassProc;

    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);

    [DllImport("wtsapi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool WTSRegisterSessionNotification(nint hwnd, uint flags);

    [DllImport("comctl32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetWindowSubclass(nint hwnd, SubclassProc proc, nuint id, nuint data);

    [DllImport("comctl32.dll")]
    private static extern nint DefSubclassProc(nint hwnd, uint message, nint wParam, nint lParam);

    public SystemSessionMonitor(nint hwnd)
    {
        _subclassProc = WindowProc;
        SetWindowSubclass(hwnd, _subclassProc, 2, 0);
        WTSRegisterSessionNotification(hwnd, NotifyForThisSession);
    }

    public event EventHandler? SessionLocked;

    public event EventHandler? Suspending;

    public static TimeSpan GetSystemIdleTime()
    {
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        // Both counts are milliseconds since start-up that wrap at 2^32, so the unsigned difference
        // stays right across a wrap.
        return GetLastInputInfo(ref info)
            ? TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - info.Time))
            : TimeSpan.Zero;
    }

    private nint WindowProc(nint hwnd, uint message, nint wParam, nint lParam, nuint id, nuint data)
    {
        if (message == WmSessionChange && (uint)wParam == WtsSessionLock)
        {
            SessionLocked?.Invoke(this, EventArgs.Empty);
        }
        else if (message == WmPowerBroadcast && (uint)wParam == PbtApmSuspend)
        {
            Suspending?.Invoke(this, EventArgs.Empty);
        }

        return DefSubclassProc(hwnd, message, wParam, lParam);
    }
}
