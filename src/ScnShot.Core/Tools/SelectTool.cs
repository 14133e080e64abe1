/*
 * Selects, moves and reshapes existing annotations. Pointer-down first checks the current
 * selection for a hit on a rectangle handle, a line endpoint or curve control, or a text corner.
 * Otherwise it hit-tests the document to select an annotation and start moving it. At most one of
 * _draggingAnnotation, _resizingRectAnnotation, _reshapingEndpointAnnotation and
 * _resizingTextAnnotation is set, and the move, release and Cancel handlers test them in a fixed
 * order. A release commits one change through the context only when something actually changed,
 * and Cancel rolls the live annotation back to its snapshot.
 */
using SkiaSharp;
using System;
using ScnShot.Core.Model;
using ScnShot.Core.Capturing;

namespace ScnShot.Core.Tools;

public sealed class SelectTool : ITool
{
    public ToolType Kind => ToolType.Select;
    /// <summary>
    /// Tolerance for picking an annotation body. Endpoint and text-corner handles use the larger
    /// HandleHitTolerancePixels, while rectangle handles use a fixed 8.
    /// </summary>
    private const float HitTolerancePixels = 6.0f;
    private const float HandleHitTolerancePixels = 9.0f;

    private Annotation? _draggingAnnotation;

    private Annotation? _resizingRectAnnotation;
    private SelectionHandle _activeRectHandle;
    private SKRect _initialResizeRect;

    private Annotation? _reshapingEndpointAnnotation;
    private EndpointHandle _activeEndpointHandle;
    private SKPoint _initialEndpointStart;
    private SKPoint _initialEndpointEnd;
    /// <summary>
    /// Null when the reshaped annotation cannot curve; it is compared with the final control point
    /// on release and restored by Cancel.
    /// </summary>
    private SKPoint? _initialEndpointControl;

    private TextAnnotation? _resizingTextAnnotation;
    private SelectionHandle _activeTextCornerHandle;
    private SKRect _initialTextBounds;
    private SKPoint _initialTextPosition;
    /// <summary>
    /// The initial text bounds and font size are passed to ApplyCornerResize on every move, so the
    /// size is recomputed from the press state each time.
    /// </summary>
    private float _initialTextFontSize;

    private SKPoint _dragStartImage;
    /// <summary>
    /// _dragStartImage is the press point for every gesture; _lastDragImage is the last point
    /// actually applied to a moved annotation, used for incremental offsets.
    /// </summary>
    private SKPoint _lastDragImage;

    public void OnPointerDown(ToolContext context, SKPoint imagePoint, ToolModifiers modifiers)
    {
        // Clearing first ensures that only the gesture chosen below is active, even if an earlier
        // gesture was left unfinished.
        ClearActiveStates();

        var existingSelection = context.Document.SelectedAnnotation;
        if (existingSelection != null)
        {
            // The checks form an else-if chain, so a resizable annotation is never tested for
            // endpoints or text corners, and a miss on its handles falls through to ordinary
            // hit-testing.
            if (existingSelection is IResizableRectAnnotation resizable)
            {
                var hit = ResizableRectHelper.HitTestHandle(resizable.Rect, imagePoint, tolerance: 8.0f);
                if (hit != SelectionHandle.None)
                {
                    _resizingRectAnnotation = existingSelection;
                    _activeRectHandle = hit;
                    _initialResizeRect = resizable.Rect;
                    _dragStartImage = imagePoint;
                    context.InvalidateCanvas();
                    return;
                }
            }
            else if (existingSelection is IEndpointAnnotation endpoint)
            {
                // The hit test uses CurveHandlePoint, while ControlPoint is what gets saved and
                // compared; both reads give null for annotations that cannot curve.
                var currentControl = (existingSelection as ICurvableEndpointAnnotation)?.CurveHandlePoint;
                var hit = EndpointHelper.HitTestHandle(endpoint.Start, endpoint.End, imagePoint, tolerance: HandleHitTolerancePixels, currentControl);
                if (hit != EndpointHandle.None)
                {
                    _reshapingEndpointAnnotation = existingSelection;
                    _activeEndpointHandle = hit;
                    _initialEndpointStart = endpoint.Start;
                    _initialEndpointEnd = endpoint.End;
                    _initialEndpointControl = (existingSelection as ICurvableEndpointAnnotation)?.ControlPoint;
                    _dragStartImage = imagePoint;
                    context.InvalidateCanvas();
                    return;
                }
            }
            else if (existingSelection is TextAnnotation textAnn)
            {
                var cornerHit = textAnn.HitTestCornerHandle(imagePoint, tolerance: HandleHitTolerancePixels);
                if (cornerHit != SelectionHandle.None)
                {
                    _resizingTextAnnotation = textAnn;
                    _activeTextCornerHandle = cornerHit;
                    _initialTextBounds = textAnn.Bounds;
                    _initialTextPosition = textAnn.Position;
                    _initialTextFontSize = textAnn.FontSize;
                    _dragStartImage = imagePoint;
                    context.InvalidateCanvas();
                    return;
                }
            }
        }

        // A press on empty space selects null, which deselects the current annotation; a hit both
        // selects the annotation and starts a move.
        var hitAnnotation = context.Document.HitTest(imagePoint, HitTolerancePixels);
        context.Document.SelectedAnnotation = hitAnnotation;
        if (hitAnnotation != null)
        {
            _draggingAnnotation = hitAnnotation;
            _dragStartImage = imagePoint;
            _lastDragImage = imagePoint;
        }

        context.InvalidateCanvas();
    }

