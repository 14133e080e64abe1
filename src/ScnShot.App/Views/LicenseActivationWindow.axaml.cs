/*
 * Code-behind for a license activation dialog, which shows this device's ID from the license
 * service, lets the user copy it, sends a typed key for activation, or removes an existing
 * license. Named controls are looked up after the XAML loads, and each step that touches a missing
 * control or service is skipped rather than failing. After activation or removal, the banner and
 * deactivate button are recomputed from the service's current status. WasActivated lets the opener
 * learn after closing whether activation succeeded.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using ScnShot.Core.Platform;

namespace ScnShot.App.Views;

public partial class LicenseActivationWindow : Window
{
    private readonly ILicenseService? _licenseService;
    private readonly IClipboardService? _clipboardService;

    private readonly TextBlock? _statusBannerText;
    private readonly TextBlock? _deviceIdText;
    private readonly Button? _copyDeviceIdButton;
    private readonly TextBox? _licenseKeyTextBox;
    private readonly TextBlock? _feedbackText;
    private readonly Button? _deactivateButton;

    public LicenseActivationWindow()
    {
        // The XAML must be loaded before FindControl runs, or every lookup would find nothing.
        InitializeComponent();

        _statusBannerText = this.FindControl<TextBlock>("StatusBannerText");
        _deviceIdText = this.FindControl<TextBlock>("DeviceIdText");
        _copyDeviceIdButton = this.FindControl<Button>("CopyDeviceIdButton");
        _licenseKeyTextBox = this.FindControl<TextBox>("LicenseKeyTextBox");
        _feedbackText = this.FindControl<TextBlock>("FeedbackText");
        _deactivateButton = this.FindControl<Button>("DeactivateButton");
    }

    /// <summary>
    /// Chains to the parameterless constructor so the controls exist before the device ID and
    /// status are written into them.
    /// </summary>
    public LicenseActivationWindow(ILicenseService licenseService, IClipboardService? clipboardService = null)
        : this()
    {
        ArgumentNullException.ThrowIfNull(licenseService);

        _licenseService = licenseService;
        _clipboardService = clipboardService;

        if (_deviceIdText is not null)
        {
            _deviceIdText.Text = licenseService.DeviceId;
        }

        RefreshStatusUi();
    }

    /// <summary>
    /// Set only by a successful activation; the opener can read it once the dialog has closed.
    /// </summary>
    public bool WasActivated { get; private set; }

    private void RefreshStatusUi()
    {
        if (_licenseService is null)
        {
            return;
        }

        // The status from the service decides both the banner text and whether the deactivate
        // button is shown.
        var status = _licenseService.GetCurrentStatus();

        if (status.IsActive)
        {
            if (_statusBannerText is not null)
            {
                _statusBannerText.Text = $"✓ {status.SummaryText}. Your license is active on this PC.";
            }

            if (_deactivateButton is not null)
            {
                _deactivateButton.IsVisible = true;
            }
        }
        else
        {
            if (_statusBannerText is not null)
            {
                _statusBannerText.Text = "Send your Device ID below to receive your personal Lifetime license key.";
            }

            if (_deactivateButton is not null)
            {
                _deactivateButton.IsVisible = false;
            }
        }
    }

    private void OnCopyDeviceIdClicked(object? sender, RoutedEventArgs e)
    {
        if (_licenseService is null)
        {
            return;
        }

        // With no clipboard service the null-coalescing yields false, so the user sees the failure
        // message instead of an exception.
        var copied = _clipboardService?.TryCopyText(_licenseService.DeviceId) ?? false;

        if (_copyDeviceIdButton is not null)
        {
            // The label shows the result of the latest attempt and returns to the copy prompt if a
            // later copy fails.
            _copyDeviceIdButton.Content = copied ? "✓ Copied!" : "📋 Copy Device ID";
        }

        ShowFeedback(
            copied ? $"Copied Device ID ({_licenseService.DeviceId}) to clipboard." : "Could not copy Device ID.",
            isError: !copied);
    }

    private void OnActivateClicked(object? sender, RoutedEventArgs e)
    {
        if (_licenseService is null)
        {
            return;
        }

        // An empty or missing text box sends an empty string, leaving validation and the error
        // message to TryActivate.
        var licenseKey = _licenseKeyTextBox?.Text ?? string.Empty;
        var result = _licenseService.TryActivate(licenseKey);

        if (result.IsSuccess)
        {
            WasActivated = true;
            ShowFeedback(result.Message, isError: false);
            RefreshStatusUi();
            // The dialog closes only on success; a failed key keeps it open with the error text.
            Close();
        }
        else
        {
            ShowFeedback(result.Message, isError: true);
        }
    }

    private void OnDeactivateClicked(object? sender, RoutedEventArgs e)
    {
        // Without a service nothing is cleared and the refresh returns early, yet the removal
        // message is still shown.
        _licenseService?.ClearLicense();
        RefreshStatusUi();
        ShowFeedback("License removed from this PC.", isError: false);
    }

    private void OnCloseClicked(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private void ShowFeedback(string message, bool isError)
    {
        if (_feedbackText is null)
        {
            return;
        }

        _feedbackText.Text = message;
        // Red marks an error and green marks success; the text stays visible until the window
        // closes.
        _feedbackText.Foreground = new SolidColorBrush(isError
            ? Avalonia.Media.Color.FromRgb(239, 68, 68)
            : Avalonia.Media.Color.FromRgb(34, 197, 94));
        _feedbackText.IsVisible = true;
    }

    private void InitializeComponent()
        => AvaloniaXamlLoader.Load(this);
}
