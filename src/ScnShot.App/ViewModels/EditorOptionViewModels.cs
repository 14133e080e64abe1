using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using ScnShot.Core.Model;
using ScnShot.Core.Tools;
using SkiaSharp;

namespace ScnShot.App.ViewModels;

/// <summary>
/// A selectable color swatch.
/// </summary>
public sealed partial class ColorSwatchViewModel : ObservableObject
{
    public ColorSwatchViewModel(string name, SKColor skColor)
    {
        Name = name;
        SkColor = skColor;
        // The brush is built once from the swatch color and never changes afterwards.
        Brush = new SolidColorBrush(Color.FromArgb(skColor.Alpha, skColor.Red, skColor.Green, skColor.Blue));
    }

    public string Name { get; }
    public SKColor SkColor { get; }
    public IBrush Brush { get; }

    [ObservableProperty]
    private bool _isSelected;
}

/// <summary>
/// A selectable beautify background preset.
/// </summary>
public sealed partial class BeautifyPresetViewModel : ObservableObject
{
    public BeautifyPresetViewModel(BeautifyBackgroundPreset preset)
    {
        Preset = preset;
        (SKColor begin, SKColor end, string name) = BeautifySettings.GetPresetColors(preset);
        Name = name;
        // CleanWhite previews as a solid slate tile, not its own colors, so the tile stays
        // visible. Every other preset shows its begin-to-end gradient.
        Brush = preset == BeautifyBackgroundPreset.CleanWhite
            ? new SolidColorBrush(Color.FromRgb(100, 116, 139)) // subtle slate so white is visible
            : (IBrush)new LinearGradientBrush
            {
                // Diagonal gradient from the tile's top-left corner to its bottom-right corner.
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops = new GradientStops
                {
                    new GradientStop(Color.FromArgb(begin.Alpha, begin.Red, begin.Green, begin.Blue), 0),
                    new GradientStop(Color.FromArgb(end.Alpha, end.Red, end.Green, end.Blue), 1)
                }
            };
    }

    public BeautifyBackgroundPreset Preset { get; }
    public string Name { get; }
    public IBrush Brush { get; }

    [ObservableProperty]
    private bool _isSelected;
}

/// <summary>
/// A selectable stroke width.
/// </summary>
public sealed partial class StrokeWidthViewModel : ObservableObject
{
    public StrokeWidthViewModel(string label, float width)
    {
        Label = label;
        Width = width;
    }

    public string Label { get; }
    public float Width { get; }

    [ObservableProperty]
    private bool _isSelected;
}

/// <summary>
/// A selectable tool choice (icon tile) in the Draw and Shapes flyouts of the toolbar.
/// </summary>
public sealed partial class ShapeOptionViewModel : ObservableObject
{
    /// <summary>
    /// isClosedFillable decides whether the tile can show a filled preview. isCallout is only
    /// stored.
    /// </summary>
    public ShapeOptionViewModel(ToolType toolType, string name, string tooltip, Geometry iconGeometry, bool isClosedFillable, bool isCallout = false)
    {
        ToolType = toolType;
        Name = name;
        Tooltip = tooltip;
        IconGeometry = iconGeometry;
        IsClosedFillable = isClosedFillable;
        IsCallout = isCallout;
    }

    public ToolType ToolType { get; }
    public string Name { get; }
    public string Tooltip { get; }
    public Geometry IconGeometry { get; }
    /// <summary>True for closed shapes that respect the Line/Fill style selector (all basic shapes and Speech Bubble).</summary>
    public bool IsClosedFillable { get; }
    /// <summary>True for the callout-group entries (Speech Bubble, Checkmark, Cross, Curly Brace).</summary>
    public bool IsCallout { get; }

    [ObservableProperty]
    private bool _isSelected;

    /// <summary>Live preview flag for the shape thumbnail: drives the Line/Fill fill swap.</summary>
    [ObservableProperty]
    private bool _showFilledPreview;
}
