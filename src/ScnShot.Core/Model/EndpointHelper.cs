/*
 * Reports which draggable handle of a line or arrow lies under a point. Each handle is tested with
 * a square box that extends tolerance on each side.
 */
using SkiaSharp;

namespace ScnShot.Core.Model;

/// <summary>
/// 直线/箭头 的端点与控制点命中测试辅助。
/// </summary>
public static class EndpointHelper
{
    public static EndpointHandle HitTestHandle(
        SKPoint start,
        SKPoint end,
        SKPoint imagePoint,
        float tolerance = 9f,
        SKPoint? curveHandlePoint = null)
    {
        // End is tested first, then Start, then the control point, so overlapping handles (such as
        // a zero-length line) resolve to End.
        if (MathF.Abs(imagePoint.X - end.X) <= tolerance && MathF.Abs(imagePoint.Y - end.Y) <= tolerance)
            return EndpointHandle.End;

        if (MathF.Abs(imagePoint.X - start.X) <= tolerance && MathF.Abs(imagePoint.Y - start.Y) <= tolerance)
            return EndpointHandle.Start;

        if (curveHandlePoint is { } curve)
        {
            if (MathF.Abs(imagePoint.X - curve.X) <= tolerance && MathF.Abs(imagePoint.Y - curve.Y) <= tolerance)
                return EndpointHandle.Control;
        }

        return EndpointHandle.None;
    }
}
