/*
 * Lets the user either drag out a new blur region or resize the already selected rectangular
 * annotation by one of its handles. OnPointerDown picks the mode: a press on a handle of the
 * selected IResizableRectAnnotation stores that annotation, the handle and the starting rectangle;
 * any other press starts a BlurAnnotation preview. Move and up rebuild the result from the stored
 * start point, up commits through the context, and Cancel rolls back a resize in progress.
 */
using ScnShot.Core.Capturing;
using ScnShot.Core.Model;
using SkiaSharp;

namespace ScnShot.Core.Tools;

/// <summary>
/// Drag out a rectangle; on commit adds a BlurAnnotation covering that region.
/// Reuses the rectangle drag model and modifier semantics.
/// </summary>
public sealed class BlurTool : ITool
{
    /// <summary>
    /// Shared floor for both paths: a new blur needs at least 4 px in width and in height, and the
    /// same value is handed to ApplyResize while resizing.
    /// </summary>
    private const float MinimumSizePixels = 4f;
    private BlurAnnotation? _preview;
    private SKPoint _startPoint;

    /// <summary>
    /// Non-null only between a handle hit and pointer up or Cancel; while set, every pointer event
    /// takes the resize path and _preview stays null.
    /// </summary>
    private Annotation? _resizingAnnotation;
    private SelectionHandle _activeResizeHandle;
    /// <summary>
    /// Rectangle at pointer down. Every move rebuilds from it plus the total delta, so small moves
    /// never accumulate drift, and Cancel restores it.
    /// </summary>
    private SKRect _initialResizeRect;

    public ToolType Kind => ToolType.Blur;

    public void OnPointerDown(ToolContext context, SKPoint imagePoint, ToolModifiers modifiers)
    {
        var selected = context.Document.SelectedAnnotation;
        if (selected is IResizableRectAnnotation resizable)
        {
            var handle = ResizableRectHelper.HitTestHandle(resizable.Rect, imagePoint);
            if (handle != SelectionHandle.None)
            {
                _resizingAnnotation = selected;
                _activeResizeHandle = handle;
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
        _preview = new BlurAnnotation(
            new SKRect(imagePoint.X, imagePoint.Y, imagePoint.X, imagePoint.Y),
            context.CurrentStyle);
        // Starting a new blur clears the selection, so the next press only hit-tests handles if an
        // annotation has been selected again.
        context.Document.SelectedAnnotation = null;
        context.InvalidateCanvas();
    }

    public void OnPointerMove(ToolContext context, SKPoint imagePoint, ToolModifiers modifiers)
    {
        if (_resizingAnnotation is IResizableRectAnnotation resizable)
        {
            var delta = new SKPoint(imagePoint.X - _startPoint.X, imagePoint.Y - _startPoint.Y);
            // The annotation's rectangle is changed live during the drag and NotifyChanged is
            // raised so the change shows; CommitResizeAnnotation is only called on pointer up.
            resizable.Rect = ResizableRectHelper.ApplyResize(_initialResizeRect, _activeResizeHandle, delta, MinimumSizePixels);
            context.Document.NotifyChanged();
            context.InvalidateCanvas();
            return;
        }

        if (_preview is null)
        {
            return;
        }

        _preview.Rect = RectangleAnnotation.CreateFromDrag(
            _startPoint, imagePoint, modifiers.HasFlag(ToolModifiers.Shift));
        // Re-reading CurrentStyle on each move lets a style change made mid-drag show in the
        // preview.
        _preview.Style = context.CurrentStyle;
        context.InvalidateCanvas();
    }

    public void OnPointerUp(ToolContext context, SKPoint imagePoint, ToolModifiers modifiers)
    {
        if (_resizingAnnotation is IResizableRectAnnotation resizable)
        {
            var delta = new SKPoint(imagePoint.X - _startPoint.X, imagePoint.Y - _startPoint.Y);
            var finalRect = ResizableRectHelper.ApplyResize(_initialResizeRect, _activeResizeHandle, delta, MinimumSizePixels);
            resizable.Rect = finalRect;

            var annotation = _resizingAnnotation;
            var startRect = _initialResizeRect;

            _resizingAnnotation = null;
            _activeResizeHandle = SelectionHandle.None;

            // A press on a handle with no movement leaves startRect equal to finalRect, so a plain
            // click commits nothing.
            if (startRect != finalRect)
            {
                context.CommitResizeAnnotation(annotation, startRect, finalRect);
            }

            context.InvalidateCanvas();
            return;
        }

        if (_preview is null)
        {
            return;
        }

        var rect = RectangleAnnotation.CreateFromDrag(
            _startPoint, imagePoint, modifiers.HasFlag(ToolModifiers.Shift));
        // The preview is cleared before the size check, so a too-small drag leaves nothing behind.
        // Example: a 10 by 3 px drag fails the 4 px height rule and is dropped.
        _preview = null;

        if (rect.Width >= MinimumSizePixels && rect.Height >= MinimumSizePixels)
        {
            context.CommitNewAnnotation(new BlurAnnotation(rect, context.CurrentStyle));
        }

        context.InvalidateCanvas();
    }

    public void RenderPreview(SKCanvas canvas)
    {
        if (_preview is null)
        {
            return;
        }

        // The dashed outline is drawn after the blur so it stays on top of it. Nothing is drawn
        // during a resize, since _preview is null then.
        _preview.Render(canvas);

        using var dashEffect = SKPathEffect.CreateDash(new[] { 4f, 4f }, 0);
        using var border = new SKPaint
        {
            Color = new SKColor(56, 189, 248, 220),
            StrokeWidth = 1.5f,
            Style = SKPaintStyle.Stroke,
            PathEffect = dashEffect,
            IsAntialias = true
        };
        canvas.DrawRect(_preview.Rect, border);
    }

    public void Cancel()
    {
        // Puts the annotation back to its pointer-down rectangle; no commit is made for a
        // cancelled resize.
        if (_resizingAnnotation is IResizableRectAnnotation resizable)
        {
            resizable.Rect = _initialResizeRect;
            _resizingAnnotation = null;
            _activeResizeHandle = SelectionHandle.None;
        }

        _preview = null;
    }
}
