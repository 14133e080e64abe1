/*
 * Reports the combined virtual-screen rectangle and the list of attached monitors.
 */
using SkiaSharp;

namespace ScnShot.Core.Platform;

public interface IMonitorService
{
    SKRectI GetVirtualScreenBounds();
    IReadOnlyList<MonitorInfo> GetMonitors();
}