    public void OnPointerMove(ToolContext context, SKPoint imagePoint, ToolModifiers modifiers)
    {
        if (_resizingRectAnnotation is IResizableRectAnnotation resizable)
        {
            // A resize applies the total delta to the rectangle from the press, so rounding cannot
            // build up across moves.
            var totalDelta = new SKPoint(imagePoint.X - _dragStartImage.X, imagePoint.Y - _dragStartImage.Y);
            resizable.Rect = ResizableRectHelper.ApplyResize(_initialResizeRect, _activeRectHandle, totalDelta);
            context.Document.NotifyChanged();
            context.InvalidateCanvas();
            return;
        }

        if (_reshapingEndpointAnnotation is IEndpointAnnotation endpoint)
        {
            ApplyEndpointDrag(endpoint, imagePoint, modifiers);
            context.Document.NotifyChanged();
            context.InvalidateCanvas();
            return;
        }

        if (_resizingTextAnnotation is TextAnnotation textAnn)
        {
            textAnn.ApplyCornerResize(_initialTextBounds, _initialTextFontSize, _activeTextCornerHandle, imagePoint);
            context.Document.NotifyChanged();
            context.InvalidateCanvas();
            return;
        }

        if (_draggingAnnotation == null) return;
        // Moving is incremental, because each applied delta is measured from the last applied
        // point. A step under 0.01 on both axes is skipped without updating _lastDragImage, so
        // tiny motions add up until one exceeds the threshold: two moves of 0.006 apply 0.012 at
        // the second.
        var delta = new SKPoint(imagePoint.X - _lastDragImage.X, imagePoint.Y - _lastDragImage.Y);
        if (Math.Abs(delta.X) < 0.01f && Math.Abs(delta.Y) < 0.01f) return;
        _draggingAnnotation.Offset(delta);
        _lastDragImage = imagePoint;
        context.Document.NotifyChanged();
        context.InvalidateCanvas();
    }

    public void OnPointerUp(ToolContext context, SKPoint imagePoint, ToolModifiers modifiers)
    {
        if (_resizingRectAnnotation is IResizableRectAnnotation resizable)
        {
            var totalDelta = new SKPoint(imagePoint.X - _dragStartImage.X, imagePoint.Y - _dragStartImage.Y);
            var finalRect = ResizableRectHelper.ApplyResize(_initialResizeRect, _activeRectHandle, totalDelta);
            resizable.Rect = finalRect;

            var completedAnnotation = _resizingRectAnnotation;
            var previousRect = _initialResizeRect;
            ClearActiveStates();

            if (previousRect != finalRect)
            {
                context.CommitResizeAnnotation(completedAnnotation, previousRect, finalRect);
            }

            context.InvalidateCanvas();
            return;
        }

        if (_reshapingEndpointAnnotation is IEndpointAnnotation endpoint)
        {
            // The release position is applied once more, so the final shape matches the pointer
            // even without a preceding move.
            ApplyEndpointDrag(endpoint, imagePoint, modifiers);
            var completedAnnotation = _reshapingEndpointAnnotation;
            var initialStart = _initialEndpointStart;
            var initialEnd = _initialEndpointEnd;
            var initialControl = _initialEndpointControl;
            var finalStart = endpoint.Start;
            var finalEnd = endpoint.End;
            var finalControl = (completedAnnotation as ICurvableEndpointAnnotation)?.ControlPoint;
            ClearActiveStates();

            // A change to either endpoint or to the control point, including a control point
            // appearing or disappearing, is enough to record a reshape.
            if (initialStart != finalStart || initialEnd != finalEnd || initialControl != finalControl)
            {
                context.CommitReshapeEndpoint(completedAnnotation, initialStart, initialEnd, finalStart, finalEnd, initialControl, finalControl);
            }

            context.InvalidateCanvas();
            return;
        }

        if (_resizingTextAnnotation is TextAnnotation textAnn)
        {
            textAnn.ApplyCornerResize(_initialTextBounds, _initialTextFontSize, _activeTextCornerHandle, imagePoint);
            var initialPos = _initialTextPosition;
            var initialFontSize = _initialTextFontSize;
            var finalPos = textAnn.Position;
            var finalFontSize = textAnn.FontSize;
            ClearActiveStates();

            // The position is compared exactly, but the font size counts only when it differs by
            // 0.1 or more, so going from 14.0 to 14.05 with the same position records nothing.
            if (initialPos != finalPos || Math.Abs(initialFontSize - finalFontSize) >= 0.1f)
            {
                context.CommitResizeText(textAnn, initialPos, initialFontSize, finalPos, finalFontSize);
            }

            context.InvalidateCanvas();
            return;
        }

        if (_draggingAnnotation == null) return;
        var delta = new SKPoint(imagePoint.X - _lastDragImage.X, imagePoint.Y - _lastDragImage.Y);
        if (Math.Abs(delta.X) >= 0.01f || Math.Abs(delta.Y) >= 0.01f)
        {
            _draggingAnnotation.Offset(delta);
            _lastDragImage = imagePoint;
        }

        // The total runs from the press to the last applied point, and only a total of at least
        // 0.5 on some axis is committed: (0.3,0.4) is not.
        var totalMovedImage = new SKPoint(_lastDragImage.X - _dragStartImage.X, _lastDragImage.Y - _dragStartImage.Y);
        var movedAnnotation = _draggingAnnotation;
        _draggingAnnotation = null;
        if (Math.Abs(totalMovedImage.X) >= 0.5f || Math.Abs(totalMovedImage.Y) >= 0.5f)
        {
            context.CommitMoveAnnotation(movedAnnotation, totalMovedImage);
        }

        context.InvalidateCanvas();
    }

