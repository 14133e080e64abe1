/*
 * Returns the integer bounds of currently visible windows as a read-only list.
 */
using SkiaSharp;

namespace ScnShot.Core.Platform;

public interface IWindowEnumerationService
{
    IReadOnlyList<SKRectI> GetVisibleWindowBounds();
}
