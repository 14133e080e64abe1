/*
 * Models a line annotation on an image that is either straight or bent into a quadratic Bezier,
 * drawn with SkiaSharp. The curve is stored only as the optional ControlPoint. CurveHandlePoint
 * and SetCurveHandlePoint convert between that control point and the point on the curve that a
 * user drags, so bending goes through the handle. Render, HitTest, Bounds and Offset each branch
 * on whether ControlPoint is set. HitTest handles the curve by approximating it with straight
 * chords, using ArrowAnnotation's DistanceToSegment and EvaluateQuadratic helpers.
 */
using ScnShot.Core.Capturing;
using SkiaSharp;

namespace ScnShot.Core.Model;

public sealed class LineAnnotation : Annotation, ICurvableEndpointAnnotation
{
    /// <summary>
    /// A handle dropped within this distance (in image units) of the straight segment clears the
    /// control point, so the line snaps back to straight.
    /// </summary>
    private const float StraightSnapDistance = 5f;

    public LineAnnotation(SKPoint start, SKPoint end, StrokeStyle style, SKPoint? controlPoint = null)
        : base(style)
    {
        Start = start;
        End = end;
        ControlPoint = controlPoint;
    }

    public SKPoint Start { get; set; }

    public SKPoint End { get; set; }

    /// <summary>
    /// Quadratic Bezier control point in image coordinates. When null the
    /// line is rendered as a straight segment. When set, the segment is
    /// rendered as a quadratic Bezier with this control point; the curve passes
    /// through CurveHandlePoint (t = 0.5), which users drag to bend the line.
    /// </summary>
    public SKPoint? ControlPoint { get; set; }

    public bool IsCurved => ControlPoint.HasValue;

    /// <summary>
    /// The visually midpoint of the curve. For straight segments this is
    /// the true midpoint; for curved segments it is the quadratic Bezier
    /// evaluated at t=0.5.
    /// </summary>
    public SKPoint CurveHandlePoint
    {
        get
        {
            if (ControlPoint.HasValue)
            {
                var c = ControlPoint.Value;
                // A quadratic Bezier at t = 0.5 weights each endpoint by 0.25 and the control
                // point by 0.5; Start (0,0), End (100,0) and control (50,100) give a handle at
                // (50,50).
                return new SKPoint(
                    0.25f * Start.X + 0.5f * c.X + 0.25f * End.X,
                    0.25f * Start.Y + 0.5f * c.Y + 0.25f * End.Y);
            }

            return new SKPoint(
                (Start.X + End.X) * 0.5f,
                (Start.Y + End.Y) * 0.5f);
        }
    }

    /// <summary>
    /// Inverse of CurveHandlePoint: with Start (0,0) and End (100,0), a handle at (50,50) is 50
    /// units off the segment, so ControlPoint becomes (2*50 - 0 - 50, 2*50 - 0 - 0) = (50,100),
    /// which CurveHandlePoint maps back to (50,50).
    /// </summary>
    public void SetCurveHandlePoint(SKPoint handlePoint)
    {
        // Dragging the handle back near the straight segment is how a bend is removed.
        if (ArrowAnnotation.DistanceToSegment(handlePoint, Start, End) <= StraightSnapDistance)
        {
            ControlPoint = null;
            return;
        }

        // Solve quadratic Bezier for P1 given B(0.5) = handlePoint:
        // handlePoint = 0.25*P0 + 0.5*P1 + 0.25*P2
        // P1 = 2*handlePoint - 0.5*P0 - 0.5*P2
        ControlPoint = new SKPoint(
            2f * handlePoint.X - 0.5f * Start.X - 0.5f * End.X,
            2f * handlePoint.Y - 0.5f * Start.Y - 0.5f * End.Y);
    }

