/*
 * Lists the image encodings that an export can be written in.
 */
using SkiaSharp;

namespace ScnShot.Core.Export;

public enum ExportFormat
{
    Png,
    Jpeg,
    Webp,
}
