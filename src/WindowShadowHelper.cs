using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace IxmeTia;

// 无边框窗口（WindowStyle None + WindowChrome）的系统阴影：让 DWM 把窗口框架向客户区扩展 1 像素，
// 系统便照常画出阴影；这 1 像素被窗口自己的背景盖住，看不出来。
internal static class WindowShadowHelper
{
    [StructLayout(LayoutKind.Sequential)]
    private struct Margins
    {
        public int Left, Right, Top, Bottom;
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmExtendFrameIntoClientArea(IntPtr hwnd, ref Margins margins);

    /// <summary>
    /// Called from the constructor, before the window has a handle, so the frame is extended once
    /// SourceInitialized gives it one.
    /// </summary>
    public static void Enable(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle != IntPtr.Zero) Extend(handle);
        else window.SourceInitialized += (_, _) => Extend(new WindowInteropHelper(window).Handle);
    }

    private static void Extend(IntPtr handle)
    {
        var margins = new Margins { Left = 1, Right = 1, Top = 1, Bottom = 1 };
        // A failing HRESULT (DWM off, e.g. in a remote session) only means no shadow; a missing
        // dwmapi.dll is treated the same way.
        try { DwmExtendFrameIntoClientArea(handle, ref margins); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
    }
}
