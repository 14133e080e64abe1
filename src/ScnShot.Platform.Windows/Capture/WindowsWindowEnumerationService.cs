/*
 * Collects the screen rectangles of top-level windows through EnumWindows. Its callback keeps each
 * window that is visible, not minimized, not cloaked by DWM and has a non-empty frame. The list is
 * filled synchronously during the EnumWindows call and returned in enumeration order.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using ScnShot.Core.Platform;
using SkiaSharp;
using static ScnShot.Platform.Windows.NativeMethods;

namespace ScnShot.Platform.Windows.Capture;

/// <summary>
/// Lists the visible top-level windows (front to back) so the region selector can snap to them.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsWindowEnumerationService : IWindowEnumerationService
{
    public IReadOnlyList<SKRectI> GetVisibleWindowBounds()
    {
        var bounds = new List<SKRectI>();
        EnumWindowsProc callback = (hwnd, _) =>
        {
            if (IsWindowVisible(hwnd) && !IsIconic(hwnd) && !IsCloaked(hwnd) && TryGetFrameBounds(hwnd, out var rect))
            {
                bounds.Add(rect);
            }

            return true;
        };

        EnumWindows(Marshal.GetFunctionPointerForDelegate(callback), IntPtr.Zero);
        // Keeps the delegate alive until EnumWindows returns, because native code holds only its
        // function pointer.
        GC.KeepAlive(callback);
        return bounds;
    }

    private static unsafe bool IsCloaked(IntPtr hwnd)
    {
        int cloaked = 0;
        return DwmGetWindowAttribute(hwnd, DWMWA_CLOAKED, &cloaked, sizeof(int)) == 0 && cloaked != 0;
    }

    /// <summary>
    /// Extended frame bounds leave out the drop shadow that GetWindowRect would include. A failed
    /// DWM call or a zero-size frame rejects the window.
    /// </summary>
    private static unsafe bool TryGetFrameBounds(IntPtr hwnd, out SKRectI bounds)
    {
        RECT rect;
        bounds = default;
        if (DwmGetWindowAttribute(hwnd, DWMWA_EXTENDED_FRAME_BOUNDS, &rect, sizeof(RECT)) != 0)
        {
            return false;
        }

        bounds = new SKRectI(rect.Left, rect.Top, rect.Right, rect.Bottom);
        return bounds.Width > 0 && bounds.Height > 0;
    }
}
