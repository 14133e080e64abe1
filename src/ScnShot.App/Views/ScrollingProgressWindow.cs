using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform;
using ScnShot.Platform.Windows.Display;

namespace ScnShot.App.Views;

/// <summary>
/// Small always-on-top control window shown during a scrolling
/// (vertically stitched) capture. It holds a live frame-count counter plus
/// a Stop button, and is positioned away from the selection region and
/// excluded from screen capture so it stays out of the captured image.
/// </summary>
public partial class ScrollingProgressWindow : Window
{
    public event Action? StopRequested;

    public void UpdateProgress(int frameCount, int stitchedHeightPx)
    {
        if (_statusLabel != null)
            _statusLabel.Text = $"📜 Scrolling… {frameCount} frame{(frameCount == 1 ? "" : "s")} ({stitchedHeightPx} px)";
    }

    /// <summary>
    /// Place the window just above the region the user is about to capture,
    /// or just below it when there is too little room above.
    /// </summary>
    public void PositionOutsideRegion(int virtualRegionLeft, int virtualRegionTop, int virtualRegionBottom)
    {
        // Place it above only when top is at least 72, so the result stays at 14 or more. Example:
        // top 200 gives y 142; top 50 with bottom 400 gives y 412.
        var y = virtualRegionTop >= 72
            ? virtualRegionTop - 58
            : virtualRegionBottom + 12;
        Position = new PixelPoint(virtualRegionLeft, y);
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // Capture exclusion is applied only on Windows. Other platforms skip it.
        if (!OperatingSystem.IsWindows()) return;
        if (TryGetPlatformHandle() is { } handle)
            WindowsWindowPositioner.ExcludeFromCapture(handle.Handle);
    }

    protected override void OnKeyDown(Avalonia.Input.KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key == Avalonia.Input.Key.Escape)
        {
            // Escape stops the capture just like the Stop button. Marking it handled keeps the key
            // from being processed further.
            e.Handled = true;
            StopRequested?.Invoke();
        }
    }

    private void OnStopClicked(object? sender, RoutedEventArgs e) => StopRequested?.Invoke();
}
