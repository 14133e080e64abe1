/*
 * Integer rectangle math for an interactive selection: it builds a rectangle from two drag points,
 * moves it or drags a handle within image bounds, and enforces a minimum size. It also crops to a
 * selection and lays an image onto a canvas rectangle that may extend past the image.
 * ApplyHandleDrag routes Move to MoveAndClamp and otherwise relies on NormalizeAndClamp, which
 * Crop also uses. Canvas resizing does no clamping, so its rectangle can have negative or
 * oversized edges.
 */
using System;
using SkiaSharp;

namespace ScnShot.Core.Capturing;

public static class SelectionGeometry
{
    public const int DefaultMinimumSelectionSize = 3;

    public static SKRectI NormalizeAndClamp(SKPointI start, SKPointI end, int maxWidth, int maxHeight)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(maxWidth);
        ArgumentOutOfRangeException.ThrowIfNegative(maxHeight);

        // The points are ordered so a drag in any direction works, and each edge is clamped into
        // 0..max. For example, (50,80) to (-10,20) with max 100 gives (0,20,50,80). Wholly outside
        // points can collapse to zero width.
        var left = Math.Clamp(Math.Min(start.X, end.X), 0, maxWidth);
        var top = Math.Clamp(Math.Min(start.Y, end.Y), 0, maxHeight);
        var right = Math.Clamp(Math.Max(start.X, end.X), 0, maxWidth);
        var bottom = Math.Clamp(Math.Max(start.Y, end.Y), 0, maxHeight);

