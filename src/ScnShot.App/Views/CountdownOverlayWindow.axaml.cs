/*
 * Shows a countdown overlay and reports whether it reached zero (true) or was cancelled (false).
 * RunCountdownAsync owns the shared token source only while a countdown runs; pressing Escape or
 * closing the window cancels it, which ends the one-second delay loop early.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace ScnShot.App.Views;

public partial class CountdownOverlayWindow : Window
{
    private readonly TextBlock? _numberText;
    private CancellationTokenSource? _cts;

    public CountdownOverlayWindow()
    {
        InitializeComponent();
        _numberText = this.FindControl<TextBlock>("CountdownNumberText");
    }

    public async Task<bool> RunCountdownAsync(int seconds)
    {
        // Inputs below 1, including zero or negatives, still count down one second; for example, 0
        // becomes 1.
        var remaining = Math.Max(1, seconds);
        _cts = new CancellationTokenSource();

        if (_numberText is not null)
        {
            _numberText.Text = remaining.ToString(CultureInfo.InvariantCulture);
        }

        Show();

        try
        {
            while (remaining > 0)
            {
                if (_numberText is not null)
                {
                    _numberText.Text = remaining.ToString(CultureInfo.InvariantCulture);
                }

                await Task.Delay(1000, _cts.Token);
                remaining--;
            }

            Close();
            // Waits 90 ms after closing before reporting success to the caller.
            await Task.Delay(90);
            return true;
        }
        catch (OperationCanceledException)
        {
            Close();
            return false;
        }
        finally
        {
            // Clearing the field makes later Escape presses or OnClosed calls do nothing.
            _cts?.Dispose();
            _cts = null;
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            _cts?.Cancel();
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // Closing the window from elsewhere makes a running countdown return false.
        _cts?.Cancel();
        base.OnClosed(e);
    }
}
