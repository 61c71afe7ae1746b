using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace RelayDesktopStreamer.Services;

/// <summary>Keeps a window out of screen captures - the outgoing stream included - with SetWindowDisplayAffinity.</summary>
public static class WindowCaptureExclusion
{
    private const uint WdaNone = 0x0;
    private const uint WdaExcludeFromCapture = 0x11;

    /// <summary>Excludes the window from capture; false when Windows doesn't accept it (before Windows 10 2004).</summary>
    public static bool TryExcludeFromCapture(Window window) => SetExcludedFromCapture(window, true);

    /// <summary>Excludes the window from capture, or lets it be captured again.</summary>
    public static bool SetExcludedFromCapture(Window window, bool exclude)
    {
        IntPtr handle = new WindowInteropHelper(window).Handle;
        if (handle != IntPtr.Zero && SetWindowDisplayAffinity(handle, exclude ? WdaExcludeFromCapture : WdaNone))
        {
            return true;
        }

        Trace.WriteLine($"[WindowCaptureExclusion] SetWindowDisplayAffinity failed (error {Marshal.GetLastWin32Error()}).");
        return false;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowDisplayAffinity(IntPtr hwnd, uint affinity);
}
