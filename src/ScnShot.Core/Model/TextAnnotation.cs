/*
 * A text annotation anchored at its top-left Position and drawn line by line in bold, with a small
 * offset shadow under the stroke color. Bounds re-measures the text with the current font on every
 * read. HitTest, HitTestCornerHandle and ApplyCornerResize all work from that rectangle, so
 * changes to Text, FontSize or FontFamily change the selectable area immediately. A corner drag
 * resizes by changing FontSize, then moves Position so the opposite corner stays fixed.
 */
using System;
using ScnShot.Core.Capturing;
using SkiaSharp;

namespace ScnShot.Core.Model;

/// <summary>
/// Committed text annotation drawn in the stroke color with a drop shadow and in-place font controls.
/// </summary>
public sealed class TextAnnotation : Annotation
{
    private const float HorizontalPadding = 4f;
    private const float VerticalPadding = 3f;
    public const string DefaultFontFamily = "Segoe UI";
    public const float MinFontSize = 8f;
    public const float MaxFontSize = 200f;
    public const float AdornerPadding = 4f;

    public TextAnnotation(
        SKPoint position,
        string text,
        StrokeStyle style,
        float? fontSize = null,
        string fontFamily = DefaultFontFamily)
        : base(style)
    {
        Position = position;
        Text = text ?? string.Empty;
        // With no explicit size the font follows the pen width; for example, the default 3.5
        // stroke gives 24.
        FontSize = fontSize ?? StrokeWidthToFontSize(style.StrokeWidth);
        FontFamily = string.IsNullOrWhiteSpace(fontFamily) ? DefaultFontFamily : fontFamily;
    }

    public SKPoint Position { get; set; }

    public string Text { get; set; }

    public float FontSize { get; set; }

    public string FontFamily { get; set; }

    public bool IsEditing { get; set; }

    public override SKRect Bounds
    {
        get
        {
            var lines = SplitLines(Text);
            using var typeface = SKTypeface.FromFamilyName(FontFamily, SKFontStyle.Bold) ?? SKTypeface.Default;
            using var font = new SKFont(typeface, MathF.Max(MinFontSize, FontSize));
            // Falls back to 1.25 × FontSize when the font reports no spacing; Render uses the same
            // rule, so drawn lines match the measured height.
            var lineHeight = font.Spacing > 0f ? font.Spacing : FontSize * 1.25f;
            var width = 0f;
            foreach (var line in lines)
            {
                // An empty line has no glyphs, so it counts as 0.4 × FontSize wide instead of
                // zero.
                var measured = line.Length > 0
                    ? font.MeasureText(line)
                    : FontSize * 0.4f;
                if (measured > width)
                {
                    width = measured;
                }
            }

            // The box has padding on each side and is at least 16 wide; one line of height 30 with
            // padding 3 gives a height of 36.
            width = MathF.Max(16f, width + HorizontalPadding * 2f);
            var height = MathF.Max(lineHeight, lines.Length * lineHeight + VerticalPadding * 2f);
            return new SKRect(Position.X, Position.Y, Position.X + width, Position.Y + height);
        }
    }

    /// <summary>
    /// Stroke presets 2, 3.5, 6 and 10 map to font sizes 18, 24, 34 and 34.
    /// </summary>
    public static float StrokeWidthToFontSize(float strokeWidth)
    {
        return strokeWidth switch
        {
            <= 2.5f => 18f,
            <= 5.5f => 24f,
            _ => 34f
        };
    }

    public override void Render(SKCanvas canvas)
    {
        if (IsEditing || string.IsNullOrWhiteSpace(Text))
        {
            return;
        }

        var lines = SplitLines(Text);
        using var typeface = SKTypeface.FromFamilyName(FontFamily, SKFontStyle.Bold) ?? SKTypeface.Default;
        using var font = new SKFont(typeface, MathF.Max(MinFontSize, FontSize))
        {
            Edging = SKFontEdging.Antialias,
            Subpixel = true
        };

        font.GetFontMetrics(out var metrics);
        var lineHeight = font.Spacing > 0f ? font.Spacing : FontSize * 1.25f;
        // Skia reports Ascent as a negative value, so subtracting it moves the first baseline down
        // until the glyph tops sit at the top padding.
        var baseline = Position.Y + VerticalPadding - metrics.Ascent;

        using var shadowPaint = new SKPaint
        {
            Color = new SKColor(0, 0, 0, 160),
            Style = SKPaintStyle.Fill,
            IsAntialias = true
        };
        using var fillPaint = new SKPaint
        {
            Color = Style.Color,
            Style = SKPaintStyle.Fill,
            IsAntialias = true
        };

        var x = Position.X + HorizontalPadding;
        var y = baseline;
        foreach (var line in lines)
        {
            if (line.Length > 0)
            {
                using var blob = SKTextBlob.Create(line, font);
                if (blob is not null)
                {
                    // The shadow is drawn first, 1.2 pixels down and to the right, so the fill
                    // covers all of it except the lower-right edges.
                    canvas.DrawText(blob, x + 1.2f, y + 1.2f, shadowPaint);
                    canvas.DrawText(blob, x, y, fillPaint);
                }
            }

            // y also advances for empty lines, so blank lines keep their vertical space.
            y += lineHeight;
        }
    }

