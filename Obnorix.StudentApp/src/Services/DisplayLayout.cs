/*
 * Finds the physical monitors, picks the one under the mouse, and stretches a WPF window over it
 * as a top-most window. Monitors lists bounds in raw virtual-screen pixels and Active chooses one
 * entry. Fill converts that entry to device-independent units for WPF, then places the native
 * window again in raw pixels through SetWindowPos.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Obnorix.StudentApp.Services;

/// <summary>Physical monitors in virtual-screen pixels.</summary>
internal readonly record struct MonitorRect(IntPtr Handle, int Left, int Top, int Width, int Height, bool Primary);

internal static class DisplayLayout
{
    /// <summary>
    /// As the insert-after handle of SetWindowPos, HWND_TOPMOST (-1) keeps the window above all
    /// non-top-most windows.
    /// </summary>
    private static readonly IntPtr HwndTopMost = new(-1);
    /// <summary>
    /// MONITOR_DEFAULTTONEAREST makes MonitorFromPoint return the closest monitor even for a point
    /// off every screen.
    /// </summary>
    private const uint MonitorDefaultToNearest = 2;

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr clip, MonitorEnumProc proc, IntPtr data);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out Point point);

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromPoint(Point point, uint flags);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(IntPtr hwnd, IntPtr insertAfter, int x, int y, int cx, int cy, int flags);

    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(IntPtr monitor, int dpiType, out uint dpiX, out uint dpiY);

    public static IReadOnlyList<MonitorRect> Monitors()
    {
        var monitors = new List<MonitorRect>();
        // The callback runs once per monitor during the synchronous call and returns true to keep
        // enumerating. A monitor whose info call fails is left out.
        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (monitor, _, _, _) =>
        {
            var info = new MonitorInfo { cbSize = Marshal.SizeOf<MonitorInfo>() };
            if (GetMonitorInfo(monitor, ref info))
            {
                var rect = info.rcMonitor;
                // Size comes from the edges: a screen left of the primary with Left -1920 and
                // Right 0 gives Width 1920. Bit 1 of dwFlags marks the primary.
                monitors.Add(new MonitorRect(
                    monitor,
                    rect.Left,
                    rect.Top,
                    rect.Right - rect.Left,
                    rect.Bottom - rect.Top,
                    (info.dwFlags & 1) != 0));
            }
            return true;
        }, IntPtr.Zero);
        return monitors;
    }

    /// <summary>The display under the cursor if the OS reported it, else the primary. Never empty.</summary>
    public static MonitorRect Active(IReadOnlyList<MonitorRect> monitors)
    {
        // With no monitors, a fixed 800×600 primary rectangle at the origin with a zero handle is
        // returned, which Scale treats as 1.0.
        if (monitors.Count == 0) return new MonitorRect(IntPtr.Zero, 0, 0, 800, 600, true);

        if (GetCursorPos(out var point))
        {
            var current = MonitorFromPoint(point, MonitorDefaultToNearest);
            foreach (var monitor in monitors)
                if (monitor.Handle == current) return monitor;
        }
        foreach (var monitor in monitors)
            if (monitor.Primary) return monitor;
        return monitors[0];
    }

    public static void Fill(Window window, MonitorRect monitor, bool activate)
    {
        // WPF geometry is device-independent. Raw monitor bounds must be converted before assignment on mixed-DPI desktops.
        window.WindowState = WindowState.Normal;
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        // Example: at 144 DPI the scale is 1.5, so Left 1920 and Width 2560 become 1280 and about
        // 1706.7 in WPF units.
        var scale = Scale(monitor.Handle);
        window.Left = monitor.Left / scale;
        window.Top = monitor.Top / scale;
        window.Width = monitor.Width / scale;
        window.Height = monitor.Height / scale;
        var handle = new WindowInteropHelper(window).EnsureHandle();
        // SWP_SHOWWINDOW, plus SWP_NOACTIVATE when activate is false, so the window is raised
        // without taking focus.
        var flags = 0x0040;
        if (!activate) flags |= 0x0010;
        SetWindowPos(handle, HwndTopMost, monitor.Left, monitor.Top, monitor.Width, monitor.Height, flags);
    }

    private static double Scale(IntPtr monitor)
    {
        // Reads the effective DPI (type 0). A zero handle, a failed call or a value below 96 all
        // give 1.0, so the scale never falls under one.
        if (monitor != IntPtr.Zero &&
            GetDpiForMonitor(monitor, 0, out var dpiX, out _) == 0 &&
            dpiX >= 96)
        {
            return dpiX / 96.0;
        }
        return 1.0;
    }

    private delegate bool MonitorEnumProc(IntPtr monitor, IntPtr hdc, IntPtr rect, IntPtr data);

    private struct MonitorInfo
    {
        public int cbSize;
        public Rect rcMonitor;
        public Rect rcWork;
        public int dwFlags;
    }

    private struct Rect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    private struct Point
    {
        public int X;
        public int Y;
    }
}
