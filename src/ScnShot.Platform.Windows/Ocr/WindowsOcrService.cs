/*
 * Runs Windows OCR over a Skia bitmap. An engine is created for the user's profile languages, the
 * bitmap is cut into horizontal bands no taller than the engine's limit, and each band is
 * converted to a SoftwareBitmap and recognized in turn. All recognized lines are then joined with
 * newlines. A missing engine, an empty bitmap or a failed conversion yields an empty string.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using System.Runtime.Versioning;
using ScnShot.Core.Platform;
using SkiaSharp;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace ScnShot.Platform.Windows.Ocr;

/// <summary>
/// Text recognition through Windows.Media.Ocr in the user's profile languages.
/// </summary>
[SupportedOSPlatform("windows10.0.10240.0")]
public sealed class WindowsOcrService : IOcrService
{
    public async Task<string> RecognizeTextAsync(SKBitmap bitmap, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(bitmap);

        var engine = OcrEngine.TryCreateFromUserProfileLanguages();
        if (engine is null || bitmap.Width <= 0 || bitmap.Height <= 0)
        {
            return string.Empty;
        }

        // The engine rejects images beyond MaxImageDimension, so tall scroll captures are read in bands.
        var maxDimension = (int)OcrEngine.MaxImageDimension;
        var width = Math.Min(bitmap.Width, maxDimension);
        var lines = new List<string>();
        // With a limit of 4000 and a height of 9000, bands start at 0, 4000 and 8000, and the last
        // one is 1000 rows high. Width is clamped to the same limit.
        for (var top = 0; top < bitmap.Height; top += maxDimension)
        {
            var height = Math.Min(maxDimension, bitmap.Height - top);
            using var softwareBitmap = ToSoftwareBitmap(bitmap, top, width, height);
            if (softwareBitmap is null)
            {
                return string.Empty;
            }

            var result = await engine.RecognizeAsync(softwareBitmap).AsTask(cancellationToken);
            lines.AddRange(result.Lines.Select(line => line.Text));
        }

        return string.Join(Environment.NewLine, lines);
    }

    private static unsafe SoftwareBitmap? ToSoftwareBitmap(SKBitmap bitmap, int top, int width, int height)
    {
        var pixels = new byte[width * height * 4];
        using var pixmap = bitmap.PeekPixels();
        fixed (byte* target = pixels)
        {
            // Premul Bgra8888 matches the Bgra8 premultiplied SoftwareBitmap layout, and reading
            // from row top copies just this band.
            var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
            if (pixmap is null || !pixmap.ReadPixels(info, (IntPtr)target, width * 4, 0, top))
            {
                return null;
            }
        }

        var softwareBitmap = new SoftwareBitmap(BitmapPixelFormat.Bgra8, width, height, BitmapAlphaMode.Premultiplied);
        softwareBitmap.CopyFromBuffer(pixels.AsBuffer());
        return softwareBitmap;
    }
}
