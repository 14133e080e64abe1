/*
 * Models an axis-aligned rectangle annotation that is either filled or outlined with a stroke. The
 * Rect setter normalizes every assigned value so that Left <= Right and Top <= Bottom, and Bounds,
 * Render and HitTest rely on that order. Offset shifts the stored field directly, which keeps the
 * order. The static Normalize and CreateFromDrag turn two drag points into such a rectangle, and
 * ResizableRectHelper also uses Normalize.
 */
using ScnShot.Core.Capturing;
using SkiaSharp;

namespace ScnShot.Core.Model;

public sealed class RectangleAnnotation : Annotation, IResizableRectAnnotation
{
    /// <summary>
    /// Kept normalized by the Rect setter; only Offset writes it directly, because a shift cannot
    /// reorder the edges.
    /// </summary>
    private SKRect _rect;

    public RectangleAnnotation(SKRect rect, StrokeStyle style) : base(style)
    {
        Rect = rect;
    }

    public SKRect Rect
    {
        get => _rect;
        set => _rect = Normalize(value);
    }

    public override SKRect Bounds
    {
        get
        {
            // An outline stroke is centered on the edge, so half its width lies outside the
            // rectangle; a fill stops at the edge.
            var inflate = Style.IsFilled ? 0f : Style.StrokeWidth * 0.5f;
            return new SKRect(
                _rect.Left - inflate,
                _rect.Top - inflate,
                _rect.Right + inflate,
                _rect.Bottom + inflate);
        }
    }

    public override void Render(SKCanvas canvas)
    {
        // An empty rectangle, such as one left by a click without a drag, is not drawn.
        if (_rect.Width <= 0 || _rect.Height <= 0)
        {
            return;
        }

        using var paint = new SKPaint
        {
            Color = Style.Color,
            StrokeWidth = Style.StrokeWidth,
            Style = Style.IsFilled ? SKPaintStyle.Fill : SKPaintStyle.Stroke,
            StrokeJoin = SKStrokeJoin.Miter,
            IsAntialias = true
        };

        canvas.DrawRect(_rect, paint);
    }

    public override bool HitTest(SKPoint imagePoint, float tolerance = 6f)
    {
        // A filled rectangle is hit anywhere inside the rectangle grown by the threshold, while an
        // outline is hit only in a band of that width on either side of its edge. For (0,0,100,50)
        // with threshold 6, the band lies between (-6,-6,106,56) and (6,6,94,44), so the center
        // (50,25) misses.
        var threshold = MathF.Max(tolerance, Style.StrokeWidth * 0.5f + 4f);
        var outer = new SKRect(
            _rect.Left - threshold,
            _rect.Top - threshold,
            _rect.Right + threshold,
            _rect.Bottom + threshold);

        if (!outer.Contains(imagePoint.X, imagePoint.Y))
        {
            return false;
        }

        if (Style.IsFilled)
        {
            return true;
        }

        // Outline only counts as a hit when the point is within the stroke band.
        var inner = new SKRect(
            _rect.Left + threshold,
            _rect.Top + threshold,
            _rect.Right - threshold,
            _rect.Bottom - threshold);

        // When the rectangle is narrower or shorter than twice the threshold, the inner box
        // collapses and the whole outer box counts as stroke.
        if (inner.Right <= inner.Left || inner.Bottom <= inner.Top)
        {
            return true;
        }

        return !inner.Contains(imagePoint.X, imagePoint.Y);
    }

    public override void Offset(SKPoint delta)
    {
        _rect.Offset(delta.X, delta.Y);
    }

    public override Annotation Clone()
    {
        return new RectangleAnnotation(_rect, Style)
        {
            Id = Id
        };
    }

    public static SKRect Normalize(SKRect rect)
    {
        var left = MathF.Min(rect.Left, rect.Right);
        var top = MathF.Min(rect.Top, rect.Bottom);
        var right = MathF.Max(rect.Left, rect.Right);
        var bottom = MathF.Max(rect.Top, rect.Bottom);
        return new SKRect(left, top, right, bottom);
    }

    public static SKRect CreateFromDrag(SKPoint start, SKPoint end, bool constrainSquare)
    {
        // The square constraint stretches the shorter side to the longer one and keeps the drag
        // direction; a zero delta on an axis counts as positive. From start (10,10) to end
        // (40,-5), size is 30 and end becomes (40,-20), so the result is (10,-20,40,10).
        if (constrainSquare)
        {
            var dx = end.X - start.X;
            var dy = end.Y - start.Y;
            var size = MathF.Max(MathF.Abs(dx), MathF.Abs(dy));
            end = new SKPoint(
                start.X + MathF.CopySign(size, dx == 0 ? 1 : dx),
                start.Y + MathF.CopySign(size, dy == 0 ? 1 : dy));
        }

        return Normalize(new SKRect(start.X, start.Y, end.X, end.Y));
    }
}
