/*
 * Abstracts clipboard writes for images and text, each reporting whether copying succeeded.
 */
using SkiaSharp;

namespace ScnShot.Core.Platform;

public interface IClipboardService
{
    bool TryCopyImage(SKImage image, byte[] pngBytes);
    bool TryCopyText(string text);
}
