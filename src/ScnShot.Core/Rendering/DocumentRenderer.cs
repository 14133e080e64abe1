/*
 * Draws a capture document onto a Skia canvas and produces the exported image. Render paints in a
 * fixed order: the base bitmap, then each annotation, then the active tool's preview, then
 * selection handles, so later layers sit on top. Flatten calls Render without selection handles to
 * get a clean image. When beautify is on, it places that image inside a padded canvas over the
 * backdrop and shadow from DrawBeautifyBackdrop, clipping to rounded corners if they are set. The
 * private adorner helpers pick their handle layout from the kind of annotation that is selected.
 */
using ScnShot.Core.Model;
using ScnShot.Core.Tools;
using SkiaSharp;

namespace ScnShot.Core.Rendering;

public static class DocumentRenderer
{
    /// <summary>
    /// Linear filtering with linear mipmaps, shared by the base bitmap draw and the scaled copy of
    /// the flattened image in Flatten.
    /// </summary>
    private static readonly SKSamplingOptions HighQualitySampling = new(SKFilterMode.Linear, SKMipmapMode.Linear);

    /// <summary>
    /// Callers drawing the editor view pass the current tool so its preview appears. Flatten passes
    /// no tool and turns adorners off, so neither appears in exported output.
    /// </summary>
    public static void Render(SKCanvas canvas, CaptureDocument document, ITool? activeTool = null, bool includeSelectionAdorners = true)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        ArgumentNullException.ThrowIfNull(document);

        canvas.DrawBitmap(document.Image, 0, 0, HighQualitySampling);

        // Annotations are drawn in list order, so a later annotation covers an earlier one where
        // they overlap.
        foreach (var annotation in document.Annotations)
        {
            annotation.Render(canvas);
        }

        // The preview is drawn after every committed annotation, so an in-progress shape is always
        // visible on top of existing ones.
        activeTool?.RenderPreview(canvas);

