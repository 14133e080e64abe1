/*
 * Holds the zoom and pan that map image coordinates to view coordinates through a scale followed
 * by a translation. Fit and reset methods set both values together, ZoomAtPoint keeps a chosen
 * view point fixed while changing the zoom, and PanBy only shifts. ViewToImage and ImageToView
 * convert points with the current matrix and its inverse.
 */
using SkiaSharp;

namespace ScnShot.Core.Rendering;

public sealed class ViewportTransform
{
    public const float MinZoom = 0.1f;
    public const float MaxZoom = 8f;

    public float Zoom { get; private set; } = 1f;
    public SKPoint Pan { get; private set; } = SKPoint.Empty;

    /// <summary>
    /// A view point equals the image point times Zoom, plus Pan.
    /// </summary>
    public SKMatrix Matrix => SKMatrix.CreateScaleTranslation(Zoom, Zoom, Pan.X, Pan.Y);

    /// <summary>
    /// Non-positive sizes reset to 100% with no pan.
    /// </summary>
    public void FitToViewport(float imageWidth, float imageHeight, float viewportWidth, float viewportHeight, float padding = 24f)
    {
        if (imageWidth <= 0 || imageHeight <= 0 || viewportWidth <= 0 || viewportHeight <= 0)
        {
            Zoom = 1f;
            Pan = SKPoint.Empty;
            return;
        }

        // Each available dimension is at least 16, even when the padding is larger than the
        // viewport.
        var availableWidth = MathF.Max(16f, viewportWidth - padding * 2f);
        var availableHeight = MathF.Max(16f, viewportHeight - padding * 2f);
        var fitWidth = availableWidth / imageWidth;
        var fitHeight = availableHeight / imageHeight;
        // The zoom is capped at 1, so small images are never enlarged. For example, a 2000x1000
        // image in a 1048x648 view with padding 24 leaves 1000x600, so fitW is 0.5 and fitH is
        // 0.6, giving a zoom of 0.5 and a pan of (24,74).
        Zoom = Math.Clamp(MathF.Min(1f, MathF.Min(fitWidth, fitHeight)), MinZoom, MaxZoom);

        var renderedWidth = imageWidth * Zoom;
        var renderedHeight = imageHeight * Zoom;
        Pan = new SKPoint(
            (viewportWidth - renderedWidth) * 0.5f,
            (viewportHeight - renderedHeight) * 0.5f);
    }

    /// <summary>
    /// Centres the image at 1:1. The pan goes negative when the image is larger than the view.
    /// </summary>
    public void ResetZoom100(float imageWidth, float imageHeight, float viewportWidth, float viewportHeight)
    {
        Zoom = 1f;
        Pan = new SKPoint(
            (viewportWidth - imageWidth) * 0.5f,
            (viewportHeight - imageHeight) * 0.5f);
    }

    public void ZoomAtPoint(float factor, SKPoint viewAnchor)
    {
        // The anchor's image point is found under the old zoom, then the pan is solved so that
        // point maps back to the same view position. For example, zooming by 2 at (100,100) from
        // zoom 1 and pan 0 gives a zoom of 2 and a pan of (-100,-100).
        var anchorInImage = ViewToImage(viewAnchor);
        Zoom = Math.Clamp(Zoom * factor, MinZoom, MaxZoom);
        Pan = new SKPoint(
            viewAnchor.X - anchorInImage.X * Zoom,
            viewAnchor.Y - anchorInImage.Y * Zoom);
    }

    public void PanBy(SKPoint viewDelta)
    {
        Pan = new SKPoint(Pan.X + viewDelta.X, Pan.Y + viewDelta.Y);
    }

    public SKPoint ViewToImage(SKPoint viewPoint)
    {
        if (Matrix.TryInvert(out var invertedMatrix))
        {
            return invertedMatrix.MapPoint(viewPoint);
        }

        // If the matrix cannot be inverted, the view point is returned unchanged.
        return viewPoint;
    }

    public SKPoint ImageToView(SKPoint imagePoint)
    {
        return Matrix.MapPoint(imagePoint);
    }
}
