using SkiaSharp;
using ScnShot.Core.Model;

namespace ScnShot.Core.Tools;

/// <summary>
/// Drags out an arrow of one kind (single, double or elbow); Shift snaps the shaft to 45°.
/// </summary>
public sealed class ArrowTool : ITool
{
    /// <summary>
    /// Drags shorter than this, measured after any Shift snapping, are treated as clicks and commit
    /// nothing.
    /// </summary>
    private const float MinimumLengthPixels = 4.0f;

    private readonly ArrowKind _arrowKind;
    private ArrowAnnotation? _preview;
    private SKPoint _startPoint;

    public ArrowTool(ArrowKind arrowKind, ToolType toolType)
    {
        _arrowKind = arrowKind;
        Kind = toolType;
    }

    public ToolType Kind { get; }

    public void OnPointerDown(ToolContext context, SKPoint imagePoint, ToolModifiers modifiers)
    {
        _startPoint = imagePoint;
        _preview = new ArrowAnnotation(imagePoint, imagePoint, context.CurrentStyle, kind: _arrowKind);
        context.Document.SelectedAnnotation = null;
        context.InvalidateCanvas();
    }

    public void OnPointerMove(ToolContext context, SKPoint imagePoint, ToolModifiers modifiers)
    {
        if (_preview == null) return;

        _preview.End = GetEnd(imagePoint, modifiers);
        // The style is refreshed on every move, so a style change made mid-drag shows in the
        // preview and in the committed arrow.
        _preview.Style = context.CurrentStyle;
        context.InvalidateCanvas();
    }

    public void OnPointerUp(ToolContext context, SKPoint imagePoint, ToolModifiers modifiers)
    {
        if (_preview == null) return;

        // The end is recomputed from the release point, so the Shift state at release decides
        // whether the arrow snaps.
        var end = GetEnd(imagePoint, modifiers);
        // The preview is cleared before committing, so it is not drawn on top of the committed
        // arrow. A stray second up also returns early.
        _preview = null;

        var dx = end.X - _startPoint.X;
        var dy = end.Y - _startPoint.Y;
        if (MathF.Sqrt(dx * dx + dy * dy) >= MinimumLengthPixels)
        {
            context.CommitNewAnnotation(new ArrowAnnotation(_startPoint, end, context.CurrentStyle, kind: _arrowKind));
        }

        context.InvalidateCanvas();
    }

    public void RenderPreview(SKCanvas canvas) => _preview?.Render(canvas);

    public void Cancel() => _preview = null;

    private SKPoint GetEnd(SKPoint imagePoint, ToolModifiers modifiers) =>
        modifiers.HasFlag(ToolModifiers.Shift)
            ? ArrowAnnotation.ConstrainTo45Degrees(_startPoint, imagePoint)
            : imagePoint;
}
