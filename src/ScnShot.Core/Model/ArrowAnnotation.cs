/*
 * Models an arrow annotation as Start and End points plus an optional ControlPoint, drawn as a
 * straight, quadratic-curved, two-headed or right-angled elbow arrow depending on Kind. The
 * ControlPoint has two meanings: it is a Bézier control point for single and double arrows and the
 * explicit corner for elbow arrows. Render, Bounds and HitTest each read these same points, so
 * changing their meaning means updating all three. Editing goes through CurveHandlePoint and
 * SetCurveHandlePoint, which convert between the on-screen handle and the stored ControlPoint. The
 * static geometry helpers are public and can be used without an instance.
 */
using System;
using SkiaSharp;

namespace ScnShot.Core.Model;

public sealed class ArrowAnnotation : Annotation, ICurvableEndpointAnnotation
{
    /// <summary>
    /// Angle by which each arrowhead wing is turned away from the shaft direction, on either side.
    /// </summary>
    private const float HeadHalfAngleRadians = 0.4886922f;
    // Distance within which a dragged handle snaps the arrow back to a straight shaft.
    private const float StraightSnapDistance = 5f;

    public ArrowAnnotation(SKPoint start, SKPoint end, StrokeStyle style, SKPoint? controlPoint = null, ArrowKind kind = ArrowKind.Single)
        : base(style)
    {
        Start = start;
        End = end;
        ControlPoint = controlPoint;
        Kind = kind;
    }

    public ArrowKind Kind { get; }
    /// <summary>
    /// Kind is get-only, so an arrow keeps its kind for life; Clone passes it on.
    /// </summary>
    public string DisplayName => Kind switch
    {
        ArrowKind.Double => "Double Arrow",
        ArrowKind.Elbow => "Elbow Arrow",
        _ => "Arrow"
    };
    public SKPoint Start { get; set; }
    public SKPoint End { get; set; }
    /// <summary>
    /// For single and double arrows this is a quadratic Bézier control point.
    /// For elbow arrows it stores the editable elbow corner.
    /// </summary>
    public SKPoint? ControlPoint { get; set; }
    /// <summary>
    /// Also true for an elbow arrow whose corner has been moved from its default.
    /// </summary>
    public bool IsCurved => ControlPoint is not null;
    /// <summary>
    /// Grows with stroke width but never drops below 14: width 2 gives 8.4, so 14 is used; width 5
    /// gives 21.
    /// </summary>
    public float HeadLength => MathF.Max(14f, Style.StrokeWidth * 4.2f);
    /// <summary>
    /// Without a stored corner the path runs vertically from Start, then horizontally into End.
    /// </summary>
    public SKPoint ElbowCorner => ControlPoint ?? new SKPoint(Start.X, End.Y);

    public SKPoint CurveHandlePoint
    {
        get
        {
            if (Kind == ArrowKind.Elbow)
            {
                return ElbowCorner;
            }

            // A quadratic curve's point at t=0.5 lies on the drawn body, so the handle sits on the
            // arrow rather than at the off-curve control point.
            return ControlPoint is { } cp
                ? EvaluateQuadratic(Start, cp, End, 0.5f)
                : new SKPoint((Start.X + End.X) * 0.5f, (Start.Y + End.Y) * 0.5f);
        }
    }

    /// <summary>
    /// Moves the on-canvas curve handle (the point on the arrow's body at its midpoint —
    /// or the elbow corner for elbow arrows) to <paramref name="handlePoint"/>, recomputing
    /// <see cref="ControlPoint"/>. Dragging the handle to within a few pixels of the straight
    /// line (or of the default elbow corner) clears the control point.
    /// </summary>
    public void SetCurveHandlePoint(SKPoint handlePoint)
    {
        if (Kind == ArrowKind.Elbow)
        {
            // Elbow arrows are defined by their corner; the default corner lies at (Start.X, End.Y).
            var defaultCorner = new SKPoint(Start.X, End.Y);
            var deltaX = handlePoint.X - defaultCorner.X;
            var deltaY = handlePoint.Y - defaultCorner.Y;
            var distance = MathF.Sqrt(deltaX * deltaX + deltaY * deltaY);
            // Close to the default corner the control point is cleared so the corner
            // returns to its default; otherwise keep the dragged corner.
            ControlPoint = distance <= StraightSnapDistance ? null : handlePoint;
            return;
        }

        if (DistanceToSegment(handlePoint, Start, End) <= StraightSnapDistance)
        {
            ControlPoint = null;
            return;
        }

        // Inverts B(0.5) = 0.25·Start + 0.5·CP + 0.25·End. For example, Start (0,0), End (100,0)
        // and handle (50,40) give CP (50,80), and CurveHandlePoint then returns (50,40) again.
        ControlPoint = new SKPoint(
            2f * handlePoint.X - 0.5f * Start.X - 0.5f * End.X,
            2f * handlePoint.Y - 0.5f * Start.Y - 0.5f * End.Y);
    }

