using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace IxmeTia;

/// <summary>
/// Brings a window back to the user after work done elsewhere (a browser sign-in, a game that
/// has exited): shown, restored from the taskbar and put in front.
/// </summary>
internal static class WindowActivation
{
    private const int SwRestore = 9;

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr handle, int command);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr handle);

    public static void BringIntoView(Window window)
    {
        if (!window.IsVisible) window.Show();
        var handle = new WindowInteropHelper(window).Handle;
        if (window.WindowState == WindowState.Minimized)
        {
            // SW_RESTORE returns to the size before minimizing, maximized included; WindowState
            // follows it, and is set by hand only where that did not happen.
            if (handle != IntPtr.Zero) ShowWindow(handle, SwRestore);
            if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        }
        // Windows may refuse the foreground to a process the user is not using (the browser has
        // it after a sign-in); a moment of Topmost still lifts the window above the others.
        window.Activate();
        if (!window.Topmost)
        {
            window.Topmost = true;
            window.Topmost = false;
        }
        if (handle != IntPtr.Zero) SetForegroundWindow(handle);
        window.Focus();
    }
}
