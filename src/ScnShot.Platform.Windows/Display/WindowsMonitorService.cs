/*
 * Reports display geometry from Win32: the virtual desktop rectangle from system metrics, and one
 * MonitorInfo per monitor from EnumDisplayMonitors, whose callback fills the list synchronously.
 * Nothing is cached, so each call queries the system again.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using ScnShot.Core.Platform;
using SkiaSharp;
using static ScnShot.Platform.Windows.NativeMethods;

namespace ScnShot.Platform.Windows.Display;

/// <summary>
/// Reads the virtual-desktop bounds and every attached monitor (physical pixels, per-monitor DPI).
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsMonitorService : IMonitorService
{
    public SKRectI GetVirtualScreenBounds()
    {
        var x = GetSystemMetrics(SM_XVIRTUALSCREEN);
        var y = GetSystemMetrics(SM_YVIRTUALSCREEN);
        var width = GetSystemMetrics(SM_CXVIRTUALSCREEN);
        var height = GetSystemMetrics(SM_CYVIRTUALSCREEN);
        // The origin may be negative when a monitor lies left of or above the primary one. For
        // example, x = -1920, y = 0, width 3840 and height 1080 give (-1920, 0, 1920, 1080).
        return new SKRectI(x, y, x + width, y + height);
    }

    public IReadOnlyList<MonitorInfo> GetMonitors()
    {
        var monitors = new List<MonitorInfo>();
        EnumMonitorsProc callback = (hMonitor, _, _, _) =>
        {
            var info = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
            // A monitor whose info cannot be read is skipped, and returning true keeps the
            // enumeration going.
            if (!GetMonitorInfo(hMonitor, ref info))
            {
                return true;
            }

            if (GetDpiForMonitor(hMonitor, MDT_EFFECTIVE_DPI, out var dpiX, out var dpiY) != 0)
            {
                // If the DPI query fails, both axes fall back to 96, the 100% scale.
                dpiX = dpiY = 96;
            }

            string deviceName;
            unsafe
            {
                deviceName = new string(info.szDevice);
            }

            monitors.Add(new MonitorInfo(
                deviceName,
                ToRect(info.rcMonitor),
                ToRect(info.rcWork),
                dpiX,
                dpiY,
                (info.dwFlags & MONITORINFOF_PRIMARY) != 0));
            return true;
        };

        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, Marshal.GetFunctionPointerForDelegate(callback), IntPtr.Zero);
        GC.KeepAlive(callback);
        return monitors;
    }

    private static SKRectI ToRect(RECT rect) => new(rect.Left, rect.Top, rect.Right, rect.Bottom);
}
