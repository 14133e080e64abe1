/*
 * Captures the whole virtual screen, or a bitmap of a rectangle in virtual-screen coordinates.
 */
using SkiaSharp;

namespace ScnShot.Core.Platform;

public interface IScreenCaptureService
{
    CapturedScreen CaptureVirtualScreen();
    SKBitmap CaptureRegion(SKRectI virtualBounds);
}
