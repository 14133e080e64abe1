/*
 * Turns a capture document or an already rendered SkiaSharp image into PNG, JPEG or WebP bytes,
 * and supplies the file-name helpers used when saving them. Documents are flattened by
 * DocumentRenderer and then passed to the image overload, which picks encoder settings per format.
 * DetectFormatFromPath and GetExtension map between file extensions and ExportFormat, and
 * GenerateFileName builds a sanitized name that ends in the extension GetExtension gives.
 */
using SkiaSharp;
using ScnShot.Core.Model;
using ScnShot.Core.Rendering;

namespace ScnShot.Core.Export;

public static class ImageExporter
{
    public static byte[] Encode(CaptureDocument document, ExportFormat format, int quality = 92)
    {
        ArgumentNullException.ThrowIfNull(document);

        // The flattened image is disposed once encoding returns, so only the byte array leaves
        // this method.
        using var rendered = DocumentRenderer.Flatten(document);
        return Encode(rendered, format, quality);
    }

    public static byte[] Encode(SKImage image, ExportFormat format, int quality = 92)
    {
        ArgumentNullException.ThrowIfNull(image);

        // Keeps quality within 10 to 100, so 5 becomes 10 and 150 becomes 100.
        var clampedQuality = Math.Clamp(quality, 10, 100);
        if (format == ExportFormat.Jpeg)
        {
            // JPEG has no alpha channel, so the image is drawn over a white, opaque surface of the
            // same size and transparent pixels come out white.
            using var opaqueSurface = SKSurface.Create(new SKImageInfo(image.Width, image.Height, SKColorType.Bgra8888, SKAlphaType.Opaque));
            opaqueSurface.Canvas.Clear(SKColors.White);
            opaqueSurface.Canvas.DrawImage(image, new SKRect(0, 0, image.Width, image.Height), SKSamplingOptions.Default);
            using var opaqueImage = opaqueSurface.Snapshot();
            using var jpegData = opaqueImage.Encode(SKEncodedImageFormat.Jpeg, clampedQuality);
            return jpegData.ToArray();
        }

        // Any format other than Jpeg and Webp is encoded as PNG, which is always given quality
        // 100, while WebP uses the clamped value.
        var encodedFormat = format == ExportFormat.Webp ? SKEncodedImageFormat.Webp : SKEncodedImageFormat.Png;
        var encodedQuality = format == ExportFormat.Png ? 100 : clampedQuality;

        using var data = image.Encode(encodedFormat, encodedQuality);

        return data.ToArray();
    }

    public static ExportFormat DetectFormatFromPath(string? filePath, ExportFormat fallback = ExportFormat.Png)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return fallback;
        }

        // Lower-casing makes the match case-insensitive, so "Shot.JPEG" gives Jpeg, while a
        // missing or unknown extension gives the fallback.
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        return ext switch
        {
            ".jpg" or ".jpeg" => ExportFormat.Jpeg,
            ".webp" => ExportFormat.Webp,
            ".png" => ExportFormat.Png,
            _ => fallback
        };
    }

    public static string GetExtension(ExportFormat format)
    {
        return format switch
        {
            ExportFormat.Jpeg => ".jpg",
            ExportFormat.Webp => ".webp",
            _ => ".png"
        };
    }

    public static string GenerateFileName(
        string? template,
        ExportFormat format,
        int width,
        int height,
        DateTimeOffset? timestamp = null)
    {
        var now = timestamp ?? DateTimeOffset.Now;
        // Placeholders are filled from the timestamp converted to local clock time, not from its
        // own offset.
        var local = now.LocalDateTime;

        var name = string.IsNullOrWhiteSpace(template)
            ? "ScnShot_{date}_{time}"
            : template.Trim();

        // Tokens are replaced case-insensitively, so "Shot_{W}x{h}" with 1920 by 1080 becomes
        // "Shot_1920x1080", and date and time use dashes rather than colons.
        name = name
            .Replace("{date}", local.ToString("yyyy-MM-dd"), StringComparison.OrdinalIgnoreCase)
            .Replace("{time}", local.ToString("HH-mm-ss"), StringComparison.OrdinalIgnoreCase)
            .Replace("{w}", width.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{h}", height.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);

        // Runs after substitution, so any character that is invalid in a file name becomes an
        // underscore, wherever it came from.
        foreach (var ch in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(ch, '_');
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            name = $"ScnShot_{local:yyyy-MM-dd_HH-mm-ss}";
        }

        var expectedExtension = GetExtension(format);
        // Appends only when the name does not already end in the right extension, so "a.png" stays
        // as is, while "a.jpg" with Png becomes "a.jpg.png".
        if (!name.EndsWith(expectedExtension, StringComparison.OrdinalIgnoreCase))
        {
            name += expectedExtension;
        }

        return name;
    }
}
