/*
 * Holds the immutable options for framing a screenshot (on/off, padding, corner radius, shadow
 * blur and background preset) and maps each background preset to a start/end colour pair with a
 * display label.
 */
using SkiaSharp;

namespace ScnShot.Core.Model;

public sealed record BeautifySettings(
    bool IsEnabled = false,
    int Padding = 48,
    float CornerRadius = 12,
    float ShadowBlur = 24,
    BeautifyBackgroundPreset Preset = BeautifyBackgroundPreset.Ocean)
{
    /// <summary>
    /// Built from all defaults, so IsEnabled is false. Because records compare by value, any
    /// freshly built default instance equals this one.
    /// </summary>
    public static BeautifySettings None { get; } = new();

    /// <summary>
    /// Any preset value not listed falls back to the Ocean pair. Transparent returns two fully
    /// transparent colours labelled "None".
    /// </summary>
    public static (SKColor Start, SKColor End, string Label) GetPresetColors(BeautifyBackgroundPreset preset) => preset switch
    {
        BeautifyBackgroundPreset.Ocean => (new SKColor(14, 165, 233), new SKColor(99, 102, 241), "Ocean"),
        BeautifyBackgroundPreset.Sunset => (new SKColor(249, 115, 22), new SKColor(236, 72, 153), "Sunset"),
        BeautifyBackgroundPreset.Aurora => (new SKColor(16, 185, 129), new SKColor(6, 182, 212), "Aurora"),
        BeautifyBackgroundPreset.Midnight => (new SKColor(15, 23, 42), new SKColor(51, 65, 85), "Midnight"),
        BeautifyBackgroundPreset.Peach => (new SKColor(251, 146, 60), new SKColor(250, 204, 21), "Peach"),
        BeautifyBackgroundPreset.Slate => (new SKColor(203, 213, 225), new SKColor(148, 163, 184), "Slate"),
        BeautifyBackgroundPreset.CleanWhite => (SKColors.White, new SKColor(241, 245, 249), "White"),
        BeautifyBackgroundPreset.Transparent => (SKColors.Transparent, SKColors.Transparent, "None"),
        _ => (new SKColor(14, 165, 233), new SKColor(99, 102, 241), "Ocean")
    };
}
