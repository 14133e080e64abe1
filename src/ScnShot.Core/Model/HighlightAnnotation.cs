/*
 * Draws a translucent highlight over a normalized rect: a fill in the style colour at a low fixed
 * alpha, plus a 1 px border at a higher alpha, both with 3 px corners. The style's stroke width
 * and fill flag are not used.
 */
using SkiaSharp;

namespace ScnShot.Core.Model;

public sealed class HighlightAnnotation : Annotation, IResizableRectAnnotation
{
    /// <summary>
    /// These alphas replace the style colour's own alpha through WithAlpha.
    /// </summary>
    public const byte DefaultFillAlpha = 96;
    public const byte DefaultBorderAlpha = 165;

    private SKRect _rect;

    public HighlightAnnotation(SKRect rect, StrokeStyle style) : base(style)
    {
        Rect = rect;
    }

    public SKRect Rect
    {
        get => _rect;
        set => _rect = RectangleAnnotation.Normalize(value);
    }

    /// <summary>
    /// No padding is added for the 1 px border.
    /// </summary>
    public override SKRect Bounds => _rect;

    public override void Render(SKCanvas canvas)
    {
        if (_rect.Width <= 0 || _rect.Height <= 0)
            return;

        using var fillPaint = new SKPaint
        {
            Color = Style.Color.WithAlpha(DefaultFillAlpha),
            Style = SKPaintStyle.Fill,
            IsAntialias = true
        };

        canvas.DrawRoundRect(_rect, 3, 3, fillPaint);

        using var borderPaint = new SKPaint
        {
            Color = Style.Color.WithAlpha(DefaultBorderAlpha),
            StrokeWidth = 1f,
            Style = SKPaintStyle.Stroke,
            IsAntialias = true
        };

        canvas.DrawRoundRect(_rect, 3, 3, borderPaint);
    }

    /// <summary>
    /// Hits anywhere inside the rect grown by the tolerance, not just along the border.
    /// </summary>
    public override bool HitTest(SKPoint imagePoint, float tolerance = 6f)
        => SKRect.Inflate(_rect, tolerance, tolerance).Contains(imagePoint.X, imagePoint.Y);

    public override void Offset(SKPoint delta) => _rect.Offset(delta.X, delta.Y);

    public override Annotation Clone() => new HighlightAnnotation(_rect, Style) { Id = Id };
}
