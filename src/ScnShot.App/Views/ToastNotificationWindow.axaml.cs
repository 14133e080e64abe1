/*
 * Shows a small notification window at the bottom-right of the primary screen. ShowToast posts its
 * work to the UI thread, closes any toast held in the static _activeToast, then configures, shows,
 * positions and arms the new one. AutoDismissAsync closes the window after the delay unless a
 * click or close cancels its token first. OnClosed cancels the timer and clears the static
 * reference only if it still points to this window.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;

namespace ScnShot.App.Views;

/// <summary>
/// Borderless auto-dismissing toast window (bottom-right of the primary screen).
/// Singleton: showing a new toast replaces (closes) the current one — no stacking.
/// </summary>
public partial class ToastNotificationWindow : Window
{
    /// <summary>
    /// Only touched from UI-thread code, since ShowToast posts to the dispatcher and OnClosed runs
    /// there.
    /// </summary>
    private static ToastNotificationWindow? _activeToast;

    private readonly Border _toastBorder;
    private readonly TextBlock _titleText;
    private readonly TextBlock _detailText;
    private CancellationTokenSource? _dismissCts;

    public ToastNotificationWindow()
    {
        InitializeComponent();
        // These names must match elements in the XAML loaded by InitializeComponent.
        _toastBorder = this.FindControl<Border>("ToastBorder")!;
        _titleText = this.FindControl<TextBlock>("TitleText")!;
        _detailText = this.FindControl<TextBlock>("DetailText")!;
    }

    /// <summary>Shows a toast, replacing any toast that is already visible.</summary>
    public static void ShowToast(string title, string? message = null, bool isError = false, int durationMs = 3000)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (_activeToast != null)
            {
                // Close errors are ignored, and the reference is dropped either way.
                try { _activeToast.Close(); } catch { /* already closed */ }
                _activeToast = null;
            }

            var toast = new ToastNotificationWindow();
            toast.Configure(title, message, isError);
            _activeToast = toast;

            toast.Show();
            // Position relative to primary screen working area (bottom-right, 16px margin)
            toast.PositionBottomRight();
            // The dismissal task is not awaited; its cancellation is handled inside
            // AutoDismissAsync.
            _ = toast.AutoDismissAsync(durationMs);
        });
    }

    /// <summary>
    /// ShowToast's isError arrives here as isWarning and selects an amber border instead of the
    /// default blue.
    /// </summary>
    private void Configure(string title, string? detail, bool isWarning)
    {
        if (_titleText != null)
        {
            _titleText.Text = title;
        }

        if (_detailText != null)
        {
            if (!string.IsNullOrWhiteSpace(detail))
            {
                _detailText.Text = detail;
                _detailText.IsVisible = true;
            }
            else
            {
                _detailText.IsVisible = false;
            }
        }

        if (_toastBorder != null)
        {
            _toastBorder.BorderBrush = new SolidColorBrush(
                isWarning ? Color.FromRgb(245, 158, 11) : Color.FromRgb(14, 165, 233),
                1);
        }
    }

    private void PositionBottomRight()
    {
        // Posted at Render priority instead of running at once, so that Bounds has a chance to
        // reflect the window's laid-out size.
        Dispatcher.UIThread.Post(() =>
        {
            var screen = Screens.Primary;
            if (screen == null) return;

            var workingArea = screen.WorkingArea;
            double scaling = screen.Scaling;

            // Bounds is in device-independent units while WorkingArea is in pixels: a 320-wide
            // toast at 1.5 scaling needs 480 px plus a 24 px margin.
            int pixelWidth = (int)Math.Ceiling(Bounds.Width * scaling);
            int pixelHeight = (int)Math.Ceiling(Bounds.Height * scaling);
            int margin = (int)Math.Round(16 * scaling);

            int x = workingArea.Right - pixelWidth - margin;
            int y = workingArea.Bottom - pixelHeight - margin;

            Position = new PixelPoint(x, y);
        }, DispatcherPriority.Render);
    }

    private async Task AutoDismissAsync(int durationMs)
    {
        _dismissCts = new CancellationTokenSource();
        try
        {
            // Durations below 800 ms are raised to 800, e.g. 200 → 800.
            await Task.Delay(Math.Max(800, durationMs), _dismissCts.Token);
            Close();
        }
        catch (OperationCanceledException)
        {
            // Dismissed early by click or replaced by a newer toast.
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Click-to-dismiss.
        _dismissCts?.Cancel();
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        _dismissCts?.Cancel();
        _dismissCts?.Dispose();
        _dismissCts = null;
        // A replaced toast closing late must not clear the reference to the newer toast, hence the
        // identity check.
        if (ReferenceEquals(_activeToast, this))
        {
            _activeToast = null;
        }
        base.OnClosed(e);
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