    public override bool HitTest(SKPoint imagePoint, float tolerance = 6f)
    {
        if (string.IsNullOrWhiteSpace(Text))
        {
            return false;
        }

        var hitBounds = SKRect.Inflate(Bounds, tolerance, tolerance);
        return hitBounds.Contains(imagePoint.X, imagePoint.Y);
    }

    public override void Offset(SKPoint delta)
    {
        Position = new SKPoint(Position.X + delta.X, Position.Y + delta.Y);
    }

    public override Annotation Clone()
    {
        // Keeps the same Id so the copy represents the same annotation; IsEditing is not copied
        // and starts false.
        return new TextAnnotation(Position, Text, Style, FontSize, FontFamily)
        {
            Id = Id
        };
    }

    /// <summary>Hit-tests the four corner resize handles; tolerance is in image pixels.</summary>
    public SelectionHandle HitTestCornerHandle(SKPoint imagePoint, float tolerance = 9f)
    {
        if (IsEditing || string.IsNullOrWhiteSpace(Text))
        {
            return SelectionHandle.None;
        }

        // Handles sit on the corners of Bounds grown by AdornerPadding. They are tested in order,
        // so when tolerance squares overlap on a small box, the earlier corner wins.
        var adorned = SKRect.Inflate(Bounds, AdornerPadding, AdornerPadding);
        ReadOnlySpan<(SelectionHandle Handle, SKPoint Point)> corners =
        [
            (SelectionHandle.TopLeft, new SKPoint(adorned.Left, adorned.Top)),
            (SelectionHandle.TopRight, new SKPoint(adorned.Right, adorned.Top)),
            (SelectionHandle.BottomRight, new SKPoint(adorned.Right, adorned.Bottom)),
            (SelectionHandle.BottomLeft, new SKPoint(adorned.Left, adorned.Bottom)),
        ];

        foreach (var (handle, point) in corners)
        {
            if (MathF.Abs(imagePoint.X - point.X) <= tolerance &&
                MathF.Abs(imagePoint.Y - point.Y) <= tolerance)
            {
                return handle;
            }
        }

        return SelectionHandle.None;
    }

    /// <summary>Scales font from the corner opposite <paramref name="corner"/> while keeping that anchor fixed.</summary>
    public void ApplyCornerResize(
        SKRect initialBounds,
        float initialFontSize,
        SelectionHandle corner,
        SKPoint imagePoint)
    {
        // The scale is measured against initialBounds and initialFontSize. Passing the values
        // captured at drag start therefore gives an absolute resize rather than one that compounds
        // on every move. Near-zero bounds are skipped to avoid dividing by almost nothing.
        if (initialBounds.Width <= 1f || initialBounds.Height <= 1f)
        {
            return;
        }

        var anchorX = corner is SelectionHandle.TopLeft or SelectionHandle.BottomLeft
            ? initialBounds.Right
            : initialBounds.Left;
        var anchorY = corner is SelectionHandle.TopLeft or SelectionHandle.TopRight
            ? initialBounds.Bottom
            : initialBounds.Top;

        // Distances grow as the pointer moves away from the anchor; dragging past the anchor on
        // both axes makes the scale negative, and the font clamps to MinFontSize.
        var distanceX = corner is SelectionHandle.TopLeft or SelectionHandle.BottomLeft
            ? anchorX - imagePoint.X
            : imagePoint.X - anchorX;
        var distanceY = corner is SelectionHandle.TopLeft or SelectionHandle.TopRight
            ? anchorY - imagePoint.Y
            : imagePoint.Y - anchorY;

        var scaleX = distanceX / initialBounds.Width;
        var scaleY = distanceY / initialBounds.Height;
        // The larger ratio wins: for 100×40 bounds at font 20, a pointer 150 right of and 50 below
        // the anchor gives ratios 1.5 and 1.25, so the font becomes 30.
        var scale = MathF.Max(scaleX, scaleY);
        FontSize = Math.Clamp(initialFontSize * scale, MinFontSize, MaxFontSize);

        // Bounds is re-measured at the new font size with Position not yet moved; its width and
        // height then place the box so the anchor corner stays where it was.
        var newBounds = Bounds;
        var newX = corner is SelectionHandle.TopLeft or SelectionHandle.BottomLeft
            ? anchorX - newBounds.Width
            : anchorX;
        var newY = corner is SelectionHandle.TopLeft or SelectionHandle.TopRight
            ? anchorY - newBounds.Height
            : anchorY;
        Position = new SKPoint(newX, newY);
    }

    /// <summary>
    /// CRLF and lone CR both become LF, so "a\r\nb\rc" yields three lines; null or empty text
    /// yields one empty line, which keeps Bounds one line tall.
    /// </summary>
    public static string[] SplitLines(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return new[] { string.Empty };
        }

        return text
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n');
    }
}
