/*
 * Uses the shell's virtual-desktop COM manager to move a window onto the desktop the user is
 * viewing. The current desktop is taken from the foreground window's desktop, or from the shell
 * window's desktop. It returns true only when a move actually succeeds. It returns false for a
 * zero handle, a window already on the current desktop, any failing HRESULT, or a COM or cast
 * failure; only the first such exception per process is logged.
 */
using System.Runtime.InteropServices;

namespace Obnorix.StudentApp.Services;

/// <summary>ينقل نافذة تطبيقنا إلى سطح المكتب الافتراضي الحالي — فلا تبقى خفية
/// لو كانت مفتوحة على مكتب آخر.</summary>
internal static partial class VirtualDesktops
{
    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern nint GetShellWindow();

    private static bool _loggedFailure;

    public static bool TryMoveToCurrent(nint hwnd)
    {
        if (hwnd == nint.Zero) return false;
        try
        {
            // Creating the COM object or casting it can throw COMException or
            // InvalidCastException, which the filter below catches.
            var manager = (IVirtualDesktopManager)new CVirtualDesktopManager();
            // A nonzero HRESULT means the check itself failed, so nothing is moved.
            if (manager.IsWindowOnCurrentVirtualDesktop(hwnd, out var onCurrent) != 0 || onCurrent) return false;
            // سطح المكتب الحالي: مكتب النافذة المركّزة، أو مكتب نافذة الصدفة إن لم تكن
            // هناك نافذة مركّزة أخرى — وإلا تبقى النافذة في مكتبها الأصلي.
            var hostWindow = GetForegroundWindow();
            // Our own window's desktop is not the current one, so the shell window stands in.
            if (hostWindow == nint.Zero || hostWindow == hwnd) hostWindow = GetShellWindow();
            // An empty GUID is treated as an unknown desktop rather than a move target.
            if (hostWindow == nint.Zero || manager.GetWindowDesktopId(hostWindow, out var desktopId) != 0
                || desktopId == Guid.Empty) return false;
            return manager.MoveWindowToDesktop(hwnd, ref desktopId) == 0;
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException)
        {
            // A static flag keeps the log to one entry per process.
            if (!_loggedFailure)
            {
                _loggedFailure = true;
                try
                {
                    var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObnorixTawjihi");
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(Path.Combine(dir, "studentapp.log"), $"{DateTimeOffset.Now:O} virtual desktop: {ex.Message}\n");
                }
                catch (IOException) { /* السجل اختياري */ }
            }
            return false;
        }
    }

    [ComImport, Guid("A5CD92FF-29BE-454C-8D04-D82879FB3F1B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IVirtualDesktopManager
    {
        /// <summary>
        /// PreserveSig makes each method return its raw HRESULT, where 0 means success, instead of
        /// throwing.
        /// </summary>
        [PreserveSig]
        int IsWindowOnCurrentVirtualDesktop(nint topLevelWindow, [MarshalAs(UnmanagedType.Bool)] out bool onCurrentDesktop);

        [PreserveSig]
        int GetWindowDesktopId(nint topLevelWindow, out Guid desktopId);

        [PreserveSig]
        int MoveWindowToDesktop(nint topLevelWindow, ref Guid desktopId);
    }

    /// <summary>The shell's VirtualDesktopManager COM class.</summary>
    [ComImport, Guid("aa509086-5ca9-4c25-8f95-589d3c07b48a")]
    private class CVirtualDesktopManager
    {
    }
}
