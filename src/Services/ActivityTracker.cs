using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace desktop.Services;

/// <summary>
/// Counts a work session's active and idle seconds from the system's input idle time and calls
/// back once a second with the totals so far.
/// </summary>
public class ActivityTracker
{
    /// <summary>A second counts as idle once the system has had no input for this long.</summary>
    public const int IdleThresholdSeconds = 60;

    private static readonly string[] MeetingAppNames = { "zoom", "teams", "skype", "webex", "slack" };

    private readonly Action<int, int> _onTick;
    private Timer _timer;

    public ActivityTracker(Action<int, int> onTick)
    {
        _onTick = onTick;
    }

    public int ActiveSeconds { get; private set; }
    public int IdleSeconds { get; private set; }

    /// <summary>While paused (a break) the ticks go on but nothing is counted.</summary>
    public bool IsPaused { get; set; }

    public bool IsMeetingAppActive { get; private set; }

    public void Start()
    {
        ActiveSeconds = 0;
        IdleSeconds = 0;
        IsPaused = false;
        _timer?.Dispose();
        _timer = new Timer(_ => Tick(), null, 1000, 1000);
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    private void Tick()
    {
        IsMeetingAppActive = MeetingAppRunning();
        if (!IsPaused)
        {
            if (SystemIdle.Seconds() >= IdleThresholdSeconds) IdleSeconds++;
            else ActiveSeconds++;
        }
        _onTick(ActiveSeconds, IdleSeconds);
    }

    private static bool MeetingAppRunning()
    {
        var processes = Process.GetProcesses();
        try
        {
            return processes.Any(p => MeetingAppNames.Contains(p.ProcessName.ToLowerInvariant()));
        }
        finally
        {
            foreach (var p in processes) p.Dispose();
        }
    }

    /// <summary>The system's time since the last keyboard or mouse input: X11's screen saver extension, or Windows' GetLastInputInfo.</summary>
    private static class SystemIdle
    {
        private static IntPtr _display;

        public static double Seconds()
        {
            try
            {
                return OperatingSystem.IsWindows() ? WindowsSeconds() : X11Seconds();
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                return 0;
            }
        }

        private static double X11Seconds()
        {
            if (_display == IntPtr.Zero) _display = XOpenDisplay(null);
            if (_display == IntPtr.Zero) return 0;
            var info = XScreenSaverAllocInfo();
            try
            {
                return XScreenSaverQueryInfo(_display, XDefaultRootWindow(_display), info) != 0
                    ? Marshal.PtrToStructure<XScreenSaverInfo>(info).idle / 1000.0
                    : 0;
            }
            finally
            {
                XFree(info);
            }
        }

        private static double WindowsSeconds()
        {
            var info = new LastInputInfo { cbSize = (uint)Marshal.SizeOf<LastInputInfo>() };
            return GetLastInputInfo(ref info) ? (unchecked((uint)Environment.TickCount - info.dwTime)) / 1000.0 : 0;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct XScreenSaverInfo
        {
            public IntPtr window;
            public int state;
            public int kind;
            public ulong til_or_since;
            public ulong idle;
            public ulong eventMask;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct LastInputInfo
        {
            public uint cbSize;
            public uint dwTime;
        }

        [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(string name);
        [DllImport("libX11.so.6")] private static extern IntPtr XDefaultRootWindow(IntPtr display);
        [DllImport("libX11.so.6")] private static extern int XFree(IntPtr data);
        [DllImport("libXss.so.1")] private static extern IntPtr XScreenSaverAllocInfo();
        [DllImport("libXss.so.1")] private static extern int XScreenSaverQueryInfo(IntPtr display, IntPtr drawable, IntPtr info);
        [DllImport("user32.dll")] private static extern bool GetLastInputInfo(ref LastInputInfo info);
    }
}
