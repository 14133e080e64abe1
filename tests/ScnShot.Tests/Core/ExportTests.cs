/*
 * Checks ImageExporter: encoding a document to PNG, JPEG or WebP, mapping file paths to formats,
 * and building file names from templates. Encoded bytes are verified two ways. The test checks
 * their leading container signature, then decodes them with SKCodec to read back format and size.
 */
using ScnShot.Core.Export;
using ScnShot.Core.Model;
using SkiaSharp;
using Xunit;

namespace ScnShot.Tests.Core;

public class ExportTests
{
    [Theory]
    [InlineData(ExportFormat.Png, SKEncodedImageFormat.Png)]
    [InlineData(ExportFormat.Jpeg, SKEncodedImageFormat.Jpeg)]
    [InlineData(ExportFormat.Webp, SKEncodedImageFormat.Webp)]
    public void Encode_writes_the_requested_format_at_document_size(ExportFormat format, SKEncodedImageFormat expected)
    {
        using var doc = Pixels.SolidDocument(64, 48, SKColors.SteelBlue);

        var bytes = ImageExporter.Encode(doc, format);

        // Each format is recognised by fixed leading signature bytes. WebP is a RIFF container, so
        // its WEBP tag is checked at offset 8, after the RIFF tag and 4-byte size field.
        var magicOk = format switch
        {
            ExportFormat.Png => bytes.AsSpan(0, 4).SequenceEqual(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }),
            ExportFormat.Jpeg => bytes.AsSpan(0, 3).SequenceEqual(new byte[] { 0xFF, 0xD8, 0xFF }),
            _ => bytes.AsSpan(0, 4).SequenceEqual("RIFF"u8) && bytes.AsSpan(8, 4).SequenceEqual("WEBP"u8),
        };
        Assert.True(magicOk, $"wrong magic bytes for {format}");
        using var codec = SKCodec.Create(new SKMemoryStream(bytes));
        Assert.Equal(expected, codec.EncodedFormat);
        Assert.Equal((64, 48), (codec.Info.Width, codec.Info.Height));
    }

    [Fact]
    public void Png_export_contains_the_annotations()
    {
        using var doc = Pixels.SolidDocument(60, 60, SKColors.White);
        // A filled red rect covers (10,10)-(50,50), so decoded pixel (30,30) must be red, showing
        // annotations are drawn into the export, while (2,2) stays white.
        doc.AddAnnotation(new RectangleAnnotation(new SKRect(10, 10, 50, 50), new StrokeStyle(SKColors.Red, 2f, IsFilled: true)));

        using var decoded = SKBitmap.Decode(ImageExporter.Encode(doc, ExportFormat.Png));

        Assert.Equal(SKColors.Red, decoded.GetPixel(30, 30));
        Assert.Equal(SKColors.White, decoded.GetPixel(2, 2));
    }

    [Fact]
    public void Jpeg_export_puts_transparent_areas_on_white()
    {
        using var doc = Pixels.SolidDocument(32, 32, SKColors.Transparent);

        // JPEG has no alpha, so a fully transparent document must come out near white; quality 100
        // keeps compression error small, and the check allows a tolerance instead of exact
        // equality.
        using var decoded = SKBitmap.Decode(ImageExporter.Encode(doc, ExportFormat.Jpeg, 100));

        var pixel = decoded.GetPixel(16, 16);
        Assert.True(pixel.Red > 245 && pixel.Green > 245 && pixel.Blue > 245, $"expected white, got {pixel}");
    }

    [Theory]
    [InlineData("C:/shots/a.JPG", ExportFormat.Jpeg)]
    [InlineData("a.jpeg", ExportFormat.Jpeg)]
    [InlineData("a.webp", ExportFormat.Webp)]
    [InlineData("a.png", ExportFormat.Png)]
    [InlineData("a.bmp", ExportFormat.Webp)]
    [InlineData(null, ExportFormat.Webp)]
    public void DetectFormatFromPath_maps_extension_or_falls_back(string? path, ExportFormat expected)
    {
        // Extensions match regardless of case, and both jpg and jpeg map to JPEG; an unknown
        // extension such as bmp, or a null path, gives the fallback.
        Assert.Equal(expected, ImageExporter.DetectFormatFromPath(path, fallback: ExportFormat.Webp));
    }

    /// <summary>
    /// The cases show that tokens match regardless of case and a slash becomes an underscore. A
    /// name ending in the format's extension is kept, while a different extension gets the right
    /// one appended. A blank template yields a default name built from the time.
    /// </summary>
    [Theory]
    [InlineData("{date}_{time}_{w}x{h}", ExportFormat.Png, "2024-03-05_14-07-09_640x480.png")]
    [InlineData("shot/{W}", ExportFormat.Jpeg, "shot_640.jpg")]
    [InlineData("final.PNG", ExportFormat.Png, "final.PNG")]
    [InlineData("final.png", ExportFormat.Webp, "final.png.webp")]
    [InlineData("   ", ExportFormat.Webp, "ScnShot_2024-03-05_14-07-09.webp")]
    public void GenerateFileName_fills_tokens_and_fixes_name(string template, ExportFormat format, string expected)
    {
        // A fixed local time makes the date and time tokens deterministic.
        var localTime = new DateTimeOffset(new DateTime(2024, 3, 5, 14, 7, 9, DateTimeKind.Local));

        Assert.Equal(expected, ImageExporter.GenerateFileName(template, format, 640, 480, localTime));
    }
}