    public override SKRect Bounds
    {
        get
        {
            // Padding by the full head length covers arrowheads and stroke width at either end.
            var pad = HeadLength;
            var minX = Math.Min(Start.X, End.X);
            var minY = Math.Min(Start.Y, End.Y);
            var maxX = Math.Max(Start.X, End.X);
            var maxY = Math.Max(Start.Y, End.Y);

            if (Kind == ArrowKind.Elbow)
            {
                var corner = ElbowCorner;
                minX = Math.Min(minX, corner.X);
                minY = Math.Min(minY, corner.Y);
                maxX = Math.Max(maxX, corner.X);
                maxY = Math.Max(maxY, corner.Y);
            }
            else if (ControlPoint is { } cp)
            {
                minX = Math.Min(minX, cp.X);
                minY = Math.Min(minY, cp.Y);
                maxX = Math.Max(maxX, cp.X);
                maxY = Math.Max(maxY, cp.Y);
            }

            return new SKRect(minX - pad, minY - pad, maxX + pad, maxY + pad);
        }
    }

    public override void Render(SKCanvas canvas)
    {
        var dx = End.X - Start.X;
        var dy = End.Y - Start.Y;
        var length = MathF.Sqrt(dx * dx + dy * dy);
        // Nothing is drawn when Start and End are under half a unit apart, whatever the kind.
        if (length < 0.5f)
        {
            return;
        }

        using var dashEffect = StrokeStyle.CreateDashPathEffect(Style.DashStyle, Style.StrokeWidth);
        using var shaftPaint = new SKPaint
        {
            Color = Style.Color,
            StrokeWidth = Style.StrokeWidth,
            Style = SKPaintStyle.Stroke,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round,
            PathEffect = dashEffect,
            IsAntialias = true
        };

        using var headPaint = new SKPaint
        {
            Color = Style.Color,
            Style = SKPaintStyle.Fill,
            IsAntialias = true
        };

        if (Kind == ArrowKind.Elbow)
        {
            RenderElbowArrow(canvas, shaftPaint, headPaint);
            return;
        }

        // The end tangent of a quadratic curve points from the control point to End, so anchoring
        // there lines the head up with the curve's final direction.
        var headAnchor = ControlPoint ?? Start;
        var (headMidpoint, headWing1, headWing2) = ComputeArrowhead(headAnchor, End, length);

        SKPoint shaftTail = Start;
        SKPoint startWing2 = default;
        SKPoint startWing1 = default;
        if (Kind == ArrowKind.Double)
        {
            // For the tail head the tangent runs from the control point back toward Start.
            var tailAnchor = ControlPoint ?? End;
            var (startMid, startW1, startW2) = ComputeArrowhead(tailAnchor, Start, length);
            shaftTail = startMid;
            startWing1 = startW1;
            startWing2 = startW2;
        }

        if (ControlPoint is { } controlPoint)
        {
            using var shaft = new SKPathBuilder();
            // The shaft runs between head base midpoints, not tips, so the stroke stops where each
            // filled head begins.
            shaft.MoveTo(shaftTail);
            shaft.QuadTo(controlPoint, headMidpoint);
            using var curve = shaft.Detach();
            canvas.DrawPath(curve, shaftPaint);
        }
        else
        {
            canvas.DrawLine(shaftTail, headMidpoint, shaftPaint);
        }

        DrawArrowhead(canvas, End, headWing1, headWing2, headPaint);
        if (Kind == ArrowKind.Double)
        {
            DrawArrowhead(canvas, Start, startWing1, startWing2, headPaint);
        }
    }

