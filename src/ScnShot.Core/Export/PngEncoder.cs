/*
 * Produces PNG output only: documents are flattened by DocumentRenderer and encoded at quality
 * 100, then returned as bytes or written to a caller's stream, and a null encoder result becomes
 * an InvalidOperationException.
 */
using SkiaSharp;
using ScnShot.Core.Model;
using ScnShot.Core.Rendering;

namespace ScnShot.Core.Export;

public static class PngEncoder
{
    public static string GenerateDefaultFileName(DateTimeOffset? timestamp = null)
    {
        var t = timestamp ?? DateTimeOffset.Now;
        // Formats the timestamp in its own offset with invariant culture, so a time of 14:05:09
        // gives a name ending "_14-05-09.png".
        return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"ScnShot_{t:yyyy-MM-dd_HH-mm-ss}.png");
    }

    public static byte[] Encode(CaptureDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        using var rendered = DocumentRenderer.Flatten(document);
        return Encode(rendered);
    }

    public static byte[] Encode(SKImage image)
    {
        ArgumentNullException.ThrowIfNull(image);

        using var data = image.Encode(SKEncodedImageFormat.Png, 100)
            ?? throw new InvalidOperationException("Failed to encode SKImage to PNG.");

        return data.ToArray();
    }

    public static void EncodeToStream(CaptureDocument document, Stream destination)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(destination);

        using var rendered = DocumentRenderer.Flatten(document);
        using var data = rendered.Encode(SKEncodedImageFormat.Png, 100)
            ?? throw new InvalidOperationException("Failed to encode SKImage to PNG.");

        // The destination stream is written to but not disposed here, so the caller keeps
        // ownership of it.
        data.SaveTo(destination);
    }
}
