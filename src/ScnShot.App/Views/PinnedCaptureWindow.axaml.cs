/*
 * Shows a captured SKImage in a small window sized to fit within 760×520 and lets the user move,
 * zoom, fade, copy or close it. The constructor encodes the image once to PNG; those bytes feed
 * both the displayed Avalonia bitmap and later clipboard copies. Pointer enter and exit show or
 * hide the hover bar and info pill, and wheel or copy actions write their status into the pill.
 * Zoom always works from the base size fixed in the constructor, so repeated zooming does not
 * compound rounding. The bitmap is disposed when the window closes.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using ScnShot.Core.Platform;
using SkiaSharp;

namespace ScnShot.App.Views;

// Borderless always-on-top window displaying a captured region. Drag to move,
// Ctrl+wheel to resize, wheel for opacity, Esc to close.
public partial class PinnedCaptureWindow : Window
{
    /// <summary>
    /// PNG bytes of the capture, kept for copying; they stay empty when the parameterless
    /// constructor is used, so copying then does nothing.
    /// </summary>
    private readonly byte[] _pngBytes = Array.Empty<byte>();
    private readonly IClipboardService? _clipboardService;
    private readonly Action? _onOpenInEditorRequested;
    private readonly double _baseWidth;
    private readonly double _baseHeight;
    private Bitmap? _avaloniaBitmap;
    private Border? _hoverBar;
    private Border? _infoPill;
    private TextBlock? _infoText;
    private Image? _pinnedImage;
    private double _scale = 1.0;

    public PinnedCaptureWindow()
    {
        InitializeComponent();
        _hoverBar = this.FindControl<Border>("HoverBar");
        _infoPill = this.FindControl<Border>("InfoPill");
        _infoText = this.FindControl<TextBlock>("InfoText");
        _pinnedImage = this.FindControl<Image>("PinnedImage");
    }

    public PinnedCaptureWindow(SKImage image, IClipboardService? clipboardService = null, Action? onOpenInEditorRequested = null)
        : this()
    {
        ArgumentNullException.ThrowIfNull(image);

        _clipboardService = clipboardService;
        _onOpenInEditorRequested = onOpenInEditorRequested;

        using var encoded = image.Encode(SKEncodedImageFormat.Png, 100);
        _pngBytes = encoded.ToArray();

        using var stream = new MemoryStream(_pngBytes);
        _avaloniaBitmap = new Bitmap(stream);
        if (_pinnedImage != null)
            _pinnedImage.Source = _avaloniaBitmap;

        // Size the window to the image (capped on screen).
        const double maxWidth = 760;
        const double maxHeight = 520;
        // Shrinks but never enlarges: a 1520×520 image gives min(1, 760/1520, 520/520) = 0.5, so
        // the base size is 760×260.
        var scale = Math.Min(1.0, Math.Min(maxWidth / Math.Max(1, image.Width), maxHeight / Math.Max(1, image.Height)));
        // The minimums keep tiny captures usable: a 40×30 image stays at scale 1 but gets an 80×60
        // base.
        _baseWidth = Math.Max(80, image.Width * scale);
        _baseHeight = Math.Max(60, image.Height * scale);
        Width = _baseWidth + 4; // room for the 2px border on each side
        Height = _baseHeight + 4;

        // With no editor callback the Edit button is hidden so it cannot be clicked to no effect.
        if (_onOpenInEditorRequested == null)
        {
            var editButton = this.FindControl<Button>("EditButton");
            if (editButton != null)
                editButton.IsVisible = false;
        }
    }

    protected override void OnPointerEntered(Avalonia.Input.PointerEventArgs e)
    {
        base.OnPointerEntered(e);
        SetHoverOverlaysVisible(true);
    }

    protected override void OnPointerExited(Avalonia.Input.PointerEventArgs e)
    {
        base.OnPointerExited(e);
        SetHoverOverlaysVisible(false);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Presses already handled by child controls such as the toolbar buttons are skipped, so
        // clicking them does not start a window drag.
        if (e.Handled)
            return;

        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
            e.Handled = true;
        }
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        // Horizontal-only scrolling has no vertical delta; it is left unhandled so it can bubble
        // on.
        if (Math.Abs(e.Delta.Y) < double.Epsilon)
            return;

        e.Handled = true;
        var step = e.Delta.Y > 0 ? 1 : -1;
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            // Each notch changes zoom by 10% within 25%–300%, e.g. 1.0 becomes 1.1 and the window
            // becomes base×1.1 plus the border.
            _scale = Math.Clamp(_scale + (step * 0.1), 0.25, 3.0);
            Width = Math.Max(80, (_baseWidth * _scale) + 4);
            Height = Math.Max(60, (_baseHeight * _scale) + 4);
            UpdateInfoText($"Scale: {Math.Round(_scale * 100)}%");
        }
        else
        {
            // Each notch changes opacity by 0.08, so one notch down from fully opaque gives 0.92,
            // never below 0.25.
            Opacity = Math.Clamp(Opacity + (step * 0.08), 0.25, 1.0);
            UpdateInfoText($"Opacity: {Math.Round(Opacity * 100)}%");
        }
    }

    protected override void OnKeyDown(Avalonia.Input.KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Copy needs exactly Ctrl, so Ctrl+Shift+C is ignored.
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close();
        }
        else if (e.Key == Key.C && e.KeyModifiers == KeyModifiers.Control)
        {
            e.Handled = true;
            CopyPinnedImage();
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        _avaloniaBitmap?.Dispose();
        _avaloniaBitmap = null;

        base.OnClosed(e);
    }

    private void OnCopyClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        CopyPinnedImage();
    }

    private void OnEditClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        _onOpenInEditorRequested?.Invoke();
    }

    private void OnCloseClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Close();
    }

    private void CopyPinnedImage()
    {
        if (_clipboardService is null || _pngBytes.Length == 0)
            return;

        // The stored PNG is decoded back to an SKImage so the clipboard service gets both the
        // image and its encoded bytes; success is reported only when that service says the copy
        // worked.
        using var data = SKData.CreateCopy(_pngBytes);
        using var skImage = SKImage.FromEncodedData(data);
        if (skImage is not null)
        {
            if (_clipboardService.TryCopyImage(skImage, _pngBytes))
            {
                UpdateInfoText("✓ Copied to clipboard");
            }
        }
    }

    private void SetHoverOverlaysVisible(bool visible)
    {
        if (_hoverBar != null)
            _hoverBar.IsVisible = visible;

        if (_infoPill != null)
            _infoPill.IsVisible = visible;
    }

    private void UpdateInfoText(string message)
    {
        if (_infoText != null)
            _infoText.Text = message;

        // The pill is shown even when the pointer is not over the window; it hides again on the
        // next pointer exit.
        if (_infoPill != null)
            _infoPill.IsVisible = true;
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
