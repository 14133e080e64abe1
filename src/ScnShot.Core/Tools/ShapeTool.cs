/*
 * Draws shape annotations of the ShapeKind given at construction, reusing the rectangle drag
 * geometry. When a press hits a handle of the selected rectangular annotation, it resizes that
 * annotation instead. A handle hit on pointer-down fixes the gesture as a resize; otherwise the
 * gesture becomes a new drawing with a live preview. Either path ends on pointer-up with one
 * commit to the context, or with none when nothing changed or the shape is too small.
 */
using SkiaSharp;
using ScnShot.Core.Model;
using ScnShot.Core.Capturing;

namespace ScnShot.Core.Tools;

public sealed class ShapeTool : ITool
{
    /// <summary>
    /// One class serves several tools: the shape kind drawn and the reported ToolType come from the
    /// caller and never change afterwards.
    /// </summary>
    public ShapeTool(ShapeKind shapeKind, ToolType toolType)
    {
        ShapeKind = shapeKind;
        Kind = toolType;
    }

    public ShapeKind ShapeKind { get; }
    public ToolType Kind { get; }

    private const float MinimumSizePixels = 3.0f;

    private ShapeAnnotation? _preview;
    private SKPoint _startPoint;

    private Annotation? _resizingAnnotation;
    private SelectionHandle _activeResizeHandle;
    /// <summary>
    /// Resize state: the target, the grabbed handle and the target's rectangle at the press, which
    /// each move and Cancel go back to.
    /// </summary>
    private SKRect _initialResizeRect;

    public void OnPointerDown(ToolContext context, SKPoint imagePoint, ToolModifiers modifiers)
    {
        var existingSelection = context.Document.SelectedAnnotation;
        if (existingSelection is IResizableRectAnnotation resizable)
        {
            // Handles are matched within 8 image pixels of the selected annotation's Rect,
            // whatever its type.
            var hit = ResizableRectHelper.HitTestHandle(resizable.Rect, imagePoint, tolerance: 8.0f);
            if (hit != SelectionHandle.None)
            {
                _resizingAnnotation = existingSelection;
                _activeResizeHandle = hit;
                _initialResizeRect = resizable.Rect;
                _startPoint = imagePoint;
                _preview = null;
                context.InvalidateCanvas();
                return;
            }
        }

        _resizingAnnotation = null;
        _activeResizeHandle = SelectionHandle.None;
        _startPoint = imagePoint;
        // The preview starts as a zero-size rectangle at the press and carries this tool's
        // ShapeKind.
        _preview = new ShapeAnnotation(
            ShapeKind,
            new SKRect(imagePoint.X, imagePoint.Y, imagePoint.X, imagePoint.Y),
            context.CurrentStyle);
        context.Document.SelectedAnnotation = null;
        context.InvalidateCanvas();
    }

    public void OnPointerMove(ToolContext context, SKPoint imagePoint, ToolModifiers modifiers)
    {
        if (_resizingAnnotation is IResizableRectAnnotation resizable)
        {
            var delta = new SKPoint(imagePoint.X - _startPoint.X, imagePoint.Y - _startPoint.Y);
            resizable.Rect = ResizableRectHelper.ApplyResize(_initialResizeRect, _activeResizeHandle, delta);
            context.Document.NotifyChanged();
            context.InvalidateCanvas();
            return;
        }

        if (_preview == null) return;
        // The bounding box comes from RectangleAnnotation.CreateFromDrag, the same helper the
        // rectangle tool uses, with the Shift state passed through.
        _preview.Rect = RectangleAnnotation.CreateFromDrag(_startPoint, imagePoint, modifiers.HasFlag(ToolModifiers.Shift));
        _preview.Style = context.CurrentStyle;
        context.InvalidateCanvas();
    }

    public void OnPointerUp(ToolContext context, SKPoint imagePoint, ToolModifiers modifiers)
    {
        if (_resizingAnnotation is IResizableRectAnnotation resizable)
        {
            var delta = new SKPoint(imagePoint.X - _startPoint.X, imagePoint.Y - _startPoint.Y);
            var finalRect = ResizableRectHelper.ApplyResize(_initialResizeRect, _activeResizeHandle, delta);
            resizable.Rect = finalRect;

            var completedAnnotation = _resizingAnnotation;
            var previousRect = _initialResizeRect;
            // Clearing the resize fields ends the gesture before the commit, so a stray later move
            // does nothing.
            _resizingAnnotation = null;
            _activeResizeHandle = SelectionHandle.None;

            if (previousRect != finalRect)
            {
                context.CommitResizeAnnotation(completedAnnotation, previousRect, finalRect);
            }

            context.InvalidateCanvas();
            return;
        }

        if (_preview == null) return;

        var rect = RectangleAnnotation.CreateFromDrag(_startPoint, imagePoint, modifiers.HasFlag(ToolModifiers.Shift));
        _preview = null;

        // A drag smaller than 3 pixels in either direction, such as 40 by 2, only clears the
        // preview.
        if (rect.Width >= MinimumSizePixels && rect.Height >= MinimumSizePixels)
        {
            context.CommitNewAnnotation(new ShapeAnnotation(ShapeKind, rect, context.CurrentStyle));
        }

        context.InvalidateCanvas();
    }

    public void RenderPreview(SKCanvas canvas) => _preview?.Render(canvas);

    public void Cancel()
    {
        if (_resizingAnnotation is IResizableRectAnnotation resizable)
        {
            // Rolls a resize back to the press rectangle, while a drawing in progress is simply
            // discarded.
            resizable.Rect = _initialResizeRect;
            _resizingAnnotation = null;
            _activeResizeHandle = SelectionHandle.None;
        }

        _preview = null;
    }
}
