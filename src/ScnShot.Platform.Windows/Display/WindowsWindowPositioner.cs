using System.Runtime.Versioning;
using SkiaSharp;
using static ScnShot.Platform.Windows.NativeMethods;

namespace ScnShot.Platform.Windows.Display;

/// <summary>
/// Native window placement helpers for the capture overlays.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WindowsWindowPositioner
{
    /// <summary>Keeps the window out of screen captures (Windows 10 2004+).</summary>
    public static bool ExcludeFromCapture(IntPtr hwnd)
        => hwnd != IntPtr.Zero && SetWindowDisplayAffinity(hwnd, WDA_EXCLUDEFROMCAPTURE);

    /// <summary>Places the window topmost at exactly the given physical virtual-screen pixels.</summary>
    public static bool PositionTopmostOverVirtualScreen(IntPtr hwnd, SKRectI bounds)
        => hwnd != IntPtr.Zero
            && SetWindowPos(hwnd, HWND_TOPMOST, bounds.Left, bounds.Top, bounds.Width, bounds.Height, SWP_NOACTIVATE | SWP_SHOWWINDOW);
}
