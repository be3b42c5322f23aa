/*
 * The Windows session's idle time, for the auto-lock on idle: how long since the last keyboard or
 * mouse input anywhere in the session (GetLastInputInfo).
 */
using System.Runtime.InteropServices;

namespace Talvino.App.Services;

public sealed class SystemSessionMonitor
{
    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);

    public static TimeSpan GetSystemIdleTime()
    {
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        // Both counts are milliseconds since start-up that wrap at 2^32, so the unsigned difference
        // stays right across a wrap.
        return GetLastInputInfo(ref info)
            ? TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - info.Time))
            : TimeSpan.Zero;
    }
}
