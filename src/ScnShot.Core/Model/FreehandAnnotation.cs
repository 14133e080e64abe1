/*
 * Keeps a growable list of sampled points and renders them as one smoothed stroke. Marker mode
 * forces a wider, semi-transparent stroke without dashes. Bounds, Render and HitTest all use
 * EffectiveStrokeWidth, so a marker is padded, drawn and hit at its widened size. Points exposes
 * the same live list that AddPoint extends.
 */
using SkiaSharp;

namespace ScnShot.Core.Model;

/// <summary>
/// 实时采样的自由手绘曲线（由已有的鼠标/笔事件喂点），带涂鸦感的曲线拟合。
/// 支持普通画笔与马克笔（半透明、更粗）两种模式。
/// </summary>
public sealed class FreehandAnnotation : Annotation
{
    public const byte MarkerAlpha = 105;

    private readonly List<SKPoint> _points;

    public FreehandAnnotation(IEnumerable<SKPoint> points, StrokeStyle style, bool isMarker = false)
        : base(style)
    {
        ArgumentNullException.ThrowIfNull(points);
        // ToList copies the input, so later changes to the caller's sequence do not affect this
        // stroke.
        _points = points.ToList();
        IsMarker = isMarker;
    }

    public bool IsMarker { get; }

    public string DisplayName => IsMarker ? "Marker" : "Freehand";

    /// <summary>
    /// The marker width is 3.5 times the stroke width, with a floor of 14. For example, width 2
    /// gives 14, and width 6 gives 21.
    /// </summary>
    public float EffectiveStrokeWidth => IsMarker
        ? MathF.Max(14f, Style.StrokeWidth * 3.5f)
        : Style.StrokeWidth;

    public IReadOnlyList<SKPoint> Points => _points;

    public void AddPoint(SKPoint point)
    {
        _points.Add(point);
    }

    public override SKRect Bounds
    {
        get
        {
            if (_points.Count == 0)
                return SKRect.Empty;

            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            foreach (var p in _points)
            {
                if (p.X < minX) minX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.X > maxX) maxX = p.X;
                if (p.Y > maxY) maxY = p.Y;
            }

            // The padding is at least 4 so that thin strokes still have a usable box.
            float pad = MathF.Max(4f, EffectiveStrokeWidth * 0.5f);
            return new SKRect(minX - pad, minY - pad, maxX + pad, maxY + pad);
        }
    }

    public override void Render(SKCanvas canvas)
    {
        if (_points.Count == 0) return;

        float strokeWidth = EffectiveStrokeWidth;
        using SKPathEffect? pathEffect = IsMarker ? null : StrokeStyle.CreateDashPathEffect(Style.DashStyle, strokeWidth);
        var color = IsMarker ? Style.Color.WithAlpha(MarkerAlpha) : Style.Color;

        using var paint = new SKPaint
        {
            Color = color,
            StrokeWidth = strokeWidth,
            Style = SKPaintStyle.Stroke,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round,
            PathEffect = pathEffect,
            IsAntialias = true
        };

        // A single point has no segment to stroke, so it is drawn as a filled dot with a radius of
        // at least 1.
        if (_points.Count == 1)
        {
            paint.Style = SKPaintStyle.Fill;
            canvas.DrawCircle(_points[0], MathF.Max(1f, strokeWidth * 0.5f), paint);
            return;
        }

        using var path = new SKPathBuilder();
        path.MoveTo(_points[0]);
        if (_points.Count == 2)
        {
            path.LineTo(_points[1]);
        }
        else
        {
            // Each interior point becomes the control point of a quadratic curve ending at the
            // midpoint to the next point, which rounds the corners. For example, A, B, C gives
            // MoveTo A, QuadTo(B, mid(B,C)), then LineTo C.
            for (int i = 1; i < _points.Count - 1; i++)
            {
                var mid = new SKPoint(
                    (_points[i].X + _points[i + 1].X) * 0.5f,
                    (_points[i].Y + _points[i + 1].Y) * 0.5f);
                path.QuadTo(_points[i], mid);
            }

            path.LineTo(_points[^1]);
        }

        using var renderPath = path.Detach();
        canvas.DrawPath(renderPath, paint);
    }

    public override bool HitTest(SKPoint imagePoint, float tolerance = 6f)
    {
        if (_points.Count == 0) return false;

        // Uses 0.6 of the effective width plus 4, but never less than the tolerance.
        float margin = MathF.Max(tolerance, EffectiveStrokeWidth * 0.6f + 4f);

        if (_points.Count == 1)
        {
            float dx = imagePoint.X - _points[0].X;
            float dy = imagePoint.Y - _points[0].Y;
            return dx * dx + dy * dy <= margin * margin;
        }

        // Tests against the straight segments between samples, not the smoothed curve.
        for (int i = 0; i < _points.Count - 1; i++)
        {
            if (ArrowAnnotation.DistanceToSegment(imagePoint, _points[i], _points[i + 1]) <= margin)
                return true;
        }

        return false;
    }

    public override void Offset(SKPoint delta)
    {
        for (int i = 0; i < _points.Count; i++)
            _points[i] = new SKPoint(_points[i].X + delta.X, _points[i].Y + delta.Y);
    }

    /// <summary>
    /// Passing the live list is fine because the constructor copies it, so the clone's points are
    /// independent.
    /// </summary>
    public override Annotation Clone() => new FreehandAnnotation(_points, Style, IsMarker) { Id = Id };
}
