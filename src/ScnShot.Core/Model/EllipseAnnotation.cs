/*
 * An ellipse inscribed in a normalized rect, drawn filled or outlined. For outlines, Bounds grows
 * by half the stroke width. Hit testing uses the ellipse equation against an outer ellipse and,
 * for outlines, an inner one, so only the ring around the stroke counts.
 */
using SkiaSharp;

namespace ScnShot.Core.Model;

public sealed class EllipseAnnotation : Annotation, IResizableRectAnnotation
{
    private SKRect _rect;

    public EllipseAnnotation(SKRect rect, StrokeStyle style) : base(style)
    {
        Rect = rect;
    }

    public SKRect Rect
    {
        get => _rect;
        set => _rect = RectangleAnnotation.Normalize(value);
    }

    public override SKRect Bounds
    {
        get
        {
            float pad = Style.IsFilled ? 0 : Style.StrokeWidth * 0.5f;
            return SKRect.Inflate(_rect, pad, pad);
        }
    }

    public override void Render(SKCanvas canvas)
    {
        if (_rect.Width <= 0 || _rect.Height <= 0)
            return;

        using var paint = new SKPaint
        {
            Color = Style.Color,
            StrokeWidth = Style.StrokeWidth,
            Style = Style.IsFilled ? SKPaintStyle.Fill : SKPaintStyle.Stroke,
            IsAntialias = true
        };

        canvas.DrawOval(_rect, paint);
    }

    public override bool HitTest(SKPoint imagePoint, float tolerance = 6f)
    {
        float rx = _rect.Width * 0.5f;
        float ry = _rect.Height * 0.5f;
        // An ellipse under 1 px across on either axis is never hit.
        if (rx < 0.5f || ry < 0.5f)
            return false;

        // The margin is at least the tolerance. For example, stroke 8 gives max(6, 4 + 4) = 8.
        float strokeMargin = MathF.Max(tolerance, Style.StrokeWidth * 0.5f + 4f);
        float px = _rect.MidX;
        float py = _rect.MidY;
        float dx = imagePoint.X - px;
        float dy = imagePoint.Y - py;
        float rxOuter = rx + strokeMargin;
        float ryOuter = ry + strokeMargin;

        // A normalized ellipse sum above 1 means the point lies outside the grown ellipse.
        if ((dx * dx) / (rxOuter * rxOuter) + (dy * dy) / (ryOuter * ryOuter) > 1f)
            return false;

        if (Style.IsFilled)
            return true;

        float rxInner = rx - strokeMargin;
        float ryInner = ry - strokeMargin;
        // When the ellipse is narrower than twice the margin, no hollow centre is left, so the
        // whole area counts as the stroke.
        if (rxInner <= 0 || ryInner <= 0)
            return true;

        // Inside the outer ellipse but not strictly inside the inner one means the point is on the
        // outline ring.
        return (dx * dx) / (rxInner * rxInner) + (dy * dy) / (ryInner * ryInner) >= 1f;
    }

    public override void Offset(SKPoint delta) => _rect.Offset(delta.X, delta.Y);

    public override Annotation Clone() => new EllipseAnnotation(_rect, Style) { Id = Id };
}
