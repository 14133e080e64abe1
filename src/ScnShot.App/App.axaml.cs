/*
 * Runs a tray-resident screen capture app on Avalonia. At startup it builds the platform services
 * (only on Windows), wires tray menu and global hotkey events to handlers, and listens on a named
 * event so a second launch can bring up the editor. A capture request is posted to the UI thread,
 * checked against the license, and guarded so only one runs at a time. The flow hides the editor,
 * optionally counts down, then hands off to the capture orchestrator, which calls back with either
 * a cropped bitmap and an action or a cancellation. The chosen action decides who owns the
 * resulting document: the OCR, copy and pin paths dispose it, while the editor path hands it to
 * the single reused editor window. Settings and license dialogs open modal over a visible editor
 * or as free windows, and exit unhooks events and disposes the hotkey and tray services.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Threading;

using ScnShot.App.Services;
using ScnShot.App.Views;

using ScnShot.Core.Platform;
using ScnShot.Core.Licensing;
using ScnShot.Core.History;
using ScnShot.Core.Model;
using ScnShot.Core.Rendering;
using ScnShot.Core.Settings;

using ScnShot.Platform.Windows.Capture;
using ScnShot.Platform.Windows.Clipboard;
using ScnShot.Platform.Windows.Display;
using ScnShot.Platform.Windows.Input;
using ScnShot.Platform.Windows.Licensing;
using ScnShot.Platform.Windows.Ocr;
using ScnShot.Platform.Windows.Startup;

namespace ScnShot.App;

public partial class App : Application
{
    /// <summary>
    /// Command-line switch matched case-insensitively at startup; when present the app starts with
    /// only the tray icon, and opens neither the editor nor the license prompt.
    /// </summary>
    private const string TrayArgument = "--tray";
    private IClassicDesktopStyleApplicationLifetime? _desktopLifetime;
    private TrayIconService? _trayIconService;
    private IHotkeyService? _hotkeyService;
    private IStartupService? _startupService;
    private IMonitorService? _monitorService;
    private IScreenCaptureService? _screenCaptureService;
    private IWindowEnumerationService? _windowEnumerationService;
    private IScrollInputService? _scrollInputService;
    private IOcrService? _ocrService;
    private IClipboardService? _clipboardService;
    private ILicenseService? _licenseService;
    private ExportService? _exportService;
    private CaptureHistoryStore? _historyStore;
    private AppSettingsStore? _settingsStore;
    /// <summary>
    /// Holds defaults until InitializePlatformServices replaces it with the loaded settings. It is
    /// replaced whole when the settings dialog returns saved values, and the editor reads it
    /// through a lambda so it sees the current object.
    /// </summary>
    private AppSettings _settings = new();
    private CaptureOrchestrator? _captureOrchestrator;
    /// <summary>
    /// The one editor window the app reuses; null until first opened and reset to null when that
    /// window closes.
    /// </summary>
    private EditorWindow? _activeEditorWindow;
    /// <summary>
    /// Named auto-reset event that another launch signals to ask this instance to show its editor;
    /// the registration below keeps a thread-pool wait on it.
    /// </summary>
    private EventWaitHandle? _activateEvent;
    private RegisteredWaitHandle? _activateWaitRegistration;
    /// <summary>
    /// Set when a capture hid a visible editor, so a cancelled capture shows it again; cleared once
    /// a region is captured, so a successful capture leaves the editor hidden unless a branch opens
    /// it.
    /// </summary>
    private bool _restoreEditorOnCancel;
    /// <summary>
    /// Guards against overlapping capture flows while the UI-thread flow awaits the hide delay, the
    /// countdown or the orchestrator.
    /// </summary>
    private bool _captureFlowActive;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktopLifetime)
        {
            _desktopLifetime = desktopLifetime;

            // Stay-in-tray app: closing the editor window must not kill the
            // process, otherwise the global hotkey and tray icon stop responding
            // until the user relaunches.
            desktopLifetime.ShutdownMode = Avalonia.Controls.ShutdownMode.OnExplicitShutdown;
            // Startup and Exit do the service setup and teardown; Exit also runs after the
            // explicit Shutdown issued from the tray.
            desktopLifetime.Startup += OnApplicationStartup;
            desktopLifetime.Exit += OnApplicationExit;
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void OnApplicationStartup(object? sender, ControlledApplicationLifetimeStartupEventArgs e)
    {
        // Platform services come first because every later step, including the license check
        // below, reads them.
        InitializePlatformServices();
        RegisterSingleInstanceActivationListener();
        // Without the tray switch the app opens an editor right away, or asks for activation first
        // and opens the editor only if activation succeeds; the prompt task is not awaited, so
        // startup returns immediately.
        if (!e.Args.Any(arg => string.Equals(arg, TrayArgument, StringComparison.OrdinalIgnoreCase)))
        {
            if (IsLicenseActive())
            {
                OpenEditorWithLatestOrStarter();
            }
            else
            {
                _ = PromptLicenseActivationAsync(openEditorOnSuccess: true);
            }
        }
    }

    private void RegisterSingleInstanceActivationListener()
    {
        try
        {
            // A named EventWaitHandle opens the existing event of that name if one exists. It
            // starts non-signaled and auto-resets, so each Set from another launch wakes one wait.
            _activateEvent = new EventWaitHandle(
                false,
                EventResetMode.AutoReset,
                Program.ActivateEventName);

            // executeOnlyOnce is false, so the wait re-arms after every signal; the callback runs
            // on a thread-pool thread and therefore posts the window work to the UI thread.
            _activateWaitRegistration = ThreadPool.RegisterWaitForSingleObject(
                _activateEvent,
                (_, _) => Dispatcher.UIThread.Post(ShowOrCreateEditorWindow),
                null,
                Timeout.Infinite,
                false);
        }
        catch (Exception ex)
        {
            // On failure the app keeps running without the listener; later launches then have no
            // way to reach this instance.
            AppLogger.Warn("Could not register single-instance activation listener.", ex);
        }
    }

    /// <summary>
    /// Brings the existing editor forward, restoring it from hidden or minimized state, or creates
    /// one from history. Without an active license it shows the activation dialog instead, which
    /// opens the editor itself on success.
    /// </summary>
    private void ShowOrCreateEditorWindow()
    {
        if (!IsLicenseActive())
        {
            _ = PromptLicenseActivationAsync(openEditorOnSuccess: true);
            return;
        }

        if (_activeEditorWindow is not null)
        {
            if (!_activeEditorWindow.IsVisible)
            {
                _activeEditorWindow.Show();
            }

            if (_activeEditorWindow.WindowState == Avalonia.Controls.WindowState.Minimized)
            {
                _activeEditorWindow.WindowState = Avalonia.Controls.WindowState.Normal;
            }

            _activeEditorWindow.Activate();
            return;
        }

        OpenEditorWithLatestOrStarter();
    }

    /// <summary>
    /// Loads the first entry returned by the history store into the editor. If there is no store,
    /// no entry, or its document fails to load, a generated starter canvas with no history id is
    /// opened instead.
    /// </summary>
    private void OpenEditorWithLatestOrStarter()
    {
        if (_historyStore is not null)
        {
            CaptureHistoryEntry? latest = _historyStore.GetEntries().FirstOrDefault();
            if (latest is not null)
            {
                CaptureDocument? document = _historyStore.LoadDocument(latest.Id);
                if (document is not null)
                {
                    OpenEditorWithDocument(document, latest.Id);
                    return;
                }
            }
        }
        OpenEditorWithDocument(CreateStarterDocument(), null);
    }

    /// <summary>
    /// Windows-only services stay null on other systems. There the license gate passes, no hotkeys
    /// are registered, capture requests stop at the null orchestrator, and ExportService receives a
    /// null clipboard service.
    /// </summary>
    private void InitializePlatformServices()
    {
        if (OperatingSystem.IsWindows())
        {
            _startupService = new WindowsStartupService();
            _startupService.RepairIfEnabled();

            _monitorService = new WindowsMonitorService();
            _screenCaptureService = new WindowsScreenCaptureService(_monitorService);
            _windowEnumerationService = new WindowsWindowEnumerationService();
            _scrollInputService = new WindowsScrollInputService();
            _ocrService = new WindowsOcrService();
            _clipboardService = new WindowsClipboardService();

            _licenseService = new OfflineLicenseService(
                new WindowsMachineIdProvider(),
                new WindowsDpapiTokenStore(),
                LicensePublicKey.Pem);

            // The orchestrator reports results through the two callbacks: OnRegionCaptured with a
            // cropped bitmap and action, or OnCaptureCancelled.
            _captureOrchestrator = new CaptureOrchestrator(
                _screenCaptureService,
                OnRegionCaptured,
                OnCaptureCancelled,
                _windowEnumerationService,
                _scrollInputService);

            _hotkeyService = new WindowsHotkeyService();
        }

        _exportService = new ExportService(_clipboardService);
        _historyStore = new CaptureHistoryStore();
        _settingsStore = new AppSettingsStore();
        // Settings must be loaded before the hotkey block below, which reads the backup hotkey
        // preset from them.
        _settings = _settingsStore.Load();

        // Tray events are subscribed before Initialize, so a menu action has a handler from the
        // start; the same handlers are removed in OnApplicationExit.
        _trayIconService = new TrayIconService(_startupService, _licenseService);
        _trayIconService.CaptureRequested += OnCaptureRequested;
        _trayIconService.DelayedCaptureRequested += OnDelayedCaptureRequested;
        _trayIconService.OpenEditorRequested += OnOpenEditorRequested;
        _trayIconService.SettingsRequested += OnSettingsRequested;
        _trayIconService.LicenseRequested += OnLicenseRequested;
        _trayIconService.ExitRequested += OnExitRequested;
        _trayIconService.Initialize(this);

        if (_hotkeyService is not null)
        {
            // The primary hotkey and the tray capture item share one handler, so both start an
            // immediate capture with no delay.
            _hotkeyService.HotkeyPressed += OnCaptureRequested;

            var registration = _hotkeyService.Register();
            AppLogger.Info($"Global hotkey registration result: {registration.Mode}.");

            // Register the configured backup capture hotkey if set.
            if (_settings.BackupHotkey != BackupHotkeyPreset.None)
            {
                bool ok = _hotkeyService.SetBackupHotkey(_settings.BackupHotkey);
                AppLogger.Info($"Backup hotkey {_settings.BackupHotkey} registration: {ok}.");
            }

            // A failed registration is surfaced in the tray only when it carries a non-blank
            // warning; otherwise it appears only in the log line above.
            if (!registration.IsRegistered && !string.IsNullOrWhiteSpace(registration.WarningMessage))
            {
                _trayIconService.NotifyStatus(registration.WarningMessage);
            }
        }
    }

    private void OnCaptureRequested(object? sender, EventArgs e) => StartCaptureFlow(delaySeconds: 0);

    private void OnDelayedCaptureRequested(object? sender, int delaySeconds) => StartCaptureFlow(delaySeconds);

    /// <summary>
    /// Every capture path ends here, from the tray, the hotkey and the editor. The posted lambda is
    /// async, so its exceptions are caught inside rather than escaping the dispatcher call.
    /// </summary>
    private void StartCaptureFlow(int delaySeconds)
    {
        global::Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
        {
            if (!IsLicenseActive())
            {
                // The prompt is awaited and the license read again, so a capture proceeds right
                // after a successful activation and stops silently otherwise.
                await PromptLicenseActivationAsync(false);
                if (!IsLicenseActive())
                {
                    return;
                }
            }

            // Only one capture runs at a time: a request arriving while the orchestrator is
            // capturing, or while this flow is still waiting, is dropped.
            if (_captureOrchestrator is null || _captureOrchestrator.IsCaptureActive || _captureFlowActive)
            {
                return;
            }

            try
            {
                _captureFlowActive = true;
                _restoreEditorOnCancel = false;
                if (_activeEditorWindow is { IsVisible: true })
                {
                    _activeEditorWindow.Hide();
                    _restoreEditorOnCancel = true;
                    // The 120 ms pause after hiding gives the editor time to leave the screen
                    // before the region capture starts.
                    await Task.Delay(120);
                }

                if (delaySeconds > 0)
                {
                    AppLogger.Info($"Delayed capture ({delaySeconds}s) triggered.");
                    var countdown = new CountdownOverlayWindow();
                    // A false result means the countdown was cancelled; the cancel handler then
                    // restores the hidden editor.
                    bool shouldContinue = await countdown.RunCountdownAsync(delaySeconds);
                    if (!shouldContinue)
                    {
                        AppLogger.Info("Delayed capture cancelled during countdown.");
                        OnCaptureCancelled();
                        return;
                    }
                }

                AppLogger.Info("Capture triggered — starting region capture flow.");
                // The orchestrator delivers the outcome through the callbacks passed to its
                // constructor, not through this call's result.
                await _captureOrchestrator.StartRegionCaptureAsync();
            }
            catch (Exception ex)
            {
                AppLogger.Error("Error during region capture flow.", ex);
                // Any exception is treated as a cancellation, so a hidden editor comes back.
                OnCaptureCancelled();
            }
            finally
            {
                // Cleared in finally so a failed or cancelled flow does not block later captures.
                _captureFlowActive = false;
            }
        });
    }

    private void OnOpenEditorRequested(object? sender, EventArgs e)
    {
        Dispatcher.UIThread.Post(ShowOrCreateEditorWindow);
    }

    /// <summary>
    /// Receives each captured region. The document built here is owned by whichever branch handles
    /// the action: OCR and copy dispose it, pin disposes it after flattening, and the editor branch
    /// passes it to the editor.
    /// </summary>
    private void OnRegionCaptured(SkiaSharp.SKBitmap croppedBitmap, RegionCaptureAction action)
    {
        // Clearing the flag first keeps a later OnCaptureCancelled call from re-showing the editor
        // after this successful capture.
        _restoreEditorOnCancel = false;
        var document = new CaptureDocument(croppedBitmap);
        string? capturedHistoryId = null;
        if (_historyStore is not null)
        {
            try
            {
                // Saved before any action, so the pin window's Open Editor command and the editor
                // itself can refer to the entry; the id stays null when saving fails or there is
                // no store.
                capturedHistoryId = _historyStore.SaveNewCapture(document).Id;
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Could not persist capture to local history.", ex);
            }
        }

        if (action == RegionCaptureAction.Ocr)
        {
            // Not awaited; RunOcrAndCopyAsync disposes the document when it finishes.
            _ = RunOcrAndCopyAsync(document);
        }
        else if (action == RegionCaptureAction.Copy)
        {
            // A missing export service counts as a failed copy, because the null result compares
            // unequal to true.
            var copied = _exportService?.CopyToClipboard(document) == true;
            var copyMsg = copied
                ? $"Copied capture ({document.Width} × {document.Height} px) to clipboard"
                : "Could not copy capture to clipboard";

            AppLogger.Info(copyMsg);
            _trayIconService?.NotifyStatus(copyMsg);
            ToastNotificationWindow.ShowToast(
                title: copied ? "✓ Copied image to clipboard" : "⚠ Could not copy image",
                message: $"{document.Width} × {document.Height} px · Saved to Recent History",
                isError: !copied);
            document.Dispose();
        }
        else if (action == RegionCaptureAction.Pin)
        {
            // The flattened image is disposed when this block ends, right after the pin window has
            // been constructed with it.
            using (var flattenedImage = DocumentRenderer.Flatten(document))
            {
                // The callback reloads the capture from history by id rather than using this
                // document, which is disposed below; without an id it falls back to the existing
                // editor.
                var pinned = new PinnedCaptureWindow(flattenedImage, _clipboardService, () =>
                {
                    // "Open Editor" — load the captured document from history and open the editor
                    if (_historyStore is not null && capturedHistoryId is not null)
                    {
                        var editDoc = _historyStore.LoadDocument(capturedHistoryId);
                        if (editDoc is not null)
                        {
                            OpenEditorWithDocument(editDoc, capturedHistoryId);
                            return;
                        }
                    }
                    // Fallback: show the existing editor window
                    ShowOrCreateEditorWindow();
                });
                pinned.Show();
                pinned.Activate();

                var pinMsg = $"Pinned capture ({document.Width} × {document.Height} px) to screen";
                AppLogger.Info(pinMsg);
                _trayIconService?.NotifyStatus(pinMsg);
                document.Dispose();
            }
        }
        else
        {
            // The editor receives this document, so it is not disposed here; the post-capture
            // setting then copies or auto-saves it after the editor is open.
            OpenEditorWithDocument(document, capturedHistoryId);

            // Post-capture default action
            if (_settings.DefaultPostCaptureAction == PostCaptureAction.AutoCopyAndOpenEditor)
            {
                if (_exportService?.CopyToClipboard(document) == true)
                {
                    ToastNotificationWindow.ShowToast(
                        title: "✓ Auto-copied to clipboard",
                        message: $"{document.Width} × {document.Height} px",
                        isError: false);
                }
            }
            else if (_settings.DefaultPostCaptureAction == PostCaptureAction.AutoSaveAndOpenEditor)
            {
                var savedPath = _exportService?.AutoSaveToDefaultFolder(document, _settings);
                // A null or blank path from the export service means nothing was saved, so no
                // toast is shown.
                if (!string.IsNullOrWhiteSpace(savedPath))
                {
                    var fileName = System.IO.Path.GetFileName(savedPath);
                    ToastNotificationWindow.ShowToast(
                        title: "✓ Auto-saved capture",
                        message: fileName,
                        isError: false);
                }
            }

            var message = $"Opened editor ({document.Width} × {document.Height} px)";
            AppLogger.Info(message);
            _trayIconService?.NotifyStatus(message);
        }
    }

    private void OnSettingsRequested(object? sender, EventArgs e)
    {
        Dispatcher.UIThread.Post(OpenSettingsWindow);
    }

    private void OnLicenseRequested(object? sender, EventArgs e)
    {
        // Activation started from the tray menu does not open the editor afterwards.
        Dispatcher.UIThread.Post(() => _ = PromptLicenseActivationAsync(openEditorOnSuccess: false));
    }

    /// <summary>
    /// With no license service, as on non-Windows systems, every feature is treated as licensed.
    /// </summary>
    private bool IsLicenseActive()
    {
        if (_licenseService is null)
        {
            return true;
        }

        LicenseStatus status = _licenseService.GetCurrentStatus();
        return status.IsActive;
    }

    /// <summary>
    /// Opens the activation dialog and waits for it to close: modal over a visible editor,
    /// otherwise as a free window whose Closed event completes the awaited task. After a successful
    /// activation it shows the license summary and optionally opens the editor.
    /// </summary>
    private async Task PromptLicenseActivationAsync(bool openEditorOnSuccess)
    {
        if (_licenseService is null)
        {
            return;
        }

        var dialog = new LicenseActivationWindow(_licenseService, _clipboardService);

        if (_activeEditorWindow is not null && _activeEditorWindow.IsVisible)
        {
            await dialog.ShowDialog(_activeEditorWindow);
        }
        else
        {
            var tcs = new TaskCompletionSource();
            dialog.Closed += (_, _) => tcs.TrySetResult();
            dialog.Show();
            dialog.Activate();
            await tcs.Task;
        }

        if (dialog.WasActivated)
        {
            LicenseStatus status = _licenseService.GetCurrentStatus();
            ToastNotificationWindow.ShowToast(
                title: "✓ ScnShot Activated",
                message: status.SummaryText,
                isError: false,
                durationMs: 3000);

            if (openEditorOnSuccess)
            {
                OpenEditorWithLatestOrStarter();
            }
        }
    }

    /// <summary>
    /// Uses the same modal-or-free display as the license dialog. A null SavedSettings means the
    /// dialog closed without saving, and nothing changes.
    /// </summary>
    private async void OpenSettingsWindow()
    {
        var dialog = new SettingsWindow(_settings);

        if (_activeEditorWindow is not null && _activeEditorWindow.IsVisible)
        {
            await dialog.ShowDialog(_activeEditorWindow);
        }
        else
        {
            var tcs = new TaskCompletionSource();
            dialog.Closed += (_, _) => tcs.TrySetResult();
            dialog.Show();
            dialog.Activate();
            await tcs.Task;
        }

        var savedSettings = dialog.SavedSettings;
        if (savedSettings is not null)
        {
            _settings = savedSettings;
            _settingsStore?.Save(_settings);

            // Re-register backup hotkey with new settings.
            if (_hotkeyService is not null)
            {
                // Called for every saved preset, including None; a failure is reported only when a
                // key other than None was requested.
                bool ok = _hotkeyService.SetBackupHotkey(_settings.BackupHotkey);
                if (!ok && _settings.BackupHotkey != BackupHotkeyPreset.None)
                {
                    ToastNotificationWindow.ShowToast(
                        title: "⚠ Backup hotkey unavailable",
                        message: $"{_settings.BackupHotkey} is already in use by another app.",
                        isError: true);
                }
            }

            ToastNotificationWindow.ShowToast(
                title: "✓ Settings saved",
                message: $"Format: {_settings.DefaultExportFormat} · Quality: {_settings.ExportQuality}%",
                isError: false);
        }
    }

    /// <summary>
    /// Owns the document it is given and disposes it in finally on every path, including the
    /// unavailable and error cases.
    /// </summary>
    private async Task RunOcrAndCopyAsync(CaptureDocument document)
    {
        try
        {
            if (_ocrService is null)
            {
                _trayIconService?.NotifyStatus("OCR is not available on this platform");
                ToastNotificationWindow.ShowToast(
                    title: "⚠ OCR unavailable",
                    message: "OCR is not available on this platform.",
                    isError: true);
                return;
            }

            _trayIconService?.NotifyStatus("Extracting text via OCR…");
            ToastNotificationWindow.ShowToast(
                title: "🔤 Extracting text…",
                message: "Running Windows OCR on selected region",
                isError: false,
                durationMs: 4000);

            string extractedText = await _ocrService.RecognizeTextAsync(document.Image);
            // Blank or whitespace-only recognition results are reported as no text rather than
            // copied.
            if (string.IsNullOrWhiteSpace(extractedText))
            {
                _trayIconService?.NotifyStatus("No text detected in selected region");
                ToastNotificationWindow.ShowToast(
                    title: "⚠ No text detected",
                    message: "Try selecting a sharper region with readable text.",
                    isError: true);
                return;
            }

            if (_clipboardService?.TryCopyText(extractedText) == true)
            {
                _trayIconService?.NotifyStatus($"Copied {extractedText.Length} chars via OCR");
                AppLogger.Info($"OCR copied {extractedText.Length} characters to clipboard.");

                // CRLF pairs are replaced before lone LFs, so each Windows line break becomes one
                // space, not two.
                string preview = extractedText.Replace("\r\n", " ", StringComparison.Ordinal)
                                              .Replace('\n', ' ')
                                              .Trim();
                // Previews over 90 characters keep their first 87 plus an ellipsis; a
                // 120-character text therefore shows 88 characters.
                if (preview.Length > 90) preview = preview[..87] + "…";

                ToastNotificationWindow.ShowToast(
                    title: $"✓ Copied {extractedText.Length} chars via OCR",
                    message: $"\"{preview}\"",
                    isError: false,
                    durationMs: 3600);
            }
            else
            {
                _trayIconService?.NotifyStatus("Extracted text, but could not write to clipboard");
                ToastNotificationWindow.ShowToast(
                    title: "⚠ Clipboard error",
                    message: "Text was extracted, but could not be copied to the clipboard.",
                    isError: true);
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error("OCR extraction failed.", ex);
            _trayIconService?.NotifyStatus("OCR extraction failed");
            ToastNotificationWindow.ShowToast(
                title: "⚠ OCR failed",
                message: ex.Message,
                isError: true);
        }
        finally
        {
            document.Dispose();
        }
    }

    /// <summary>
    /// Used by the editor's pin command. Unlike the capture pin path it leaves the document
    /// undisposed, since the document stays with the editor.
    /// </summary>
    private void PinDocumentToScreen(CaptureDocument document)
    {
        using var flattenedImage = DocumentRenderer.Flatten(document);
        var pinned = new PinnedCaptureWindow(flattenedImage, _clipboardService);
        pinned.Show();
        pinned.Activate();
    }

    /// <summary>
    /// Shows the editor again only when this capture flow had hidden it; the flag is cleared, so a
    /// second call does nothing.
    /// </summary>
    private void OnCaptureCancelled()
    {
        if (_restoreEditorOnCancel && _activeEditorWindow is not null)
        {
            _restoreEditorOnCancel = false;
            _activeEditorWindow.Show();
            _activeEditorWindow.Activate();
        }
    }

    /// <summary>
    /// Only one editor exists. If it is open, the document and history id are loaded into it and it
    /// is brought forward; otherwise a new window is built with callbacks back into this class.
    /// </summary>
    private void OpenEditorWithDocument(CaptureDocument document, string? historyEntryId)
    {
        if (_activeEditorWindow is not null)
        {
            _activeEditorWindow.LoadDocument(document, historyEntryId);

            if (!_activeEditorWindow.IsVisible)
            {
                _activeEditorWindow.Show();
            }

            if (_activeEditorWindow.WindowState == Avalonia.Controls.WindowState.Minimized)
            {
                _activeEditorWindow.WindowState = Avalonia.Controls.WindowState.Normal;
            }

            _activeEditorWindow.Activate();
            return;
        }

        // The settings getter is a lambda, so the editor reads the current settings object even
        // after the dialog replaces it.
        var editorWindow = new EditorWindow(
            document,
            () => OnCaptureRequested(this, EventArgs.Empty),
            _exportService,
            _historyStore,
            historyEntryId,
            delaySeconds => StartCaptureFlow(delaySeconds),
            PinDocumentToScreen,
            _ocrService,
            _clipboardService,
            () => _settings,
            OpenSettingsWindow);

        editorWindow.Closed += (_, _) => 
        {
            // Clears the field only if it still points at this window, so closing an older window
            // cannot drop a newer one.
            if (_activeEditorWindow == editorWindow)
            {
                _activeEditorWindow = null;
            }
        };

        _activeEditorWindow = editorWindow;
        editorWindow.Show();
        editorWindow.Activate();
    }

    /// <summary>
    /// Draws the placeholder canvas shown when no history capture can be loaded; the bitmap becomes
    /// the document's image.
    /// </summary>
    private static CaptureDocument CreateStarterDocument()
    {
        const int width = 880;
        const int height = 500;

        var bitmap = new SkiaSharp.SKBitmap(width, height, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Premul);
        using (var canvas = new SkiaSharp.SKCanvas(bitmap))
        {
            canvas.Clear(new SkiaSharp.SKColor(248, 250, 252));

            using var gridPaint = new SkiaSharp.SKPaint
            {
                Color = new SkiaSharp.SKColor(226, 232, 240),
                StrokeWidth = 1,
                IsAntialias = false
            };

            // Grid lines fall every 40 px starting at 40: 21 vertical lines at x = 40 to 840, and
            // 12 horizontal lines at y = 40 to 480.
            for (int x = 40; x < width; x += 40)
            {
                canvas.DrawLine(x, 0, x, height, gridPaint);
            }

            for (int y = 40; y < height; y += 40)
            {
                canvas.DrawLine(0, y, width, y, gridPaint);
            }

            // The card spans 640 × 260 px with a 120 px margin on every side of the 880 × 500
            // canvas; the fill is drawn before the stroke so the border sits on top.
            var rect = new SkiaSharp.SKRect(120, 120, 760, 380);
            using var cardPaint = new SkiaSharp.SKPaint
            {
                Color = SkiaSharp.SKColors.White,
                Style = SkiaSharp.SKPaintStyle.Fill,
                IsAntialias = true
            };
            using var borderPaint = new SkiaSharp.SKPaint
            {
                Color = new SkiaSharp.SKColor(14, 165, 233),
                StrokeWidth = 2,
                Style = SkiaSharp.SKPaintStyle.Stroke,
                IsAntialias = true
            };

            canvas.DrawRoundRect(rect, 14, 14, cardPaint);
            canvas.DrawRoundRect(rect, 14, 14, borderPaint);

            using var titleFont = new SkiaSharp.SKFont(SkiaSharp.SKTypeface.FromFamilyName("Segoe UI", SkiaSharp.SKFontStyle.Bold), 24);
            using var subtitleFont = new SkiaSharp.SKFont(SkiaSharp.SKTypeface.FromFamilyName("Segoe UI", SkiaSharp.SKFontStyle.Normal), 15);
            using var primaryTextPaint = new SkiaSharp.SKPaint { Color = new SkiaSharp.SKColor(15, 23, 42), IsAntialias = true };
            using var secondaryTextPaint = new SkiaSharp.SKPaint { Color = new SkiaSharp.SKColor(71, 85, 105), IsAntialias = true };

            canvas.DrawText("ScnShot Ready", 160, 195, SkiaSharp.SKTextAlign.Left, titleFont, primaryTextPaint);
            canvas.DrawText("1. Click '📸 Capture Region (PrtSc)' in the top-left toolbar (or press PrintScreen)", 160, 245, SkiaSharp.SKTextAlign.Left, subtitleFont, secondaryTextPaint);
            canvas.DrawText("   to freeze the screen and drag a capture region.", 160, 270, SkiaSharp.SKTextAlign.Left, subtitleFont, secondaryTextPaint);
            canvas.DrawText("2. Or practice right here on this canvas using the Arrow (A) and Rectangle (R) tools!", 160, 315, SkiaSharp.SKTextAlign.Left, subtitleFont, secondaryTextPaint);
        }

        return new CaptureDocument(bitmap);
    }

    /// <summary>
    /// ShutdownMode is explicit, so this is the only call in this class that ends the process;
    /// Shutdown raises the Exit event handled below.
    /// </summary>
    private void OnExitRequested(object? sender, EventArgs e)
    {
        AppLogger.Info("Exit requested from tray.");
        _desktopLifetime?.Shutdown();
    }

    /// <summary>
    /// Unregisters the thread-pool wait before disposing its event, then removes the hotkey and
    /// tray handlers and disposes those services. Each field is nulled as it is torn down.
    /// </summary>
    private void OnApplicationExit(object? sender, ControlledApplicationLifetimeExitEventArgs e)
    {
        if (_activateWaitRegistration is not null && _activateEvent is not null)
        {
            _activateWaitRegistration.Unregister(_activateEvent);
            _activateWaitRegistration = null;
        }

        _activateEvent?.Dispose();
        _activateEvent = null;

        if (_hotkeyService is not null)
        {
            _hotkeyService.HotkeyPressed -= OnCaptureRequested;
            _hotkeyService.Dispose();
            _hotkeyService = null;
        }

        if (_trayIconService is not null)
        {
            _trayIconService.CaptureRequested -= OnCaptureRequested;
            _trayIconService.DelayedCaptureRequested -= OnDelayedCaptureRequested;
            _trayIconService.OpenEditorRequested -= OnOpenEditorRequested;
            _trayIconService.SettingsRequested -= OnSettingsRequested;
            _trayIconService.LicenseRequested -= OnLicenseRequested;
            _trayIconService.ExitRequested -= OnExitRequested;
            _trayIconService.Dispose();
            _trayIconService = null;
        }

        AppLogger.Info("ScnShot exited cleanly.");
    }
}
