/*
 * Describes one monitor's bounds, work area, DPI and whether it is primary.
 */
namespace ScnShot.Core.Platform;

public sealed record MonitorInfo(
    string DeviceName,
    SkiaSharp.SKRectI PhysicalBounds,
    SkiaSharp.SKRectI WorkAreaBounds,
    uint DpiX,
    uint DpiY,
    bool IsPrimary)
{
    /// <summary>
    /// Scale is measured against 96 DPI, so 144 gives 1.5. Since DpiX is unsigned, the check only
    /// catches zero, which gives 1.
    /// </summary>
    public float ScaleFactor => DpiX <= 0 ? 1f : DpiX / 96f;
}