    public override SKRect Bounds
    {
        get
        {
            // Padding is at least 4 and grows to half the stroke width, so thick strokes and round
            // caps stay inside the box.
            var padding = MathF.Max(4f, Style.StrokeWidth * 0.5f);
            var minX = MathF.Min(Start.X, End.X);
            var minY = MathF.Min(Start.Y, End.Y);
            var maxX = MathF.Max(Start.X, End.X);
            var maxY = MathF.Max(Start.Y, End.Y);

            // A quadratic Bezier stays within the triangle formed by its three points, so
            // including the control point is enough to enclose the curve, although the box can be
            // larger than the visible curve.
            if (ControlPoint.HasValue)
            {
                var c = ControlPoint.Value;
                minX = MathF.Min(minX, c.X);
                minY = MathF.Min(minY, c.Y);
                maxX = MathF.Max(maxX, c.X);
                maxY = MathF.Max(maxY, c.Y);
            }

            return new SKRect(minX - padding, minY - padding, maxX + padding, maxY + padding);
        }
    }

    public override void Render(SKCanvas canvas)
    {
        var dx = End.X - Start.X;
        var dy = End.Y - Start.Y;
        // A squared length below 0.25 means the endpoints are less than 0.5 units apart; nothing
        // is drawn then, even when a control point is set.
        if (dx * dx + dy * dy < 0.25f)
        {
            return;
        }

        // The dash effect, paint and path are created on each render and released by the using
        // declarations when the call ends.
        using var dashEffect = StrokeStyle.CreateDashPathEffect(Style.DashStyle, Style.StrokeWidth);
        using var paint = new SKPaint
        {
            Color = Style.Color,
            StrokeWidth = Style.StrokeWidth,
            Style = SKPaintStyle.Stroke,
            StrokeCap = SKStrokeCap.Round,
            PathEffect = dashEffect,
            IsAntialias = true
        };

        if (ControlPoint is { } c)
        {
            using var builder = new SKPathBuilder();
            builder.MoveTo(Start);
            builder.QuadTo(c, End);
            using var path = builder.Detach();
            canvas.DrawPath(path, paint);
        }
        else
        {
            canvas.DrawLine(Start, End, paint);
        }
    }

    public override bool HitTest(SKPoint imagePoint, float tolerance = 6f)
    {
        // The threshold is at least the caller's tolerance and widens with the stroke; a width of
        // 8 with the default tolerance of 6 gives max(6, 0.75*8 + 4) = 10.
        var threshold = MathF.Max(tolerance, Style.StrokeWidth * 0.75f + 4f);

        if (ControlPoint is not { } c)
        {
            return ArrowAnnotation.DistanceToSegment(imagePoint, Start, End) <= threshold;
        }

        // The curve is approximated by 16 chords between points at t = 1/16 through 1, starting
        // from Start; the first chord within the threshold counts as a hit.
        const int samples = 16;
        var prev = Start;
        for (var i = 1; i <= samples; i++)
        {
            var t = i / (float)samples;
            var next = ArrowAnnotation.EvaluateQuadratic(Start, c, End, t);
            if (ArrowAnnotation.DistanceToSegment(imagePoint, prev, next) <= threshold)
            {
                return true;
            }

            prev = next;
        }

        return false;
    }

    /// <summary>
    /// Moving the control point by the same delta as the endpoints keeps the curve's shape and its
    /// handle position.
    /// </summary>
    public override void Offset(SKPoint delta)
    {
        Start = new SKPoint(Start.X + delta.X, Start.Y + delta.Y);
        End = new SKPoint(End.X + delta.X, End.Y + delta.Y);
        if (ControlPoint is { } c)
        {
            ControlPoint = new SKPoint(c.X + delta.X, c.Y + delta.Y);
        }
    }

    /// <summary>
    /// The copy keeps the same Id and the same control point, so a curved line stays curved.
    /// </summary>
    public override Annotation Clone()
    {
        return new LineAnnotation(Start, End, Style, ControlPoint)
        {
            Id = Id
        };
    }
}