    public override bool HitTest(SKPoint imagePoint, float tolerance = 6f)
    {
        // Thick strokes widen the hit area: width 8 gives max(6, 10) = 10.
        var effectiveTolerance = MathF.Max(tolerance, Style.StrokeWidth * 0.75f + 4f);
        if (Kind == ArrowKind.Elbow)
        {
            var corner = ElbowCorner;
            return DistanceToSegment(imagePoint, Start, corner) <= effectiveTolerance ||
                   DistanceToSegment(imagePoint, corner, End) <= effectiveTolerance;
        }

        if (ControlPoint is not { } controlPoint)
        {
            return DistanceToSegment(imagePoint, Start, End) <= effectiveTolerance;
        }

        // The curve is approximated by 16 straight chords from t=1/16 to t=1, each checked against
        // the tolerance.
        const int Steps = 16;
        var previous = Start;
        for (var i = 1; i <= Steps; i++)
        {
            var t = i / (float)Steps;
            var current = EvaluateQuadratic(Start, controlPoint, End, t);
            if (DistanceToSegment(imagePoint, previous, current) <= effectiveTolerance)
            {
                return true;
            }

            previous = current;
        }

        return false;
    }

    public override void Offset(SKPoint delta)
    {
        Start = new SKPoint(Start.X + delta.X, Start.Y + delta.Y);
        End = new SKPoint(End.X + delta.X, End.Y + delta.Y);
        // The control point or custom corner moves with the endpoints, so the shape is kept; a
        // default elbow corner follows automatically because it is derived from Start and End.
        if (ControlPoint is { } cp)
        {
            ControlPoint = new SKPoint(cp.X + delta.X, cp.Y + delta.Y);
        }
    }

    /// <summary>
    /// The Id is carried over so the copy keeps the original's identity.
    /// </summary>
    public override Annotation Clone() => new ArrowAnnotation(Start, End, Style, ControlPoint, Kind)
    {
        Id = Id
    };

    // Two-segment path: Start → ElbowCorner → End. The corner segment is skipped
    // when the corner nearly coincides with End.
    private void RenderElbowArrow(SKCanvas canvas, SKPaint shaftPaint, SKPaint headPaint)
    {
        var corner = ElbowCorner;
        var cdx = End.X - corner.X;
        var cdy = End.Y - corner.Y;
        var cornerToEndLength = MathF.Sqrt(cdx * cdx + cdy * cdy);
        // When the corner is within 2 units of End, the head takes its direction from the whole
        // Start-to-End line instead of the very short final leg.
        var headAnchor = cornerToEndLength >= 2f ? corner : Start;
        var effectiveLength = cornerToEndLength >= 2f
            ? cornerToEndLength
            : MathF.Sqrt((End.X - Start.X) * (End.X - Start.X) + (End.Y - Start.Y) * (End.Y - Start.Y));

        var (headMidpoint, headWing1, headWing2) = ComputeArrowhead(headAnchor, End, effectiveLength);

        using var shaft = new SKPathBuilder();
        shaft.MoveTo(Start);
        // The corner is skipped in the same near-End case.
        if (cornerToEndLength >= 2f)
        {
            shaft.LineTo(corner);
        }

        shaft.LineTo(headMidpoint);
        using var path = shaft.Detach();
        canvas.DrawPath(path, shaftPaint);
        DrawArrowhead(canvas, End, headWing1, headWing2, headPaint);
    }

