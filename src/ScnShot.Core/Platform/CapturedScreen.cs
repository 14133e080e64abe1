/*
 * Holds one screen capture with its virtual-desktop bounds and the monitors it spans.
 */
using System.Collections.Generic;

namespace ScnShot.Core.Platform;

public sealed record CapturedScreen(
    SkiaSharp.SKBitmap Bitmap,
    SkiaSharp.SKRectI VirtualBounds,
    IReadOnlyList<MonitorInfo> Monitors) : System.IDisposable
{
    /// <summary>
    /// Disposing releases only the bitmap; the bounds and monitor list need no cleanup.
    /// </summary>
    public void Dispose()
    {
        Bitmap.Dispose();
    }
}
