/*
 * Shared geometry for annotations with a resizable rectangle: finding which of eight selection
 * handles a pointer is over, and computing the rectangle while one handle is dragged. ApplyResize
 * starts from the rectangle as it was when the drag began and adds the total pointer movement
 * since then. It moves only the edges the handle controls and normalizes through
 * RectangleAnnotation.Normalize, so dragging past the opposite edge flips the rectangle. It then
 * enforces a minimum width and height.
 */
using ScnShot.Core.Capturing;
using SkiaSharp;

namespace ScnShot.Core.Model;

public static class ResizableRectHelper
{
    public const float MinimumSize = 4f;

    /// <summary>
    /// Each handle is hit within a square of plus or minus tolerance around it. Corners are checked
    /// before edge midpoints and the first match wins, so a corner takes priority when boxes
    /// overlap on a small rectangle; None means no handle was hit.
    /// </summary>
    public static SelectionHandle HitTestHandle(SKRect rect, SKPoint imagePoint, float tolerance = 8f)
    {
        var midX = rect.MidX;
        var midY = rect.MidY;

        Span<(SelectionHandle Handle, SKPoint Point)> handles =
        [
            (SelectionHandle.TopLeft, new SKPoint(rect.Left, rect.Top)),
            (SelectionHandle.TopRight, new SKPoint(rect.Right, rect.Top)),
            (SelectionHandle.BottomRight, new SKPoint(rect.Right, rect.Bottom)),
            (SelectionHandle.BottomLeft, new SKPoint(rect.Left, rect.Bottom)),
            (SelectionHandle.Top, new SKPoint(midX, rect.Top)),
            (SelectionHandle.Right, new SKPoint(rect.Right, midY)),
            (SelectionHandle.Bottom, new SKPoint(midX, rect.Bottom)),
            (SelectionHandle.Left, new SKPoint(rect.Left, midY))
        ];

        foreach (var (handle, point) in handles)
        {
            if (MathF.Abs(imagePoint.X - point.X) <= tolerance &&
                MathF.Abs(imagePoint.Y - point.Y) <= tolerance)
            {
                return handle;
            }
        }

        return SelectionHandle.None;
    }

    /// <summary>
    /// totalDelta must be measured from the start of the drag, since it is added to initialRect
    /// rather than to the current rectangle. A handle that names no side on an axis, such as None,
    /// leaves that axis unchanged.
    /// </summary>
    public static SKRect ApplyResize(SKRect initialRect, SelectionHandle handle, SKPoint totalDelta, float minSize = MinimumSize)
    {
        var left = initialRect.Left;
        var top = initialRect.Top;
        var right = initialRect.Right;
        var bottom = initialRect.Bottom;

        if (handle is SelectionHandle.TopLeft or SelectionHandle.BottomLeft or SelectionHandle.Left)
        {
            left += totalDelta.X;
        }
        else if (handle is SelectionHandle.TopRight or SelectionHandle.Right or SelectionHandle.BottomRight)
        {
            right += totalDelta.X;
        }

        if (handle is SelectionHandle.TopLeft or SelectionHandle.TopRight or SelectionHandle.Top)
        {
            top += totalDelta.Y;
        }
        else if (handle is SelectionHandle.BottomLeft or SelectionHandle.BottomRight or SelectionHandle.Bottom)
        {
            bottom += totalDelta.Y;
        }

        // Normalizing lets the dragged edge cross the fixed one: dragging Left on (0,0,100,100) by
        // 150 gives (100,0,150,100).
        var normalized = RectangleAnnotation.Normalize(new SKRect(left, top, right, bottom));

        // Enforce minimum size by moving the dragged edge, so the fixed opposite edge stays put
        if (normalized.Width < minSize)
        {
            // Picks which side of the normalized rectangle was dragged: a left-side handle that
            // has not crossed is still on the left, and a right-side handle that has crossed is
            // now on the left. Dragging Left by 98 on (0,0,100,100) leaves width 2, so Left
            // becomes 100 - 4 = 96. For handles that do not move horizontally, the right edge is
            // extended.
            if (handle is SelectionHandle.TopLeft or SelectionHandle.BottomLeft or SelectionHandle.Left ? left <= right : right < left)
            {
                normalized.Left = normalized.Right - minSize;
            }
            else
            {
                normalized.Right = normalized.Left + minSize;
            }
        }

        if (normalized.Height < minSize)
        {
            // The same rule applies vertically: the dragged top or bottom edge is pushed back to
            // minSize from the fixed edge, and handles that do not move vertically extend the
            // bottom edge.
            if (handle is SelectionHandle.TopLeft or SelectionHandle.TopRight or SelectionHandle.Top ? top <= bottom : bottom < top)
            {
                normalized.Top = normalized.Bottom - minSize;
            }
            else
            {
                normalized.Bottom = normalized.Top + minSize;
            }
        }

        return normalized;
    }
}
