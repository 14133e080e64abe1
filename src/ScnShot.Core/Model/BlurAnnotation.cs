/*
 * A rectangle that blurs whatever is already drawn beneath it on the canvas instead of painting
 * content of its own. The rect is normalized on every set. Rendering clips to a slightly rounded
 * rectangle, then pushes a layer whose backdrop is blurred.
 */
using SkiaSharp;

namespace ScnShot.Core.Model;

public sealed class BlurAnnotation : Annotation, IResizableRectAnnotation
{
    private SKRect _rect;

    public BlurAnnotation(SKRect rect, StrokeStyle style) : base(style)
    {
        Rect = rect;
    }

    public SKRect Rect
    {
        get => _rect;
        set => _rect = RectangleAnnotation.Normalize(value);
    }

    public override SKRect Bounds => _rect;

    /// <summary>
    /// Sigma grows with stroke width and is clamped to 4..40. For example, width 4 gives 4 + 6 =
    /// 10, and width 24 or more gives 40.
    /// </summary>
    public float BlurSigma => Math.Clamp(4f + (Style.StrokeWidth * 1.5f), 4f, 40f);

    public override void Render(SKCanvas canvas)
    {
        // An empty or inverted rect has nothing to blur, so the canvas is left untouched.
        if (_rect.Width <= 0 || _rect.Height <= 0)
            return;

        float sigma = BlurSigma;
        canvas.Save();
        try
        {
            using var roundRect = new SKRoundRect(_rect, 3, 3);
            canvas.ClipRoundRect(roundRect, antialias: true);

            using var blur = SKImageFilter.CreateBlur(sigma, sigma, SKShaderTileMode.Clamp);
            var layerRec = new SKCanvasSaveLayerRec
            {
                Bounds = _rect,
                Backdrop = blur
            };
            // The backdrop filter copies the already drawn pixels into the new layer, blurred.
            // Restoring it at once composites that blur back inside the clip.
            canvas.SaveLayer(in layerRec);
            canvas.Restore();
        }
        finally
        {
            // Pairs with the Save before the try, so the clip is removed even if an exception is
            // thrown.
            canvas.Restore();
        }
    }

    public override bool HitTest(SKPoint imagePoint, float tolerance = 6f)
        => SKRect.Inflate(_rect, tolerance, tolerance).Contains(imagePoint.X, imagePoint.Y);

    public override void Offset(SKPoint delta) => _rect.Offset(delta.X, delta.Y);

    public override Annotation Clone() => new BlurAnnotation(_rect, Style) { Id = Id };
}