    public void RenderPreview(SKCanvas canvas)
    {
    }

    public void Cancel()
    {
        if (_resizingRectAnnotation is IResizableRectAnnotation resizable)
        {
            resizable.Rect = _initialResizeRect;
        }

        if (_reshapingEndpointAnnotation is IEndpointAnnotation endpoint)
        {
            endpoint.Start = _initialEndpointStart;
            endpoint.End = _initialEndpointEnd;
            if (_reshapingEndpointAnnotation is ICurvableEndpointAnnotation curvable)
            {
                curvable.ControlPoint = _initialEndpointControl;
            }
        }

        if (_resizingTextAnnotation != null)
        {
            _resizingTextAnnotation.Position = _initialTextPosition;
            _resizingTextAnnotation.FontSize = _initialTextFontSize;
        }

        // Undoes an unfinished move by offsetting back from the last applied point: a start of
        // (10,10) and a last point of (25,4) give (-15,6).
        if (_draggingAnnotation != null)
        {
            var restoreDelta = new SKPoint(_dragStartImage.X - _lastDragImage.X, _dragStartImage.Y - _lastDragImage.Y);
            _draggingAnnotation.Offset(restoreDelta);
        }

        // Restoring has to happen before this call, because it drops the targets the restores use.
        ClearActiveStates();
    }

    private void ApplyEndpointDrag(IEndpointAnnotation endpoint, SKPoint imagePoint, ToolModifiers modifiers)
    {
        var shiftHeld = modifiers.HasFlag(ToolModifiers.Shift);

        // With Shift held, a dragged endpoint is constrained against the other end's press
        // position, which stays fixed because only the active endpoint is written.
        if (_activeEndpointHandle == EndpointHandle.Start)
        {
            endpoint.Start = shiftHeld ? ArrowAnnotation.ConstrainTo45Degrees(_initialEndpointEnd, imagePoint) : imagePoint;
        }
        else if (_activeEndpointHandle == EndpointHandle.End)
        {
            endpoint.End = shiftHeld ? ArrowAnnotation.ConstrainTo45Degrees(_initialEndpointStart, imagePoint) : imagePoint;
        }
        else if (_activeEndpointHandle == EndpointHandle.Control)
        {
            if (endpoint is ICurvableEndpointAnnotation curvable)
            {
                curvable.SetCurveHandlePoint(imagePoint);
            }
        }
    }

    /// <summary>
    /// Only targets and handles are reset; the snapshots and press points remain but are
    /// overwritten when the next gesture starts.
    /// </summary>
    private void ClearActiveStates()
    {
        _draggingAnnotation = null;
        _resizingRectAnnotation = null;
        _activeRectHandle = SelectionHandle.None;
        _reshapingEndpointAnnotation = null;
        _activeEndpointHandle = EndpointHandle.None;
        _resizingTextAnnotation = null;
        _activeTextCornerHandle = SelectionHandle.None;
    }
}
