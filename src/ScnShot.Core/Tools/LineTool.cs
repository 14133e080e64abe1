/*
 * Draws a straight line annotation by dragging: pointer-down starts a preview at the press point,
 * pointer-move moves its end, and pointer-up commits a new line if it is long enough.
 */
using SkiaSharp;
using ScnShot.Core.Model;
using System;

namespace ScnShot.Core.Tools;

public sealed class LineTool : ITool
{
    public ToolType Kind => ToolType.Line;

    private const float MinimumLengthPixels = 4.0f;

    private LineAnnotation? _preview;
    private SKPoint _startPoint;

    public void OnPointerDown(ToolContext context, SKPoint imagePoint, ToolModifiers modifiers)
    {
        _startPoint = imagePoint;

        _preview = new LineAnnotation(imagePoint, imagePoint, context.CurrentStyle);
        // Any selection is cleared when drawing starts.
        context.Document.SelectedAnnotation = null;
        context.InvalidateCanvas();
    }

    public void OnPointerMove(ToolContext context, SKPoint imagePoint, ToolModifiers modifiers)
    {
        if (_preview == null) return;

        // With Shift held, the end point is passed through ArrowAnnotation.ConstrainTo45Degrees
        // relative to the fixed start.
        _preview.End = modifiers.HasFlag(ToolModifiers.Shift)
            ? ArrowAnnotation.ConstrainTo45Degrees(_startPoint, imagePoint)
            : imagePoint;
        _preview.Style = context.CurrentStyle;
        context.InvalidateCanvas();
    }

    public void OnPointerUp(ToolContext context, SKPoint imagePoint, ToolModifiers modifiers)
    {
        if (_preview == null) return;

        var end = modifiers.HasFlag(ToolModifiers.Shift)
            ? ArrowAnnotation.ConstrainTo45Degrees(_startPoint, imagePoint)
            : imagePoint;

        var dx = end.X - _startPoint.X;
        var dy = end.Y - _startPoint.Y;
        // The length uses the possibly constrained end: dx 3 and dy 3 give about 4.24, so the line
        // is kept, while dx 2 and dy 3 give about 3.61, so it is dropped.
        var lengthPixels = MathF.Sqrt(dx * dx + dy * dy);

        _preview = null;

        if (lengthPixels >= MinimumLengthPixels)
        {
            context.CommitNewAnnotation(new LineAnnotation(_startPoint, end, context.CurrentStyle));
        }

        context.InvalidateCanvas();
    }

    public void RenderPreview(SKCanvas canvas) => _preview?.Render(canvas);

    public void Cancel()
    {
        _preview = null;
    }
}
