/*
 * Draws a numbered step marker as a circle: a drop shadow, then a disc in the style color, then a
 * white ring 2 wide, then the number centered in a contrasting color. Render, Bounds and HitTest
 * all derive their size from Radius, which depends only on the stroke width.
 */
using System.Globalization;

using SkiaSharp;

namespace ScnShot.Core.Model;

public sealed class StepAnnotation : Annotation
{
    private static readonly SKTypeface StepTypeface =
        SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold) ?? SKTypeface.Default;

    public StepAnnotation(SKPoint center, int number, StrokeStyle style)
        : base(style)
    {
        Center = center;
        // Numbers below 1 become 1 here. The Number setter does not clamp.
        Number = Math.Max(1, number);
    }

    public SKPoint Center { get; set; }

    public int Number { get; set; }

    /// <summary>
    /// Stroke 4 gives 16, stroke 0 gives 10 (raised to 11), and stroke 30 gives 55 (capped at 46).
    /// </summary>
    public float Radius => Math.Clamp(10f + Style.StrokeWidth * 1.5f, 11f, 46f);

    public override SKRect Bounds
    {
        get
        {
            // The extra 2 units lie beyond the radius, which covers the half of the white ring
            // that falls outside the circle.
            float pad = Radius + 2f;
            return new SKRect(
                Center.X - pad,
                Center.Y - pad,
                Center.X + pad,
                Center.Y + pad);
        }
    }

    public override void Render(SKCanvas canvas)
    {
        float radius = Radius;

        using (var shadowFilter = SKImageFilter.CreateDropShadowOnly(0f, 2f, 3f, 3f,
                   new SKColor(0, 0, 0, 120)))
        using (var shadowPaint = new SKPaint
               {
                   Color = SKColors.Black,
                   ImageFilter = shadowFilter,
                   IsAntialias = true
               })
        {
            canvas.DrawCircle(Center, radius, shadowPaint);
        }

        using (var fillPaint = new SKPaint
               {
                   Color = Style.Color,
                   Style = SKPaintStyle.Fill,
                   IsAntialias = true
               })
        {
            canvas.DrawCircle(Center, radius, fillPaint);
        }

        using (var strokePaint = new SKPaint
               {
                   Color = SKColors.White,
                   StrokeWidth = 2f,
                   Style = SKPaintStyle.Stroke,
                   IsAntialias = true
               })
        {
            canvas.DrawCircle(Center, radius, strokePaint);
        }

        int digits = Number.ToString(CultureInfo.InvariantCulture).Length;
        // More digits get smaller text so the number fits inside the circle.
        float textSize = digits switch
        {
            1 => radius * 1.15f,
            2 => radius * 0.95f,
            _ => radius * 0.75f
        };

        using var font = new SKFont(StepTypeface, textSize, scaleX: 1f, skewX: 0f)
        {
            Edging = SKFontEdging.SubpixelAntialias,
            Subpixel = true
        };
        font.GetFontMetrics(out SKFontMetrics metrics);
        // Ascent is negative, so this places the midpoint between ascent and descent on Center.Y,
        // which centers the glyphs vertically.
        float baseline = Center.Y - (metrics.Ascent + metrics.Descent) * 0.5f;
        using var textPaint = new SKPaint
        {
            Color = GetContrastTextColor(Style.Color),
            Style = SKPaintStyle.Fill,
            IsAntialias = true
        };
        canvas.DrawText(Number.ToString(CultureInfo.InvariantCulture), Center.X, baseline, SKTextAlign.Center, font, textPaint);
    }

    /// <summary>
    /// Compares squared distances against (Radius + tolerance)² to avoid a square root.
    /// </summary>
    public override bool HitTest(SKPoint imagePoint, float tolerance = 6f)
    {
        float dx = imagePoint.X - Center.X;
        float dy = imagePoint.Y - Center.Y;
        float max = Radius + tolerance;
        return dx * dx + dy * dy <= max * max;
    }

    public override void Offset(SKPoint delta)
    {
        Center = new SKPoint(Center.X + delta.X, Center.Y + delta.Y);
    }

    public override Annotation Clone()
    {
        return new StepAnnotation(Center, Number, Style)
        {
            Id = Id
        };
    }

    /// <summary>
    /// Uses the same luminance rule as ShapeAnnotation: dark text on fills above 0.72, white text
    /// otherwise.
    /// </summary>
    private static SKColor GetContrastTextColor(SKColor bg)
    {
        float luminance = (0.299f * bg.Red + 0.587f * bg.Green + 0.114f * bg.Blue) / 255f;
        return luminance > 0.72f
            ? new SKColor(15, 23, 42)
            : SKColors.White;
    }
}