        return new SKRectI(left, top, right, bottom);
    }

    public static SKRectI MoveAndClamp(SKRectI selection, int deltaX, int deltaY, int maxWidth, int maxHeight)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(maxWidth);
        ArgumentOutOfRangeException.ThrowIfNegative(maxHeight);

        var width = Math.Clamp(selection.Width, 0, maxWidth);
        var height = Math.Clamp(selection.Height, 0, maxHeight);
        // The size is kept and only the position is clamped. For example, width 40 at left 70
        // moved by 20 with maxWidth 100 ends at 60..100.
        var left = Math.Clamp(selection.Left + deltaX, 0, Math.Max(0, maxWidth - width));
        var top = Math.Clamp(selection.Top + deltaY, 0, Math.Max(0, maxHeight - height));

        return new SKRectI(left, top, left + width, top + height);
    }

    public static SKRectI ApplyHandleDrag(
        SKRectI initialSelection,
        SelectionHandle handle,
        int deltaX,
        int deltaY,
        int maxWidth,
        int maxHeight,
        int minSize = DefaultMinimumSelectionSize)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(maxWidth);
        ArgumentOutOfRangeException.ThrowIfNegative(maxHeight);

        if (handle == SelectionHandle.None)
        {
            // None is returned unchanged and unclamped.
            return initialSelection;
        }

        if (handle == SelectionHandle.Move)
        {
            return MoveAndClamp(initialSelection, deltaX, deltaY, maxWidth, maxHeight);
        }

        var left = initialSelection.Left;
        var top = initialSelection.Top;
        var right = initialSelection.Right;
        var bottom = initialSelection.Bottom;

        if (handle is SelectionHandle.TopLeft or SelectionHandle.Left or SelectionHandle.BottomLeft)
        {
            left += deltaX;
        }
        else if (handle is SelectionHandle.TopRight or SelectionHandle.Right or SelectionHandle.BottomRight)
        {
            right += deltaX;
        }

        if (handle is SelectionHandle.TopLeft or SelectionHandle.Top or SelectionHandle.TopRight)
        {
            top += deltaY;
        }
        else if (handle is SelectionHandle.BottomLeft or SelectionHandle.Bottom or SelectionHandle.BottomRight)
        {
            bottom += deltaY;
        }

        // Dragging an edge past its opposite edge flips the rectangle here instead of producing
        // negative size.
        var clamped = NormalizeAndClamp(new SKPointI(left, top), new SKPointI(right, bottom), maxWidth, maxHeight);

        left = clamped.Left;
        top = clamped.Top;
        right = clamped.Right;
        bottom = clamped.Bottom;

        if (right - left < minSize)
        {
            // The edge opposite the dragged one stays put while there is room left of it.
            var rightEdgeFixed = right >= minSize && right == (handle is SelectionHandle.TopLeft or SelectionHandle.Left or SelectionHandle.BottomLeft ? initialSelection.Right : initialSelection.Left);
            // For example, from (10,10,50,50) dragging Left by +39 gives 49..50. The right edge
            // equals the initial Right, so the left edge moves back to 47.
            if (right + minSize <= maxWidth && !rightEdgeFixed)
            {
                right = left + minSize;
            }
            else
            {
                left = Math.Max(0, right - minSize);
            }
        }

        if (bottom - top < minSize)
        {
            // Same rule as the width, applied vertically with the top handles.
            var bottomEdgeFixed = bottom >= minSize && bottom == (handle is SelectionHandle.TopLeft or SelectionHandle.Top or SelectionHandle.TopRight ? initialSelection.Bottom : initialSelection.Top);
            if (bottom + minSize <= maxHeight && !bottomEdgeFixed)
            {
                bottom = top + minSize;
            }
            else
            {
                top = Math.Max(0, bottom - minSize);
            }
        }

        return new SKRectI(left, top, right, bottom);
    }

    public static bool MeetsMinimumSize(SKRectI rect, int minSize = DefaultMinimumSelectionSize)
    {
        return rect.Width >= minSize && rect.Height >= minSize;
    }

    /// <summary>True when the rectangle lies inside an image of the given size (a crop, not a canvas enlargement).</summary>
    public static bool IsInsideImage(SKRectI rect, int imageWidth, int imageHeight)
    {
        return rect.Left >= 0 && rect.Top >= 0 && rect.Right <= imageWidth && rect.Bottom <= imageHeight;
    }

    public static SKBitmap Crop(SKBitmap source, SKRectI selection)
    {
        ArgumentNullException.ThrowIfNull(source);

        // Out-of-range selections are clipped to the source, so only a selection with no area
        // inside it throws.
        var normalized = NormalizeAndClamp(
            new SKPointI(selection.Left, selection.Top),
            new SKPointI(selection.Right, selection.Bottom),
            source.Width,
            source.Height);

        if (normalized.Width <= 0 || normalized.Height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(selection), "Selection rectangle must have positive width and height.");
        }

        using var subset = new SKBitmap();
        if (!source.ExtractSubset(subset, normalized))
        {
            throw new InvalidOperationException("Failed to extract bitmap subset for the selected region.");
        }

        // The returned bitmap is a copy, independent of subset, which is disposed on return.
        return subset.Copy();
    }

    /// <summary>
    /// Unlike ApplyHandleDrag, the edges are not clamped to any image, so the canvas can grow past
    /// it, for example to a negative Left. Each dragged edge stays at least minSize from its
    /// opposite edge; Left dragged by +95 on (0,0,100,100) stops at 90.
    /// </summary>
    public static SKRectI ApplyCanvasResizeHandleDrag(
        SKRectI initialBounds,
        SelectionHandle handle,
        int deltaX,
        int deltaY,
        int minSize = 10)
    {
        if (handle == SelectionHandle.None || handle == SelectionHandle.Move)
        {
            return initialBounds;
        }

        var left = initialBounds.Left;
        var top = initialBounds.Top;
        var right = initialBounds.Right;
        var bottom = initialBounds.Bottom;

        if (handle is SelectionHandle.TopLeft or SelectionHandle.Left or SelectionHandle.BottomLeft)
        {
            left = Math.Min(initialBounds.Left + deltaX, right - minSize);
        }
        else if (handle is SelectionHandle.TopRight or SelectionHandle.Right or SelectionHandle.BottomRight)
        {
            right = Math.Max(initialBounds.Right + deltaX, left + minSize);
        }

        if (handle is SelectionHandle.TopLeft or SelectionHandle.Top or SelectionHandle.TopRight)
        {
            top = Math.Min(initialBounds.Top + deltaY, bottom - minSize);
        }
        else if (handle is SelectionHandle.BottomLeft or SelectionHandle.Bottom or SelectionHandle.BottomRight)
        {
            bottom = Math.Max(initialBounds.Bottom + deltaY, top + minSize);
        }

        return new SKRectI(left, top, right, bottom);
    }

    public static SKBitmap ResizeCanvas(SKBitmap source, SKRectI targetRect)
    {
        ArgumentNullException.ThrowIfNull(source);

        if (targetRect.Width <= 0 || targetRect.Height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(targetRect), "Target canvas rectangle must have positive width and height.");
        }

        var result = new SKBitmap(new SKImageInfo(targetRect.Width, targetRect.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(result);
        canvas.Clear(SKColors.Transparent);

        // The source is shifted so that image point (Left,Top) lands at the canvas origin. For
        // example, target (-20,-10,120,110) gives a 140x120 canvas with the image drawn at
        // (20,10), and any area the image does not cover stays transparent.
        var offsetX = -targetRect.Left;
        var offsetY = -targetRect.Top;

        canvas.DrawBitmap(source, offsetX, offsetY, SKSamplingOptions.Default, null);
        return result;
    }
}
