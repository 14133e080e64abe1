/*
 * Draws and hit-tests one ShapeKind annotation inside a rectangle with SkiaSharp. Render and
 * HitTest use the same geometry. BuildPath turns the stored rectangle into a path for each kind.
 * Checkmark and cross go through BuildSymbolPath instead, and when filled they sit on an oval
 * background. Speech bubbles also lay out wrapped Text inside SpeechBubbleBodyRect, which is the
 * upper 76% of the rectangle minus insets, and they skip that text while IsEditing is set. Hit
 * testing first rejects points outside the rectangle grown by a tolerance. It then checks filled
 * interiors with Contains and outlines by sampling points along the path.
 */
using System.Collections.Generic;

using SkiaSharp;

namespace ScnShot.Core.Model;

public sealed class ShapeAnnotation : Annotation, IResizableRectAnnotation
{
    /// <summary>
    /// Backing field for Rect. The Rect setter passes values through RectangleAnnotation.Normalize,
    /// but Offset shifts this field directly.
    /// </summary>
    private SKRect _rect;
    /// <summary>
    /// Shared by every instance for bubble text. It falls back to the default typeface when the
    /// family lookup returns null.
    /// </summary>
    private static readonly SKTypeface BubbleTypeface =
        SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold) ?? SKTypeface.Default;

    public ShapeAnnotation(
        ShapeKind kind,
        SKRect rect,
        StrokeStyle style,
        string? text = null,
        float? fontSize = null,
        SKColor? textColor = null)
        : base(style)
    {
        Kind = kind;
        Rect = rect;
        Text = text ?? string.Empty;
        // Font size is held within 10–96. For example, a style size of 8 becomes 10, and a
        // requested 120 becomes 96.
        FontSize = Math.Clamp(fontSize ?? style.FontSize, 10f, 96f);
        TextColor = textColor;
    }

    public ShapeKind Kind { get; }

    public SKRect Rect
    {
        get => _rect;
        set => _rect = RectangleAnnotation.Normalize(value);
    }

    public string Text { get; set; }

    public float FontSize { get; set; }

    public SKColor? TextColor { get; set; }

    /// <summary>
    /// An explicit TextColor wins. Otherwise, filled shapes get a contrast color against the fill
    /// so text stays readable on it, and outlined shapes reuse the stroke color.
    /// </summary>
    public SKColor EffectiveTextColor
    {
        get
        {
            if (TextColor is { } color)
            {
                return color;
            }

            return Style.IsFilled
                ? GetContrastColor(Style.Color)
                : Style.Color;
        }
    }

    public bool IsEditing { get; set; }

    /// <summary>
    /// The curly brace path is never closed, so it is always stroked even when Style.IsFilled is
    /// set.
    /// </summary>
    public bool SupportsFill => Kind != ShapeKind.CurlyBrace;

    /// <summary>
    /// Only speech bubbles draw Text.
    /// </summary>
    public bool SupportsText => Kind == ShapeKind.SpeechBubble;

    /// <summary>
    /// For a rectangle (0,0,200,100) with stroke 4: bodyBottom is 76, inset is min(30, max(8,10)) =
    /// 10, and verticalInset is min(11.4, max(6,8)) = 8, giving (10,8,190,68). The Max calls keep
    /// the result at least 1 wide and tall on tiny shapes.
    /// </summary>
    public SKRect SpeechBubbleBodyRect
    {
        get
        {
            float bodyBottom = _rect.Top + (_rect.Height * 0.76f);
            float inset = MathF.Min(_rect.Width * 0.15f, MathF.Max(8f, Style.StrokeWidth + 6f));
            float verticalInset = MathF.Min((bodyBottom - _rect.Top) * 0.15f, MathF.Max(6f, Style.StrokeWidth + 4f));

            return new SKRect(
                _rect.Left + inset,
                _rect.Top + verticalInset,
                MathF.Max(_rect.Left + inset + 1f, _rect.Right - inset),
                MathF.Max(_rect.Top + verticalInset + 1f, bodyBottom - verticalInset));
        }
    }

    public string DisplayName => GetDisplayName(Kind);

    public override SKRect Bounds
    {
        get
        {
            // Filled shapes draw no stroke, so they need no pad. Stroked ones paint half the
            // stroke width beyond the rectangle; for example, stroke 6 grows each side by 3.
            float pad = Style.IsFilled && SupportsFill ? 0f : Style.StrokeWidth * 0.5f;
            return SKRect.Inflate(_rect, pad, pad);
        }
    }

    public override void Render(SKCanvas canvas)
    {
        // A zero or negative-size rectangle draws nothing.
        if (_rect.Width <= 0f || _rect.Height <= 0f)
        {
            return;
        }

        // Checkmark and cross have their own drawing and never go through BuildPath.
        if (Kind is ShapeKind.Checkmark or ShapeKind.Cross)
        {
            RenderSymbolShape(canvas);
            return;
        }

        using SKPath path = BuildPath();
        bool fillable = Style.IsFilled && SupportsFill;
        using var paint = new SKPaint
        {
            Color = Style.Color,
            StrokeWidth = Style.StrokeWidth,
            Style = fillable ? SKPaintStyle.Fill : SKPaintStyle.Stroke,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round,
            IsAntialias = true
        };
        canvas.DrawPath(path, paint);

        // Text is drawn after the outline so it sits on top. It is hidden while IsEditing is set.
        if (Kind == ShapeKind.SpeechBubble && !IsEditing && !string.IsNullOrWhiteSpace(Text))
        {
            RenderSpeechBubbleText(canvas);
        }
    }

    public override bool HitTest(SKPoint imagePoint, float tolerance = 6f)
    {
        // Near-degenerate rectangles cannot be hit.
        if (_rect.Width <= 0.5f || _rect.Height <= 0.5f)
        {
            return false;
        }

        // The tolerance is raised to at least half the stroke plus 4, so thick strokes can be
        // grabbed across their painted width. For example, stroke 20 with the default 6 gives 14.
        float effectiveTolerance = MathF.Max(tolerance, Style.StrokeWidth * 0.5f + 4f);
        // A cheap bounding reject before any path work.
        SKRect tolerantRect = SKRect.Inflate(_rect, effectiveTolerance, effectiveTolerance);
        if (!tolerantRect.Contains(imagePoint.X, imagePoint.Y))
        {
            return false;
        }

        if (Kind is ShapeKind.Checkmark or ShapeKind.Cross)
        {
            if (Style.IsFilled)
            {
                // A filled symbol is hit-tested against the oval drawn behind it.
                return HitTestFilledOval(_rect, imagePoint, tolerance);
            }

            using SKPath symbolPath = BuildSymbolPath(_rect, Kind, inset: false);
            return IsNearPath(symbolPath, imagePoint, effectiveTolerance);
        }

        // A bubble with text counts any hit inside its text body, even when it is only outlined.
        if (Kind == ShapeKind.SpeechBubble &&
            !string.IsNullOrWhiteSpace(Text) &&
            SpeechBubbleBodyRect.Contains(imagePoint.X, imagePoint.Y))
        {
            return true;
        }

        using var path = BuildPath();
        // Filled shapes accept points inside the path or within the caller's tolerance of its
        // outline.
        if (Style.IsFilled && SupportsFill)
        {
            return path.Contains(imagePoint.X, imagePoint.Y) ||
                   IsNearPath(path, imagePoint, tolerance);
        }

        return IsNearPath(path, imagePoint, effectiveTolerance);
    }

    public override void Offset(SKPoint delta)
    {
        // Moves the field in place, without going through the Rect setter.
        _rect.Offset(delta.X, delta.Y);
    }

    public override Annotation Clone()
    {
        // The copy keeps the source's Id. IsEditing is not carried over, so it starts false.
        return new ShapeAnnotation(Kind, _rect, Style, Text, FontSize, TextColor)
        {
            Id = Id
        };
    }

    /// <summary>
    /// Kinds not listed here get "Shape". BuildPath likewise draws any unlisted kind as a plain
    /// rectangle.
    /// </summary>
    public static string GetDisplayName(ShapeKind kind)
    {
        return kind switch
        {
            ShapeKind.RoundedRectangle => "Rounded Rectangle",
            ShapeKind.Triangle => "Triangle",
            ShapeKind.Diamond => "Diamond",
            ShapeKind.Pentagon => "Pentagon",
            ShapeKind.Hexagon => "Hexagon",
            ShapeKind.Star => "Star",
            ShapeKind.SpeechBubble => "Speech Bubble",
            ShapeKind.Checkmark => "Checkmark",
            ShapeKind.Cross => "Cross",
            ShapeKind.CurlyBrace => "Curly Brace",
            _ => "Shape"
        };
    }

    /// <summary>
    /// When filled, this draws an oval in the style color with the inset symbol stroked on top in a
    /// contrast color. Otherwise it strokes the wider symbol with the style's own width.
    /// </summary>
    private void RenderSymbolShape(SKCanvas canvas)
    {
        if (Style.IsFilled)
        {
            using var background = new SKPaint
            {
                Color = Style.Color,
                Style = SKPaintStyle.Fill,
                IsAntialias = true
            };
            canvas.DrawOval(_rect, background);

            // The symbol stroke is 12% of the shorter side, clamped to between 2 and
            // max(1.35×stroke, 12). A 100×80 oval with stroke 4 gives 9.6. A 200×200 oval gives
            // 24, which is capped to 12.
            float symbolStrokeWidth = Math.Clamp(
                MathF.Min(_rect.Width, _rect.Height) * 0.12f,
                2f,
                MathF.Max(Style.StrokeWidth * 1.35f, 12f));

            using SKPath symbolPath = BuildSymbolPath(_rect, Kind, inset: true);
            using var symbolPaint = new SKPaint
            {
                Color = GetContrastColor(Style.Color),
                StrokeWidth = symbolStrokeWidth,
                Style = SKPaintStyle.Stroke,
                StrokeCap = SKStrokeCap.Round,
                StrokeJoin = SKStrokeJoin.Round,
                IsAntialias = true
            };

            canvas.DrawPath(symbolPath, symbolPaint);
            return;
        }

        using SKPath path = BuildSymbolPath(_rect, Kind, inset: false);
        using var paint = new SKPaint
        {
            Color = Style.Color,
            StrokeWidth = Style.StrokeWidth,
            Style = SKPaintStyle.Stroke,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round,
            IsAntialias = true
        };

        canvas.DrawPath(path, paint);
    }

    /// <summary>
    /// Returns a new path that the caller owns and disposes. The builder itself is disposed after
    /// Detach.
    /// </summary>
    private SKPath BuildPath()
    {
        using var builder = new SKPathBuilder();
        SKRect r = _rect;

        switch (Kind)
        {
            case ShapeKind.RoundedRectangle:
                // The corner radius is 20% of the shorter side.
                float radius = MathF.Min(r.Width, r.Height) * 0.2f;
                builder.AddRoundRect(r, radius, radius);
                break;

            case ShapeKind.Triangle:
                builder.MoveTo(r.MidX, r.Top);
                builder.LineTo(r.Right, r.Bottom);
                builder.LineTo(r.Left, r.Bottom);
                builder.Close();
                break;

            case ShapeKind.Diamond:
                builder.MoveTo(r.MidX, r.Top);
                builder.LineTo(r.Right, r.MidY);
                builder.LineTo(r.MidX, r.Bottom);
                builder.LineTo(r.Left, r.MidY);
                builder.Close();
                break;

            case ShapeKind.Pentagon:
                AddNormalizedPolygon(builder, r, 5, null);
                break;

            case ShapeKind.Hexagon:
                // Flat top and bottom edges run from a quarter to three quarters of the width,
                // with side points at mid-height.
                float inset = r.Width * 0.25f;
                builder.MoveTo(r.Left + inset, r.Top);
                builder.LineTo(r.Right - inset, r.Top);
                builder.LineTo(r.Right, r.MidY);
                builder.LineTo(r.Right - inset, r.Bottom);
                builder.LineTo(r.Left + inset, r.Bottom);
                builder.LineTo(r.Left, r.MidY);
                builder.Close();
                break;

            case ShapeKind.Star:
                // The star alternates outer vertices with inner ones at 0.382 of the outer radius.
                AddNormalizedPolygon(builder, r, 5, 0.382f);
                break;

            case ShapeKind.SpeechBubble:
                BuildSpeechBubblePath(builder, r);
                break;

            case ShapeKind.CurlyBrace:
                BuildCurlyBracePath(builder, r);
                break;

            default:
                builder.AddRect(r);
                break;
        }

        return builder.Detach();
    }

    /// <summary>
    /// Places vertices on a unit circle starting at the top and going clockwise in screen space. It
    /// then stretches their bounding box to fill rect, so the shape touches all four sides. For a
    /// pentagon, the raw y values span -1 to 0.809: the top vertex maps to rect.Top and the two
    /// lower vertices map to rect.Bottom.
    /// </summary>
    private static void AddNormalizedPolygon(SKPathBuilder builder, SKRect rect, int sides, float? innerRadiusRatio)
    {
        int vertexCount = innerRadiusRatio.HasValue ? sides * 2 : sides;
        Span<SKPoint> vertices = stackalloc SKPoint[vertexCount];
        float rawMinX = float.MaxValue;
        float rawMaxX = float.MinValue;
        float rawMinY = float.MaxValue;
        float rawMaxY = float.MinValue;
        // The angle step is 72° for a pentagon and 36° for the 10-vertex star.
        float step = MathF.PI * 2f / vertexCount;
        const float startAngle = -MathF.PI / 2f;

        for (int index = 0; index < vertexCount; index++)
        {
            // In the star, odd indices are the inner points.
            float radius = innerRadiusRatio.HasValue && index % 2 == 1
                ? innerRadiusRatio.Value
                : 1f;
            float angle = startAngle + (index * step);
            float x = MathF.Cos(angle) * radius;
            float y = MathF.Sin(angle) * radius;
            vertices[index] = new SKPoint(x, y);
            rawMinX = MathF.Min(rawMinX, x);
            rawMaxX = MathF.Max(rawMaxX, x);
            rawMinY = MathF.Min(rawMinY, y);
            rawMaxY = MathF.Max(rawMaxY, y);
        }

        // The floor avoids dividing by zero in the scaling loop.
        float rawWidth = MathF.Max(rawMaxX - rawMinX, 0.0001f);
        float rawHeight = MathF.Max(rawMaxY - rawMinY, 0.0001f);

        for (int index = 0; index < vertexCount; index++)
        {
            float x = rect.Left + ((vertices[index].X - rawMinX) / rawWidth * rect.Width);
            float y = rect.Top + ((vertices[index].Y - rawMinY) / rawHeight * rect.Height);

            if (index == 0)
            {
                builder.MoveTo(x, y);
            }
            else
            {
                builder.LineTo(x, y);
            }
        }

        builder.Close();
    }

    /// <summary>
    /// Draws a rounded body in the top 76% with a tail whose tip is at the bottom edge, 16% across.
    /// For (0,0,100,100): bodyBottom is 76, bodyRadius is 16.72, tailLeft is max(18.72, 20) = 20,
    /// tailRight is min(81.28, 42) = 42, and the tip is at (16,100).
    /// </summary>
    private static void BuildSpeechBubblePath(SKPathBuilder builder, SKRect r)
    {
        float width = r.Width;
        float height = r.Height;
        float bodyBottom = r.Top + height * 0.76f;
        float bodyHeight = bodyBottom - r.Top;
        float bodyRadius = MathF.Min(MathF.Min(width, bodyHeight) * 0.22f, 20f);
        float tailLeft = MathF.Max(r.Left + bodyRadius + 2f, r.Left + width * 0.2f);
        float tailRight = MathF.Min(r.Right - bodyRadius - 2f, MathF.Max(tailLeft + 6f, r.Left + (width * 0.42f)));
        float tailTipX = r.Left + width * 0.16f;
        float tailTipY = r.Bottom;

        // When the tail would be under about 1 unit wide, or the shape is smaller than 12 in
        // either direction, only a rounded rectangle is drawn.
        if (tailRight <= tailLeft + 1f || height < 12f || width < 12f)
        {
            builder.AddRoundRect(r, bodyRadius, bodyRadius);
            return;
        }

        // Traced clockwise from the top edge. Each quad uses the rectangle corner as its control
        // point to round that corner.
        builder.MoveTo(r.Left + bodyRadius, r.Top);
        builder.LineTo(r.Right - bodyRadius, r.Top);
        builder.QuadTo(r.Right, r.Top, r.Right, r.Top + bodyRadius);
        builder.LineTo(r.Right, bodyBottom - bodyRadius);
        builder.QuadTo(r.Right, bodyBottom, r.Right - bodyRadius, bodyBottom);
        builder.LineTo(tailRight, bodyBottom);
        builder.LineTo(tailTipX, tailTipY);
        builder.LineTo(tailLeft, bodyBottom);
        builder.LineTo(r.Left + bodyRadius, bodyBottom);
        builder.QuadTo(r.Left, bodyBottom, r.Left, bodyBottom - bodyRadius);
        builder.LineTo(r.Left, r.Top + bodyRadius);
        builder.QuadTo(r.Left, r.Top, r.Left + bodyRadius, r.Top);
        builder.Close();
    }

    /// <summary>
    /// An open stroke from the top-left corner into a vertical stem at midX. It points out to the
    /// right at mid-height, then returns to the bottom-left corner.
    /// </summary>
    private static void BuildCurlyBracePath(SKPathBuilder builder, SKRect r)
    {
        float left = r.Left;
        float midX = r.MidX;
        float right = r.Right;
        float top = r.Top;
        float midY = r.MidY;
        float bottom = r.Bottom;
        // For a 40×200 brace: min(32, max(18,4)) = 18, then clamped into 1..48, which leaves 18.
        float curve = Math.Clamp(MathF.Min(r.Height * 0.16f, MathF.Max(r.Width * 0.45f, 4f)), 1f, MathF.Max(1f, r.Height * 0.24f));

        builder.MoveTo(left, top);
        builder.QuadTo(midX, top, midX, top + curve);
        builder.LineTo(midX, midY - curve);
        builder.QuadTo(midX, midY, right, midY);
        builder.QuadTo(midX, midY, midX, midY + curve);
        builder.LineTo(midX, bottom - curve);
        builder.QuadTo(midX, bottom, left, bottom);
    }

    /// <summary>
    /// The inset variant pulls the symbol inward so it stays inside the filled oval. The non-inset
    /// variant spans more of the rectangle.
    /// </summary>
    private static SKPath BuildSymbolPath(SKRect r, ShapeKind kind, bool inset)
    {
        using var builder = new SKPathBuilder();
        if (kind == ShapeKind.Checkmark)
        {
            if (inset)
            {
                builder.MoveTo(r.Left + r.Width * 0.26f, r.Top + r.Height * 0.52f);
                builder.LineTo(r.Left + r.Width * 0.43f, r.Top + r.Height * 0.70f);
                builder.LineTo(r.Left + r.Width * 0.75f, r.Top + r.Height * 0.32f);
            }
            else
            {
                builder.MoveTo(r.Left + r.Width * 0.12f, r.Top + r.Height * 0.54f);
                builder.LineTo(r.Left + r.Width * 0.38f, r.Top + r.Height * 0.84f);
                builder.LineTo(r.Left + r.Width * 0.88f, r.Top + r.Height * 0.16f);
            }

            return builder.Detach();
        }

        float symbolInset = inset ? 0.31f : 0.16f;
        float left = r.Left + r.Width * symbolInset;
        float right = r.Right - r.Width * symbolInset;
        float top = r.Top + r.Height * symbolInset;
        float bottom = r.Bottom - r.Height * symbolInset;

        // The cross is two separate contours, so IsNearPath walks both through NextContour.
        builder.MoveTo(left, top);
        builder.LineTo(right, bottom);
        builder.MoveTo(right, top);
        builder.LineTo(left, bottom);
        return builder.Detach();
    }

    /// <summary>
    /// An ellipse test where each radius grows by tolerance. The point is inside when its
    /// normalized squared distance from the center is at most 1.
    /// </summary>
    private static bool HitTestFilledOval(SKRect rect, SKPoint point, float tolerance)
    {
        float radiusX = rect.Width * 0.5f + tolerance;
        float radiusY = rect.Height * 0.5f + tolerance;
        if (radiusX <= 0.5f || radiusY <= 0.5f)
        {
            return false;
        }

        float normalizedX = (point.X - rect.MidX) / radiusX;
        float normalizedY = (point.Y - rect.MidY) / radiusY;
        return normalizedX * normalizedX + normalizedY * normalizedY <= 1f;
    }

    /// <summary>
    /// Splits each contour into chords about 6 units long, with at least 16 and at most 128 chords,
    /// and checks the point's distance to each one. For example, a contour of length 300 gives 50
    /// chords.
    /// </summary>
    private static bool IsNearPath(SKPath path, SKPoint point, float maxDistance)
    {
        using var measure = new SKPathMeasure(path, false);
        do
        {
            float length = measure.Length;
            if (length <= 0.01f)
            {
                // In a do-while, continue jumps to the NextContour condition, so empty contours
                // are skipped.
                continue;
            }

            int samples = Math.Clamp((int)MathF.Ceiling(length / 6f), 16, 128);
            SKPoint previous;
            if (!measure.GetPosition(0, out previous))
            {
                continue;
            }

            for (int index = 1; index <= samples; index++)
            {
                float distance = length * index / samples;
                if (!measure.GetPosition(distance, out SKPoint current))
                {
                    continue;
                }

                if (DistancePointToSegment(point, previous, current) <= maxDistance)
                {
                    return true;
                }

                previous = current;
            }
        }
        while (measure.NextContour());

        return false;
    }

    /// <summary>
    /// Projects p onto the segment, clamps the projection to the endpoints, and returns the
    /// distance. A segment of near-zero length is treated as the point a.
    /// </summary>
    private static float DistancePointToSegment(SKPoint p, SKPoint a, SKPoint b)
    {
        float dx = b.X - a.X;
        float dy = b.Y - a.Y;
        float lengthSquared = dx * dx + dy * dy;
        if (lengthSquared <= 0.0001f)
        {
            float px = p.X - a.X;
            float py = p.Y - a.Y;
            return MathF.Sqrt(px * px + py * py);
        }

        // For a = (0,0), b = (10,0) and p = (15,3), the raw t is 1.5, which clamps to 1. The
        // distance is then measured to b, giving √34 ≈ 5.83.
        float t = Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lengthSquared, 0f, 1f);
        float x = a.X + t * dx;
        float y = a.Y + t * dy;
        float offsetX = p.X - x;
        float offsetY = p.Y - y;
        return MathF.Sqrt(offsetX * offsetX + offsetY * offsetY);
    }

    /// <summary>
    /// The block of lines is centered vertically in the body rectangle. Each line is centered
    /// horizontally, and everything is clipped to the body.
    /// </summary>
    private void RenderSpeechBubbleText(SKCanvas canvas)
    {
        SKRect bodyRect = SpeechBubbleBodyRect;
        if (bodyRect.Width < 8f || bodyRect.Height < 8f)
        {
            return;
        }

        float fontSize = Math.Clamp(FontSize, 10f, 96f);
        using var font = new SKFont(BubbleTypeface, fontSize, scaleX: 1f, skewX: 0f)
        {
            Edging = SKFontEdging.SubpixelAntialias,
            Subpixel = true
        };
        List<string> lines = WrapText(Text, font, bodyRect.Width);
        if (lines.Count == 0)
        {
            return;
        }

        font.GetFontMetrics(out SKFontMetrics metrics);
        // Line height is at least 1.2 times the font size, or the font's metric height if that is
        // larger.
        float lineHeight = MathF.Max(fontSize * 1.2f, -metrics.Ascent + metrics.Descent + metrics.Leading);
        float totalTextHeight = lines.Count * lineHeight;
        // Ascent is negative, so subtracting it moves the first baseline down by one ascent. With
        // 2 lines of height 24, MidY 50 and Ascent -18, the first baseline is 50 − 24 + 18 = 44.
        float firstBaseline = bodyRect.MidY - totalTextHeight * 0.5f - metrics.Ascent;
        using var paint = new SKPaint
        {
            Color = EffectiveTextColor,
            Style = SKPaintStyle.Fill,
            IsAntialias = true
        };

        // Save and Restore keep the clip from leaking into later drawing.
        canvas.Save();
        canvas.ClipRect(bodyRect, SKClipOperation.Intersect);
        for (int index = 0; index < lines.Count; index++)
        {
            float baseline = firstBaseline + index * lineHeight;
            canvas.DrawText(lines[index], bodyRect.MidX, baseline, SKTextAlign.Center, font, paint);
        }

        canvas.Restore();
    }

    /// <summary>
    /// Splits on line breaks and keeps blank lines as empty entries, then wraps each paragraph
    /// greedily on single spaces. A word wider than maxWidth is never broken and takes its own
    /// line. Repeated spaces yield empty words.
    /// </summary>
    private static List<string> WrapText(string text, SKFont font, float maxWidth)
    {
        var lines = new List<string>();
        string[] paragraphs = text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        foreach (string paragraph in paragraphs)
        {
            if (string.IsNullOrEmpty(paragraph))
            {
                lines.Add(string.Empty);
                continue;
            }

            if (font.MeasureText(paragraph) <= maxWidth)
            {
                lines.Add(paragraph);
                continue;
            }

            string[] words = paragraph.Split(' ');
            string current = string.Empty;
            foreach (string word in words)
            {
                string candidate = string.IsNullOrEmpty(current) ? word : current + " " + word;
                if (font.MeasureText(candidate) <= maxWidth || string.IsNullOrEmpty(current))
                {
                    current = candidate;
                    continue;
                }

                lines.Add(current);
                current = word;
            }

            if (!string.IsNullOrEmpty(current))
            {
                lines.Add(current);
            }
        }

        return lines;
    }

    /// <summary>
    /// Uses weighted luminance. Fills above 0.72 get a dark text color and all others get white.
    /// For example, yellow (255,255,0) scores about 0.886 and gets the dark color.
    /// </summary>
    private static SKColor GetContrastColor(SKColor bg)
    {
        float luminance = (0.299f * bg.Red + 0.587f * bg.Green + 0.114f * bg.Blue) / 255f;
        return luminance > 0.72f
            ? new SKColor(15, 23, 42)
            : SKColors.White;
    }
}
