using SkiaSharp;

namespace ScnShot.Core.Model;

/// <summary>
/// Line-like annotations expose two independent endpoints so hit-testing, selection
/// handles and keyboard movement can treat every connector the same way.
/// </summary>
public interface IEndpointAnnotation
{
    /// <summary>
    /// Each endpoint is set on its own, so one handle can be dragged while the other stays put.
    /// </summary>
    SKPoint Start { get; set; }
    SKPoint End { get; set; }
}

/// <summary>
/// Arrow-like annotations with a bending control.
/// The visible bend handle sits on the curve; ControlPoint is the quadratic Bezier control point.
/// </summary>
public interface ICurvableEndpointAnnotation : IEndpointAnnotation
{
    /// <summary>
    /// Null when there is no control point, so callers must check it. CurveHandlePoint is
    /// non-nullable and stays defined either way.
    /// </summary>
    SKPoint? ControlPoint { get; set; }

    /// <summary>
    /// Point where the handle should be drawn and where dragging it starts from.
    /// This is not necessarily ControlPoint; it represents the midpoint of the rendered curve.
    /// </summary>
    SKPoint CurveHandlePoint { get; }

    /// <summary>
    /// Converts a desired on-curve handle position into the internal Bezier control point.
    /// </summary>
    void SetCurveHandlePoint(SKPoint handlePoint);
}
