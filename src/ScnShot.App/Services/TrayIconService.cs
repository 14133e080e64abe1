/*
 * Shows one tray icon with a native context menu and turns its clicks into events for the rest of
 * the app to handle; it does no capturing itself. Initialize creates the icon and menu once, and
 * later calls do nothing. The menu reads the startup and license services when it is built and
 * again each time it opens, so the checkbox and license label stay current. NotifyStatus rewrites
 * the tooltip. Dispose hides and releases the icon, and after that Initialize throws.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using ScnShot.Core.Platform;

namespace ScnShot.App.Services;

public sealed class TrayIconService : IDisposable
{
    private readonly IStartupService _startupService;
    private readonly Core.Platform.ILicenseService _licenseService;
    private TrayIcon? _trayIcon;
    private NativeMenuItem? _startWithOsMenuItem;
    private NativeMenuItem? _licenseMenuItem;
    private bool _disposed;

    public TrayIconService(IStartupService startupService, Core.Platform.ILicenseService? licenseService = null)
    {
        _startupService = startupService;
        // The license service may be null; the menu then leaves out the license item, and
        // GetLicenseMenuLabel returns a fixed label.
        _licenseService = licenseService!;
    }

    public event EventHandler? CaptureRequested;
    /// <summary>
    /// The int argument is the delay in seconds; the menu raises this event with 3 or 5.
    /// </summary>
    public event EventHandler<int>? DelayedCaptureRequested;
    public event EventHandler? OpenEditorRequested;
    public event EventHandler? SettingsRequested;
    public event EventHandler? LicenseRequested;
    public event EventHandler? ExitRequested;

    public void Initialize(Avalonia.Application app)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Repeat calls return here, so only one icon is ever registered with the application.
        if (_trayIcon is not null) return;

        // Load icon
        using var stream = AssetLoader.Open(new Uri("avares://ScnShot/Assets/ScnShot.ico"));
        var icon = new Avalonia.Controls.WindowIcon(stream);

        var menu = BuildNativeMenu();

        _trayIcon = new TrayIcon
        {
            Icon = icon,
            ToolTipText = "ScnShot — Press PrintScreen to capture",
            Menu = menu,
            IsVisible = true
        };

        // A click on the icon itself does the same as the first menu item and raises
        // CaptureRequested.
        _trayIcon.Clicked += (_, _) => OnCaptureRequested();

        // Attaches the icon collection to the application so Avalonia displays it.
        TrayIcon.SetIcons(app, new TrayIcons { _trayIcon });

        AppLogger.Info("Avalonia cross-platform tray icon initialized.");
    }

    public void NotifyStatus(string message)
    {
        AppLogger.Info($"Status notification: {message}");
        // Before Initialize or after Dispose, the message is only logged.
        if (!_disposed && _trayIcon is not null)
        {
            _trayIcon.ToolTipText = $"ScnShot — {message}";
        }
    }

    private NativeMenu BuildNativeMenu()
    {
        var captureItem = new NativeMenuItem("Capture Region (PrtSc)");
        captureItem.Click += (_, _) => OnCaptureRequested();

        var timedCaptureItem = new NativeMenuItem("Capture in 3s");
        timedCaptureItem.Click += (_, _) => DelayedCaptureRequested?.Invoke(this, 3);

        var timedCapture5Item = new NativeMenuItem("Capture in 5s");
        timedCapture5Item.Click += (_, _) => DelayedCaptureRequested?.Invoke(this, 5);

        var editorItem = new NativeMenuItem("Open Editor / Recent Captures");
        editorItem.Click += (_, _) => OpenEditorRequested?.Invoke(this, EventArgs.Empty);

        var settingsItem = new NativeMenuItem("Settings…");
        settingsItem.Click += (_, _) => SettingsRequested?.Invoke(this, EventArgs.Empty);

        var menu = new NativeMenu();
        menu.Items.Add(captureItem);
        menu.Items.Add(timedCaptureItem);
        menu.Items.Add(timedCapture5Item);
        menu.Items.Add(editorItem);
        menu.Items.Add(settingsItem);

        // The item and its field exist only when a license service was supplied; the Opening
        // handler checks that field for null.
        if (_licenseService is not null)
        {
            _licenseMenuItem = new NativeMenuItem(GetLicenseMenuLabel());
            _licenseMenuItem.Click += (_, _) => LicenseRequested?.Invoke(this, EventArgs.Empty);
            menu.Items.Add(_licenseMenuItem);
        }

        if (_startupService is not null)
        {
            _startWithOsMenuItem = new NativeMenuItem("Start with Windows")
            {
                ToggleType = MenuItemToggleType.CheckBox,
                IsChecked = _startupService.IsEnabled
            };
            _startWithOsMenuItem.Click += OnStartWithOsClicked;
            menu.Items.Add(_startWithOsMenuItem);
        }

        // Sync menu state when opening
        menu.Opening += (_, _) =>
        {
            if (_startWithOsMenuItem is not null && _startupService is not null)
            {
                _startWithOsMenuItem.IsChecked = _startupService.IsEnabled;
            }

            if (_licenseMenuItem is not null)
            {
                _licenseMenuItem.Header = GetLicenseMenuLabel();
            }
        };

        menu.Items.Add(new NativeMenuItemSeparator());
        var exitItem = new NativeMenuItem("Exit");
        exitItem.Click += (_, _) => ExitRequested?.Invoke(this, EventArgs.Empty);
        menu.Items.Add(exitItem);

        return menu;
    }

    private void OnStartWithOsClicked(object? sender, EventArgs e)
    {
        if (_startupService is null || _startWithOsMenuItem is null) return;

        // The new state comes from the service rather than the checkbox, so a stale checkbox
        // cannot invert the toggle; for example, if the service reports enabled, it requests
        // disabled.
        var newState = !_startupService.IsEnabled;
        bool success = _startupService.SetEnabled(newState);

        if (success)
        {
            _startWithOsMenuItem.IsChecked = newState;
            AppLogger.Info($"'Start with Windows' set to {newState}.");
        }
        else
        {
            // On failure the checkbox is reset to whatever the service now reports, and the
            // tooltip shows the error.
            _startWithOsMenuItem.IsChecked = _startupService.IsEnabled;
            NotifyStatus("Could not update startup setting.");
        }
    }

    private string GetLicenseMenuLabel()
    {
        if (_licenseService is null) return "License…";
        var status = _licenseService.GetCurrentStatus();
        // For example, an active status whose summary is "Pro" gives "✓ Pro"; an inactive status
        // gives the activation prompt.
        return status.IsActive ? $"✓ {status.SummaryText}" : "🔑 Activate License…";
    }

    private void OnCaptureRequested()
    {
        CaptureRequested?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        // A second call returns early, so the icon is disposed at most once.
        if (_disposed) return;
        _disposed = true;

        if (_trayIcon is not null)
        {
            // The icon is hidden before disposal, and the field is cleared so that NotifyStatus no
            // longer touches it.
            _trayIcon.IsVisible = false;
            _trayIcon.Dispose();
            _trayIcon = null;
        }
    }
}