        // Handles are drawn last so they stay above the image, the annotations and any preview.
        if (includeSelectionAdorners && document.SelectedAnnotation is { } selectedAnnotation)
        {
            if (selectedAnnotation is IResizableRectAnnotation resizable)
            {
                // Rectangle-like annotations get eight handles on their exact rect, at corners and
                // edge midpoints.
                DrawSelectionAdorner(canvas, resizable.Rect, true);
            }
            // Endpoint-based selection handles
            else if (selectedAnnotation is IEndpointAnnotation endpointAnn)
            {
                // The curve handle is null unless the annotation also implements
                // ICurvableEndpointAnnotation.
                var curveHandle = (selectedAnnotation as ICurvableEndpointAnnotation)?.CurveHandlePoint;
                DrawEndpointSelectionAdorner(canvas, endpointAnn.Start, endpointAnn.End, curveHandle);
            }
            // Generic bounding adorner, except for text that is being edited
            else if (selectedAnnotation is not TextAnnotation { IsEditing: true })
            {
                // The bounds are grown by 4 on each side so the dashed box does not sit on the
                // shape's own edge, and only four corner handles are shown.
                var adornerRect = SKRect.Inflate(selectedAnnotation.Bounds, 4, 4);
                DrawSelectionAdorner(canvas, adornerRect, false);
            }
        }
    }

    public static SKImage Flatten(CaptureDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        // First pass: a surface the size of the document with a premultiplied BGRA layout, cleared
        // to transparent before drawing.
        using var surface = SKSurface.Create(new SKImageInfo(document.Width, document.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
        surface.Canvas.Clear(SKColors.Transparent);
        Render(surface.Canvas, document, includeSelectionAdorners: false);

        var beautify = document.Beautify;
        if (!beautify.IsEnabled)
        {
            // Without beautify, the snapshot is returned and the caller owns it.
            return surface.Snapshot();
        }

        // With beautify, this snapshot is only an intermediate and is disposed when the method
        // returns.
        using var flattenedImage = surface.Snapshot();

        // Negative padding is treated as zero. For example, an 800x600 capture with padding 32
        // gives an 864x664 canvas and an inner rect of (32,32)-(832,632).
        var padding = Math.Max(0, beautify.Padding);
        var canvasW = document.Width + padding * 2;
        var canvasH = document.Height + padding * 2;

        using var outputSurface = SKSurface.Create(new SKImageInfo(canvasW, canvasH, SKColorType.Bgra8888, SKAlphaType.Premul));
        var canvas = outputSurface.Canvas;
        canvas.Clear(SKColors.Transparent);

        // Backdrop
        var outerRect = new SKRect(0, 0, canvasW, canvasH);
        var innerRect = new SKRect(padding, padding, padding + document.Width, padding + document.Height);

        // The backdrop is drawn before the capture so the shadow ends up underneath the image.
        DrawBeautifyBackdrop(canvas, outerRect, innerRect, beautify);

        // Clip and draw inner capture
        canvas.Save();
        // Radii of 0.5 or less count as square corners, which skips the clip.
        if (beautify.CornerRadius > 0.5f)
        {
            using var roundRect = new SKRoundRect(innerRect, beautify.CornerRadius, beautify.CornerRadius);
            canvas.ClipRoundRect(roundRect, SKClipOperation.Intersect, true);
        }

        canvas.DrawImage(flattenedImage, innerRect, HighQualitySampling);
        // Restore removes the rounded clip so it does not affect anything drawn on this canvas
        // later.
        canvas.Restore();

        return outputSurface.Snapshot();
    }

    /// <summary>
    /// The gradient runs diagonally from the top-left to the bottom-right corner of the outer rect.
    /// The Transparent preset skips the fill, leaving the cleared canvas showing. The third preset
    /// colour is not used here.
    /// </summary>
    public static void DrawBeautifyBackdrop(SKCanvas canvas, SKRect outerRect, SKRect innerRect, BeautifySettings beautify)
    {
        if (beautify.Preset != BeautifyBackgroundPreset.Transparent)
        {
            var (colorA, colorB, _) = BeautifySettings.GetPresetColors(beautify.Preset);
            using var shader = SKShader.CreateLinearGradient(
                new SKPoint(outerRect.Left, outerRect.Top),
                new SKPoint(outerRect.Right, outerRect.Bottom),
                new[] { colorA, colorB },
                SKShaderTileMode.Clamp);

            using var bgPaint = new SKPaint { Shader = shader, Style = SKPaintStyle.Fill, IsAntialias = true };
            canvas.DrawRect(outerRect, bgPaint);
        }

        // Blur values of 0.5 or less draw no shadow.
        if (beautify.ShadowBlur > 0.5f)
        {
            // Render a soft drop shadow under the inner image rect
            var sigma = beautify.ShadowBlur * 0.6f;
            // Both sigma and offset grow with the blur setting. For example, a blur of 20 gives a
            // sigma of 12 and a downward offset of 7.
            var offsetY = beautify.ShadowBlur * 0.35f;
            // A drop-shadow-only filter paints just the shadow, not the shape that casts it. The
            // black fill is therefore never visible, and the inner rect stays empty until Flatten
            // draws the capture over it.
            using var shadowFilter = SKImageFilter.CreateDropShadowOnly(0, offsetY, sigma, sigma, new SKColor(0, 0, 0, 125));
            using var shadowPaint = new SKPaint { Color = SKColors.Black, ImageFilter = shadowFilter, Style = SKPaintStyle.Fill, IsAntialias = true };

            // The shadow follows the same corner radius as the clip in Flatten, so its outline
            // matches the rounded image.
            if (beautify.CornerRadius > 0.5f)
            {
                canvas.DrawRoundRect(innerRect, beautify.CornerRadius, beautify.CornerRadius, shadowPaint);
            }
            else
            {
                canvas.DrawRect(innerRect, shadowPaint);
            }
        }
    }

    private static void DrawSelectionAdorner(SKCanvas canvas, SKRect adornerRect, bool includeMidpointHandles)
    {
        using var dashEffect = SKPathEffect.CreateDash(new[] { 5f, 4f }, 0);
        using var borderPaint = new SKPaint
        {
            Color = new SKColor(0x0E, 0xA5, 0xE9),
            StrokeWidth = 1.5f,
            Style = SKPaintStyle.Stroke,
            PathEffect = dashEffect,
            IsAntialias = true
        };

        canvas.DrawRect(adornerRect, borderPaint);

        using var handleFillPaint = new SKPaint
        {
            Color = SKColors.White,
            Style = SKPaintStyle.Fill,
            IsAntialias = true
        };

        using var handleStrokePaint = new SKPaint
        {
            Color = new SKColor(0x0E, 0xA5, 0xE9),
            StrokeWidth = 1.5f,
            Style = SKPaintStyle.Stroke,
            IsAntialias = true
        };

        // The order goes clockwise from the top-left: eight points with midpoints, or the four
        // corners otherwise.
        ReadOnlySpan<SKPoint> points = includeMidpointHandles
            ? [
                new SKPoint(adornerRect.Left, adornerRect.Top),
                new SKPoint(adornerRect.MidX, adornerRect.Top),
                new SKPoint(adornerRect.Right, adornerRect.Top),
                new SKPoint(adornerRect.Right, adornerRect.MidY),
                new SKPoint(adornerRect.Right, adornerRect.Bottom),
                new SKPoint(adornerRect.MidX, adornerRect.Bottom),
                new SKPoint(adornerRect.Left, adornerRect.Bottom),
                new SKPoint(adornerRect.Left, adornerRect.MidY)
            ]
            : [
                new SKPoint(adornerRect.Left, adornerRect.Top),
                new SKPoint(adornerRect.Right, adornerRect.Top),
                new SKPoint(adornerRect.Left, adornerRect.Bottom),
                new SKPoint(adornerRect.Right, adornerRect.Bottom)
            ];

        foreach (var point in points)
        {
            // Each handle is an 8x8 square centred on its point. It is filled white first, then
            // outlined, so the outline is not covered by the fill.
            var handleRect = new SKRect(point.X - 4, point.Y - 4, point.X + 4, point.Y + 4);
            canvas.DrawRect(handleRect, handleFillPaint);
            canvas.DrawRect(handleRect, handleStrokePaint);
        }
    }

    /// <summary>
    /// Draws a dashed guide between the two endpoints, plus a circle of radius 5 at each end.
    /// </summary>
    private static void DrawEndpointSelectionAdorner(SKCanvas canvas, SKPoint start, SKPoint end, SKPoint? curveHandlePoint = null)
    {
        using var dashEffect = SKPathEffect.CreateDash(new[] { 4f, 4f }, 0);
        using var linePaint = new SKPaint
        {
            Color = new SKColor(0x0E, 0xA5, 0xE9, 180),
            StrokeWidth = 1.25f,
            Style = SKPaintStyle.Stroke,
            PathEffect = dashEffect,
            IsAntialias = true
        };

        canvas.DrawLine(start, end, linePaint);

        using var handleFillPaint = new SKPaint
        {
            Color = SKColors.White,
            Style = SKPaintStyle.Fill,
            IsAntialias = true
        };

        using var handleStrokePaint = new SKPaint
        {
            Color = new SKColor(0x0E, 0xA5, 0xE9),
            StrokeWidth = 2f,
            Style = SKPaintStyle.Stroke,
            IsAntialias = true
        };

        canvas.DrawCircle(start, 5, handleFillPaint);
        canvas.DrawCircle(start, 5, handleStrokePaint);
        canvas.DrawCircle(end, 5, handleFillPaint);
        canvas.DrawCircle(end, 5, handleStrokePaint);

        // The curve handle uses a blue fill with a white outline, the reverse of the endpoint
        // handles, and is slightly larger at 5.5.
        if (curveHandlePoint is { } ch)
        {
            using var chFill = new SKPaint
            {
                Color = new SKColor(0x0E, 0xA5, 0xE9),
                Style = SKPaintStyle.Fill,
                IsAntialias = true
            };
            using var chStroke = new SKPaint
            {
                Color = SKColors.White,
                StrokeWidth = 2f,
                Style = SKPaintStyle.Stroke,
                IsAntialias = true
            };
            canvas.DrawCircle(ch, 5.5f, chFill);
            canvas.DrawCircle(ch, 5.5f, chStroke);
        }
    }
}
