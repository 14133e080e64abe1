/*
 * Asynchronously turns a bitmap's pixels into recognized text, with optional cancellation.
 */
using SkiaSharp;

namespace ScnShot.Core.Platform;

public interface IOcrService
{
    Task<string> RecognizeTextAsync(SKBitmap bitmap, CancellationToken cancellationToken = default);
}