    /// <summary>
    /// Returns the two wing points and their midpoint, which is the head's base center.
    /// fallbackLength also scales the head, so it shrinks on short arrows.
    /// </summary>
    private (SKPoint Midpoint, SKPoint Wing1, SKPoint Wing2) ComputeArrowhead(SKPoint tangentOrigin, SKPoint tip, float fallbackLength)
    {
        var tangentDx = tip.X - tangentOrigin.X;
        var tangentDy = tip.Y - tangentOrigin.Y;
        var tangentLength = MathF.Sqrt(tangentDx * tangentDx + tangentDy * tangentDy);

        // Degenerate control point - fall back to the straight chord for the arrow angle.
        if (tangentLength < 0.5f)
        {
            // The fallback direction is always the Start-to-End chord, whichever tip is passed in.
            tangentDx = End.X - Start.X;
            tangentDy = End.Y - Start.Y;
            tangentLength = MathF.Max(0.5f, fallbackLength);
        }

        var angle = MathF.Atan2(tangentDy, tangentDx);
        // Double arrows use a smaller share of the length because two heads must fit. A 20-unit
        // double arrow gets heads of 8.4 each, and a 10-unit single arrow gets 8.5 instead of 14.
        var reductionFactor = Kind == ArrowKind.Double ? 0.42f : 0.85f;
        var headLength = MathF.Min(HeadLength, MathF.Max(fallbackLength, tangentLength) * reductionFactor);
        // Each wing is headLength back from the tip, along the reversed tangent turned by the half
        // angle one way or the other.
        var wing1 = new SKPoint(
            tip.X - headLength * MathF.Cos(angle - HeadHalfAngleRadians),
            tip.Y - headLength * MathF.Sin(angle - HeadHalfAngleRadians));
        var wing2 = new SKPoint(
            tip.X - headLength * MathF.Cos(angle + HeadHalfAngleRadians),
            tip.Y - headLength * MathF.Sin(angle + HeadHalfAngleRadians));
        var midpoint = new SKPoint((wing1.X + wing2.X) * 0.5f, (wing1.Y + wing2.Y) * 0.5f);
        return (midpoint, wing1, wing2);
    }

    /// <summary>
    /// Filled triangle: tip, then the two wings, closed.
    /// </summary>
    private static void DrawArrowhead(SKCanvas canvas, SKPoint tip, SKPoint wing1, SKPoint wing2, SKPaint paint)
    {
        using var builder = new SKPathBuilder();
        builder.MoveTo(tip);
        builder.LineTo(wing1);
        builder.LineTo(wing2);
        builder.Close();
        using var head = builder.Detach();
        canvas.DrawPath(head, paint);
    }

    public static SKPoint EvaluateQuadratic(SKPoint p0, SKPoint p1, SKPoint p2, float t)
    {
        // Bernstein form: t=0 returns p0, t=1 returns p2, and p1 only pulls the curve toward
        // itself.
        var invT = 1f - t;
        var x = invT * invT * p0.X + 2f * invT * t * p1.X + t * t * p2.X;
        var y = invT * invT * p0.Y + 2f * invT * t * p1.Y + t * t * p2.Y;
        return new SKPoint(x, y);
    }

    /// <summary>
    /// Snaps the shaft direction from <paramref name="start"/> to <paramref name="end"/>
    /// to the nearest 45° step, preserving the original length.
    /// </summary>
    public static SKPoint ConstrainTo45Degrees(SKPoint start, SKPoint end)
    {
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        var length = MathF.Sqrt(dx * dx + dy * dy);
        // A near-zero length has no defined direction, so end is returned unchanged.
        if (length < 1e-3f)
        {
            return end;
        }

        const float StepRadians = MathF.PI / 4f;
        var angle = MathF.Atan2(dy, dx);
        // For example, start (0,0) and end (10,3) give an angle of about 0.29 rad, which rounds to
        // step 0, giving about (10.44, 0): the same length, but horizontal.
        var snapped = MathF.Round(angle / StepRadians) * StepRadians;
        return new SKPoint(start.X + length * MathF.Cos(snapped), start.Y + length * MathF.Sin(snapped));
    }

    public static float DistanceToSegment(SKPoint p, SKPoint a, SKPoint b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var lenSq = dx * dx + dy * dy;
        // A degenerate segment is treated as the single point a.
        if (lenSq < 1e-4f)
        {
            var ex = p.X - a.X;
            var ey = p.Y - a.Y;
            return MathF.Sqrt(ex * ex + ey * ey);
        }

        // The projection parameter is clamped to the segment. For a (0,0), b (10,0) and p (15,3),
        // t = 1.5 is clamped to 1, giving the point (10,0) and a distance of about 5.83.
        var t = Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lenSq, 0f, 1f);
        var projX = a.X + t * dx;
        var projY = a.Y + t * dy;
        var rx = p.X - projX;
        var ry = p.Y - projY;
        return MathF.Sqrt(rx * rx + ry * ry);
    }
}
