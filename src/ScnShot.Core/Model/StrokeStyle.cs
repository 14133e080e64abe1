using System;
using System.Collections.Generic;
using SkiaSharp;

namespace ScnShot.Core.Model;

/// <summary>Pen/stroke settings shared by drawing tools and selected annotations.</summary>
public readonly record struct StrokeStyle(
    SKColor Color,
    float StrokeWidth = 3.5f,
    float FontSize = 20f,
    bool IsFilled = false,
    StrokeDashStyle DashStyle = StrokeDashStyle.Solid)
{
    /// <summary>
    /// Matches the first palette color and the 3.5 width preset.
    /// </summary>
    public static StrokeStyle Default => new(new SKColor(239, 68, 68), 3.5f, 20f, false, StrokeDashStyle.Solid);

    /// <summary>Curated quick-pick colors.</summary>
    public static IReadOnlyList<SKColor> Palette { get; } = new[]
    {
        new SKColor(239, 68, 68),
        new SKColor(249, 115, 22),
        new SKColor(234, 179, 8),
        new SKColor(34, 197, 94),
        new SKColor(14, 165, 233),
        new SKColor(168, 85, 247),
        new SKColor(255, 255, 255),
        new SKColor(15, 23, 42),
    };

    /// <summary>Discrete stroke-width presets.</summary>
    public static IReadOnlyList<float> StrokeWidths { get; } = new[] { 2f, 3.5f, 6f, 10f };

    /// <summary>
    /// Builds a Skia path effect for dash rendering.
    /// Dash intervals are intentionally scaled with stroke width so patterns remain readable on large captures.
    /// </summary>
    public static SKPathEffect? CreateDashPathEffect(StrokeDashStyle dashStyle, float strokeWidth)
    {
        // Widths below 1 still get dash sizes computed as for width 1.
        var width = MathF.Max(1f, strokeWidth);
        // Solid gives null, meaning no path effect. With the round caps the paints use, Dotted's
        // short dashes render as dots. For example, width 3.5 gives Dashed 10.5 on and 7 off, and
        // Dotted 1 on and 7.7 off.
        return dashStyle switch
        {
            StrokeDashStyle.Dashed => SKPathEffect.CreateDash(new[] { MathF.Max(8f, width * 3f), MathF.Max(6f, width * 2f) }, 0f),
            StrokeDashStyle.Dotted => SKPathEffect.CreateDash(new[] { MathF.Max(1f, width * 0.25f), MathF.Max(6f, width * 2.2f) }, 0f),
            _ => null
        };
    }
}
