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

    private readonly WindowSubclass _subclass;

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

    public SystemSessionMonitor(nint hwnd)
    {
        _subclass = new WindowSubclass(hwnd, 2, OnMessage);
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

    /// <summary>Raises the matching event and lets every message go on to the window.</summary>
    private bool OnMessage(uint message, nint wParam)
    {
        if (message == WmSessionChange && (uint)wParam == WtsSessionLock)
        {
            SessionLocked?.Invoke(this, EventArgs.Empty);
        }
        else if (message == WmPowerBroadcast && (uint)wParam == PbtApmSuspend)
        {
            Suspending?.Invoke(this, EventArgs.Empty);
        }

        return false;
    }
}
