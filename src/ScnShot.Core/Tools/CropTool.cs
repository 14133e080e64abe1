/*
 * Keeps a pending crop rectangle in whole image pixels that the user draws, moves or resizes by
 * handles, and exposes it through HasPendingCrop and PendingCropRect for the shell to apply.
 * Pointer down either grabs a handle or the interior of the existing rectangle, or starts a new
 * one at the rounded, clamped press point. Move and up rebuild the rectangle from the drag start
 * and the initial rectangle, and up discards it when it fails the minimum size check. StateChanged
 * fires on each change, and RenderPreview dims the outside and draws guides, handles and a size
 * badge.
 */
using System;
using ScnShot.Core.Capturing;
using ScnShot.Core.Model;
using SkiaSharp;

namespace ScnShot.Core.Tools;

/// <summary>
/// Resizes the whole capture rather than adding an annotation:
/// Enter/toolbar Apply crops the document bitmap, Escape/switching tools discards.
/// </summary>
public sealed class CropTool : ITool
{
    /// <summary>
    /// Created once and shared by every render; the ?? falls back to the default typeface when the
    /// lookup returns null.
    /// </summary>
    private static readonly SKTypeface BadgeTypeface =
        SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold) ?? SKTypeface.Default;

    private enum CropDragMode
    {
        None,
        CreatingNew,
        AdjustingHandle
    }

    /// <summary>
    /// None means no drag is in progress, so move and up return early; down sets it and up always
    /// resets it.
    /// </summary>
    private CropDragMode _dragMode;
    private SelectionHandle _activeHandle;
    /// <summary>
    /// Press point in rounded pixels, the origin for every delta of the drag; for a new rectangle
    /// it is also clamped to 0..width and 0..height.
    /// </summary>
    private SKPointI _dragStartImage;
    private SKRectI _dragInitialRect;
    /// <summary>
    /// Document size cached on each pointer event. RenderPreview gets no context, so it uses these
    /// last-seen values for the scrim and badge bounds.
    /// </summary>
    private int _docWidth;
    private int _docHeight;

    /// <summary>
    /// Raised when the pending crop rectangle changes (creation/commit) or is cleared,
    /// so the shell can refresh its Apply/Cancel affordances.
    /// </summary>
    public event Action? StateChanged;

    public ToolType Kind => ToolType.Crop;
    public bool HasPendingCrop { get; private set; }
    public SKRectI PendingCropRect { get; private set; }

    /// <summary>
    /// Handles are checked before the interior, so a press on a handle, which also lies on the
    /// rectangle, resizes rather than moves. Returns None whenever no crop is pending.
    /// </summary>
    public SelectionHandle HitTestHandle(SKPoint imagePoint, float tolerance = 8f)
    {
        if (!HasPendingCrop)
        {
            return SelectionHandle.None;
        }

        // Converts the integer rectangle to float coordinates for the shared float hit-test
        // helper.
        var regionRect = new SKRect(
            PendingCropRect.Left,
            PendingCropRect.Top,
            PendingCropRect.Right,
            PendingCropRect.Bottom);
            
        var handle = ResizableRectHelper.HitTestHandle(regionRect, imagePoint, tolerance);
        if (handle != SelectionHandle.None)
        {
            return handle;
        }
        
        // Check if inside rectangle for moving
        if (regionRect.Contains(imagePoint.X, imagePoint.Y))
        {
            return SelectionHandle.Move;
        }

        return SelectionHandle.None;
    }

    public void OnPointerDown(ToolContext context, SKPoint imagePoint, ToolModifiers modifiers)
    {
        _docWidth = context.Document.Width;
        _docHeight = context.Document.Height;
        // Defensive: tools are only pointer-activated, but clear any stale annotation selection.
        context.Document.SelectedAnnotation = null;

        // MathF.Round rounds halves to even, so 12.5 becomes 12 and 13.5 becomes 14; all drag math
        // then works in whole pixels.
        var pixelX = (int)MathF.Round(imagePoint.X);
        var pixelY = (int)MathF.Round(imagePoint.Y);

        // Only an existing crop can be grabbed; a press that hits neither a handle nor the
        // interior replaces it with a new one.
        if (HasPendingCrop)
        {
            var handle = HitTestHandle(imagePoint);
            if (handle != SelectionHandle.None)
            {
                _dragMode = CropDragMode.AdjustingHandle;
                _activeHandle = handle;
                _dragStartImage = new SKPointI(pixelX, pixelY);
                _dragInitialRect = PendingCropRect;

                context.InvalidateCanvas();
                return;
            }
        }

        // A new rectangle must start inside the image. Clamping to width rather than width - 1
        // allows a start on the right or bottom edge, since these are edge coordinates. Example:
        // on an 800 px wide image, x = -5 becomes 0 and x = 900 becomes 800.
        _dragStartImage = new SKPointI(
            Math.Clamp(pixelX, 0, _docWidth),
            Math.Clamp(pixelY, 0, _docHeight));

        // A zero-size rectangle marks the crop as pending at once, so the shell can react before
        // the first move.
        PendingCropRect = new SKRectI(_dragStartImage.X, _dragStartImage.Y, _dragStartImage.X, _dragStartImage.Y);
        HasPendingCrop = true;
        _dragMode = CropDragMode.CreatingNew;
        _activeHandle = SelectionHandle.None;

        StateChanged?.Invoke();
        context.InvalidateCanvas();
    }

    public void OnPointerMove(ToolContext context, SKPoint imagePoint, ToolModifiers modifiers)
    {
        if (_dragMode == CropDragMode.None)
        {
            return;
        }

        _docWidth = context.Document.Width;
        _docHeight = context.Document.Height;

        var pixelX = (int)MathF.Round(imagePoint.X);
        var pixelY = (int)MathF.Round(imagePoint.Y);

        if (_dragMode == CropDragMode.CreatingNew)
        {
            // Each move rebuilds from the fixed start point and the current point instead of
            // updating the previous result.
            PendingCropRect = SelectionGeometry.NormalizeAndClamp(_dragStartImage, new SKPointI(pixelX, pixelY), _docWidth, _docHeight);
        }
        else if (_dragMode == CropDragMode.AdjustingHandle)
        {
            // Deltas are measured from the press point and applied to _dragInitialRect, not to the
            // latest rectangle, so the result depends only on where the pointer is now.
            var deltaX = pixelX - _dragStartImage.X;
            var deltaY = pixelY - _dragStartImage.Y;
            
            PendingCropRect = DragActiveHandle(deltaX, deltaY);
        }

        StateChanged?.Invoke();
        context.InvalidateCanvas();
    }

    public void OnPointerUp(ToolContext context, SKPoint imagePoint, ToolModifiers modifiers)
    {
        if (_dragMode == CropDragMode.None)
        {
            return;
        }

        _docWidth = context.Document.Width;
        _docHeight = context.Document.Height;

        var pixelX = (int)MathF.Round(imagePoint.X);
        var pixelY = (int)MathF.Round(imagePoint.Y);

        if (_dragMode == CropDragMode.CreatingNew)
        {
            // Up repeats the move calculation with the release point, so a release without any
            // preceding move still yields the right rectangle.
            PendingCropRect = SelectionGeometry.NormalizeAndClamp(_dragStartImage, new SKPointI(pixelX, pixelY), _docWidth, _docHeight);
        }
        else if (_dragMode == CropDragMode.AdjustingHandle)
        {
            var deltaX = pixelX - _dragStartImage.X;
            var deltaY = pixelY - _dragStartImage.Y;

            PendingCropRect = DragActiveHandle(deltaX, deltaY);
        }

        _dragMode = CropDragMode.None;
        _activeHandle = SelectionHandle.None;
        
        // A crop that fails the minimum size check is dropped entirely, leaving no pending crop;
        // StateChanged fires in both cases.
        if (!SelectionGeometry.MeetsMinimumSize(PendingCropRect))
        {
            HasPendingCrop = false;
            PendingCropRect = default;
        }

        StateChanged?.Invoke();
        context.InvalidateCanvas();
    }

    /// <summary>
    /// Edge and corner handles may reach outside the image to enlarge the canvas; a rectangle that
    /// already enlarges it moves freely, one inside the image stays inside it.
    /// </summary>
    private SKRectI DragActiveHandle(int deltaX, int deltaY)
    {
        // Edge and corner handles use the canvas-resize variant, which gets no document size,
        // which is what lets them reach outside the image.
        if (_activeHandle != SelectionHandle.Move)
        {
            return SelectionGeometry.ApplyCanvasResizeHandleDrag(_dragInitialRect, _activeHandle, deltaX, deltaY);
        }

        // Example of the free move: an initial rectangle at left -20, top 10, size 60 by 30
        // dragged by (5, 3) becomes left -15, top 13, still 60 by 30.
        return SelectionGeometry.IsInsideImage(_dragInitialRect, _docWidth, _docHeight)
            ? SelectionGeometry.ApplyHandleDrag(_dragInitialRect, _activeHandle, deltaX, deltaY, _docWidth, _docHeight)
            : SKRectI.Create(_dragInitialRect.Left + deltaX, _dragInitialRect.Top + deltaY, _dragInitialRect.Width, _dragInitialRect.Height);
    }

    public void RenderPreview(SKCanvas canvas)
    {
        // Nothing is drawn for an empty or inverted rectangle, which also covers the zero-size
        // state between press and first move.
        if (!HasPendingCrop || PendingCropRect.Width <= 0 || PendingCropRect.Height <= 0)
        {
            return;
        }

        var rect = new SKRect(
            PendingCropRect.Left,
            PendingCropRect.Top,
            PendingCropRect.Right,
            PendingCropRect.Bottom);

        // 1. Darken everything outside the crop region
        using (var scrimPaint = new SKPaint
        {
            Color = new SKColor(0, 0, 0, 140),
            Style = SKPaintStyle.Fill
        })
        {
            // Top and bottom bands span the full width while the left and right bands only span
            // the crop's rows, so corners are not darkened twice. A band whose crop side is at or
            // past the image edge is skipped.
            if (rect.Top > 0)
            {
                canvas.DrawRect(new SKRect(0, 0, _docWidth, rect.Top), scrimPaint);
            }
            if (rect.Bottom < _docHeight)
            {
                canvas.DrawRect(new SKRect(0, rect.Bottom, _docWidth, _docHeight), scrimPaint);
            }
            if (rect.Left > 0)
            {
                canvas.DrawRect(new SKRect(0, rect.Top, rect.Left, rect.Bottom), scrimPaint);
            }
            if (rect.Right < _docWidth)
            {
                canvas.DrawRect(new SKRect(rect.Right, rect.Top, _docWidth, rect.Bottom), scrimPaint);
            }
        }

        // 2. Dashed rule-of-thirds guide lines (1px)
        using (var dashEffect = SKPathEffect.CreateDash(new[] { 4f, 4f }, 0))
        using (var gridPaint = new SKPaint
        {
            Color = new SKColor(255, 255, 255, 110),
            StrokeWidth = 1,
            Style = SKPaintStyle.Stroke,
            PathEffect = dashEffect,
            IsAntialias = true
        })
        {
            // Example: a 300 by 90 crop gets vertical lines at Left + 100 and Left + 200 and
            // horizontal lines at Top + 30 and Top + 60.
            var thirdX = rect.Width / 3f;
            var thirdY = rect.Height / 3f;

            // Vertical thirds
            canvas.DrawLine(rect.Left + thirdX, rect.Top, rect.Left + thirdX, rect.Bottom, gridPaint);
            canvas.DrawLine(rect.Left + thirdX * 2f, rect.Top, rect.Left + thirdX * 2f, rect.Bottom, gridPaint);

            // Horizontal thirds
            canvas.DrawLine(rect.Left, rect.Top + thirdY, rect.Right, rect.Top + thirdY, gridPaint);
            canvas.DrawLine(rect.Left, rect.Top + thirdY * 2f, rect.Right, rect.Top + thirdY * 2f, gridPaint);
        }

        // Draw main selection border rectangle
        using (var borderPaint = new SKPaint
        {
            Color = new SKColor(14, 165, 233), // sky blue selection outline
            StrokeWidth = 2,
            Style = SKPaintStyle.Stroke,
            IsAntialias = true
        })
        {
            canvas.DrawRect(rect, borderPaint);
        }

        // Draw 8 resize handles
        using (var handleFill = new SKPaint { Color = SKColors.White, Style = SKPaintStyle.Fill, IsAntialias = true })
        using (var handleStroke = new SKPaint
        {
            Color = new SKColor(14, 165, 233), // sky blue selection outline
            StrokeWidth = 1.5f,
            Style = SKPaintStyle.Stroke,
            IsAntialias = true
        })
        {
            // Clockwise from the top-left corner, alternating corners and edge midpoints.
            // stackalloc keeps these per-frame points off the heap.
            Span<SKPoint> handlePoints = stackalloc SKPoint[8]
            {
                new SKPoint(rect.Left, rect.Top),
                new SKPoint(rect.MidX, rect.Top),
                new SKPoint(rect.Right, rect.Top),
                new SKPoint(rect.Right, rect.MidY),
                new SKPoint(rect.Right, rect.Bottom),
                new SKPoint(rect.MidX, rect.Bottom),
                new SKPoint(rect.Left, rect.Bottom),
                new SKPoint(rect.Left, rect.MidY)
            };

            foreach (var point in handlePoints)
            {
                // Each handle is a 9 px square centered on its point, filled white and then
                // outlined.
                var handleRect = new SKRect(
                    point.X - 4.5f,
                    point.Y - 4.5f,
                    point.X + 4.5f,
                    point.Y + 4.5f);
                canvas.DrawRect(handleRect, handleFill);
                canvas.DrawRect(handleRect, handleStroke);
            }
        }

        // 3. "W × H px" badge above the top-left corner of the crop region
        var label = $"{PendingCropRect.Width} × {PendingCropRect.Height} px · Enter to apply · Esc to cancel";
        using var font = new SKFont(BadgeTypeface, 12.5f);
        // The extra 16 px gives 8 px of padding on each side, matching the text start at pillX +
        // 8.
        var textWidth = font.MeasureText(label) + 16f;
        const float pillHeight = 24f;
        
        // Math.Max keeps the upper bound at least 4, so Clamp never gets a maximum below its
        // minimum, which would throw. Example: image width 800, text width 200 and crop left 780
        // give pillX 596.
        var pillX = Math.Clamp(rect.Left, 4f, Math.Max(4f, _docWidth - textWidth - 4f));
        // The pill sits 6 px above the crop top. Example: a top of 10 gives 10 - 24 - 6 = -20,
        // under 4, so the badge moves inside the crop to y = 16.
        var pillY = rect.Top - pillHeight - 6f;
        
        // Anchor it below the crop region if the top bound is clipped by canvas boundary
        if (pillY < 4f)
        {
            pillY = rect.Top + 6f;
        }

        var badgeRect = new SKRect(pillX, pillY, pillX + textWidth, pillY + pillHeight);

        using var badgeBackground = new SKPaint
        {
            Color = new SKColor(15, 23, 42, 225),
            Style = SKPaintStyle.Fill,
            IsAntialias = true
        };
        using var badgeBorder = new SKPaint
        {
            Color = new SKColor(56, 189, 248, 190),
            StrokeWidth = 1,
            Style = SKPaintStyle.Stroke,
            IsAntialias = true
        };
        using var badgeText = new SKPaint { Color = SKColors.White, IsAntialias = true };

        canvas.DrawRoundRect(badgeRect, 4, 4, badgeBackground);
        canvas.DrawRoundRect(badgeRect, 4, 4, badgeBorder);

        // Baseline sits just above the bottom of the pill
        canvas.DrawText(
            label,
            pillX + 8f,
            pillY + pillHeight - 5f - 2f,
            SKTextAlign.Left,
            font,
            badgeText);
    }

    public void Cancel()
    {
        _dragMode = CropDragMode.None;
        _activeHandle = SelectionHandle.None;

        // StateChanged is only raised when a pending crop is actually cleared, so cancelling with
        // nothing pending causes no shell update.
        if (HasPendingCrop)
        {
            HasPendingCrop = false;
            PendingCropRect = default;
            StateChanged?.Invoke();
        }
    }
}
