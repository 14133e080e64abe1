/*
 * Scrolls the mouse wheel down at a virtual-screen point, three notches unless specified
 * otherwise.
 */
using SkiaSharp;

namespace ScnShot.Core.Platform;

public interface IScrollInputService
{
    void ScrollDownAt(SKPointI virtualScreenPoint, int wheelNotches = 3);
}
