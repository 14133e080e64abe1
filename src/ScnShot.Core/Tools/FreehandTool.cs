/*
 * Records a stroke as a list of points from press to release and commits it as one
 * FreehandAnnotation, with the marker flag and tool kind fixed at construction. A move adds a
 * point only when it lies far enough from the last kept point, and release adds the end point
 * unless it is very close.
 */
using SkiaSharp;
using ScnShot.Core.Capturing;
using ScnShot.Core.Model;

namespace ScnShot.Core.Tools;

/// <summary>
/// Freehand uses this class with isMarker off; Marker reuses it with
/// isMarker on (FreehandTool(isMarker: true, ToolType.Marker)).
/// </summary>
public sealed class FreehandTool : ITool
{
    /// <summary>
    /// Squared spacing, compared against the squared distance to avoid a square root. Example: a
    /// move of (1, 1) gives 2 &lt; 2.25 and is skipped; (1, 1.2) gives 2.44 and is kept.
    /// </summary>
    private const float MinPointSpacingSq = 1.5f * 1.5f;
    private FreehandAnnotation? _preview;
    /// <summary>
    /// Last point actually added, not the last pointer position, so slow moves still add a point
    /// once they add up to 1.5 px.
    /// </summary>
    private SKPoint _lastPoint;

    public FreehandTool(bool isMarker = false, ToolType toolType = ToolType.Freehand)
    {
        IsMarker = isMarker;
        Kind = toolType;
    }

    public bool IsMarker { get; }

    public ToolType Kind { get; }

    public void OnPointerDown(ToolContext context, SKPoint imagePoint, ToolModifiers modifiers)
    {
        _lastPoint = imagePoint;
        _preview = new FreehandAnnotation(new[] { imagePoint }, context.CurrentStyle, IsMarker);
        // Clicking empty canvas both clears any stale annotation selection and starts the new mark.
        context.Document.SelectedAnnotation = null;
        context.InvalidateCanvas();
    }

    public void OnPointerMove(ToolContext context, SKPoint imagePoint, ToolModifiers modifiers)
    {
        if (_preview is null)
        {
            return;
        }

        var dx = imagePoint.X - _lastPoint.X;
        var dy = imagePoint.Y - _lastPoint.Y;
        if ((dx * dx) + (dy * dy) < MinPointSpacingSq)
        {
            return;
        }

        _preview.AddPoint(imagePoint);
        // The current style is assigned to the whole preview on each kept point, so a style change
        // mid-stroke applies to all of it.
        _preview.Style = context.CurrentStyle;
        _lastPoint = imagePoint;
        context.InvalidateCanvas();
    }

    public void OnPointerUp(ToolContext context, SKPoint imagePoint, ToolModifiers modifiers)
    {
        if (_preview is null)
        {
            return;
        }

        // Make sure the committed stroke reaches the final up position.
        var dx = imagePoint.X - _lastPoint.X;
        var dy = imagePoint.Y - _lastPoint.Y;
        // The end point uses a smaller 0.5 px threshold than moves, so the stroke ends near the
        // release point without adding a near-duplicate.
        if ((dx * dx) + (dy * dy) >= 0.25f)
        {
            _preview.AddPoint(imagePoint);
        }

        var result = _preview;
        // The preview is cleared before committing, so later events see no stroke in progress.
        _preview = null;
        if (result.Points.Count >= 1)
        {
            context.CommitNewAnnotation(result);
        }

        context.InvalidateCanvas();
    }

    public void RenderPreview(SKCanvas canvas)
    {
        _preview?.Render(canvas);
    }

    public void Cancel()
    {
        _preview = null;
    }
}
