/*
 * Code-behind for the screenshot annotation editor. It connects an EditorViewModel to the window,
 * turns the view model's request events into clipboard, PNG-save and OCR actions through injected
 * services, and maps keyboard shortcuts to view-model commands. The parameterless constructor
 * loads the markup, looks up named controls and hooks control-level handlers. The document
 * constructor chains to it, then builds the view model, subscribes to its events and sets it as
 * DataContext. Until that happens the view model and services are null, so every handler checks
 * them first. OnClosed detaches the window's own handlers and disposes the view model.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Threading;
using ScnShot.App.Controls;
using ScnShot.App.Services;
using ScnShot.App.ViewModels;
using ScnShot.Core.History;
using ScnShot.Core.Model;
using ScnShot.Core.Platform;
using ScnShot.Core.Settings;

namespace ScnShot.App.Views;

public partial class EditorWindow : Window
{
    /// <summary>
    /// Created only by the document constructor. With the parameterless constructor it stays null,
    /// and each handler then returns without acting.
    /// </summary>
    private readonly EditorViewModel? _viewModel;
    /// <summary>
    /// Injected services may each be null, which quietly turns off copy, save or OCR.
    /// _settingsProvider is invoked on every save, so the export sees the settings current at that
    /// moment.
    /// </summary>
    private readonly ExportService? _exportService;
    private readonly IOcrService? _ocrService;
    private readonly IClipboardService? _clipboardService;
    private readonly System.Func<AppSettings>? _settingsProvider;

    /// <summary>
    /// Looked up once after the markup loads. FindControl yields null for a missing name, so every
    /// use is null-checked.
    /// </summary>
    private TextBox? _inPlaceTextEditor;
    private SkiaCanvasControl? _editorCanvas;
    private TextBlock? _themeToggleLabel;

    public EditorWindow()
    {
        // Must come first: the named controls exist only after the markup has been loaded.
        InitializeComponent();
        _inPlaceTextEditor = this.FindControl<TextBox>("InPlaceTextEditor");
        _editorCanvas = this.FindControl<SkiaCanvasControl>("EditorCanvas");
        _themeToggleLabel = this.FindControl<TextBlock>("ThemeToggleLabel");

        var sizeSlider = this.FindControl<Slider>("SizeSlider");
        if (_inPlaceTextEditor is not null)
        {
            // Tunnel routing lets the window see Escape and Ctrl+Enter before the TextBox handles
            // them, so it can act on them and mark them handled.
            _inPlaceTextEditor.AddHandler(Avalonia.Input.InputElement.KeyDownEvent, OnInPlaceTextEditorKeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        }

        if (sizeSlider is not null)
        {
            // handledEventsToo is set so these handlers still run when the slider has already
            // marked the event handled. Pointer release, capture loss and key release each end one
            // slider gesture, and that is when the view model is told to commit the size change
            // for undo.
            sizeSlider.AddHandler(Avalonia.Input.InputElement.PointerReleasedEvent, (_, _) => _viewModel?.CommitSizeSliderUndo(), Avalonia.Interactivity.RoutingStrategies.Bubble | Avalonia.Interactivity.RoutingStrategies.Tunnel, handledEventsToo: true);
            sizeSlider.AddHandler(Avalonia.Input.InputElement.PointerCaptureLostEvent, (_, _) => _viewModel?.CommitSizeSliderUndo(), Avalonia.Interactivity.RoutingStrategies.Bubble | Avalonia.Interactivity.RoutingStrategies.Tunnel, handledEventsToo: true);
            sizeSlider.AddHandler(Avalonia.Input.InputElement.KeyUpEvent, (_, _) => _viewModel?.CommitSizeSliderUndo(), Avalonia.Interactivity.RoutingStrategies.Bubble | Avalonia.Interactivity.RoutingStrategies.Tunnel, handledEventsToo: true);
        }

        // Gives each named options list its panel and item templates, so the draw, shape and
        // secondary shape flyouts build their item layouts in code.
        ApplyOptionTemplates("DrawOptionsList", DrawOptionsPanelTemplate(), DrawOptionTemplate());
        ApplyOptionTemplates("ShapeOptionsList", ShapeOptionsPanelTemplate(), ShapeOptionTemplate());
        ApplyOptionTemplates("SecondaryShapeOptionsList", SecondaryShapeOptionsPanelTemplate(), SecondaryShapeOptionTemplate());

        // Keeps the label in step with every theme change, including changes not made through the
        // toggle. The direct call sets the label correctly at startup.
        ActualThemeVariantChanged += (_, _) => UpdateThemeToggleLabel();
        UpdateThemeToggleLabel();
    }

    /// <summary>
    /// Chains to this(), so controls and control handlers exist before the view model is attached.
    /// Each optional callback is subscribed only when supplied, so a host can leave out features it
    /// does not offer.
    /// </summary>
    public EditorWindow(
        CaptureDocument document,
        System.Action? onNewCaptureRequested = null,
        ExportService? exportService = null,
        CaptureHistoryStore? historyStore = null,
        string? historyEntryId = null,
        System.Action<int>? onDelayedCaptureRequested = null,
        System.Action<CaptureDocument>? onPinToScreenRequested = null,
        IOcrService? ocrService = null,
        IClipboardService? clipboardService = null,
        System.Func<AppSettings>? settingsProvider = null,
        System.Action? onSettingsRequested = null) : this()
    {
        System.ArgumentNullException.ThrowIfNull(document);
        _exportService = exportService;
        _ocrService = ocrService;
        _clipboardService = clipboardService;
        _settingsProvider = settingsProvider;
        // historyStore and historyEntryId are passed straight through and may be null.
        _viewModel = new EditorViewModel(document, historyStore, historyEntryId);
        _viewModel.FocusTextEditorRequested += OnFocusTextEditorRequested;
        _viewModel.CopyToClipboardRequested += OnCopyToClipboardRequested;
        _viewModel.SavePngRequested += OnSavePngRequested;
        _viewModel.ExtractTextOcrRequested += OnExtractTextOcrRequested;
        _viewModel.DocumentSwapped += UpdateWindowTitle;
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;

        if (onNewCaptureRequested is not null)
        {
            _viewModel.NewCaptureRequested += onNewCaptureRequested;
        }

        if (onDelayedCaptureRequested is not null)
        {
            _viewModel.DelayedCaptureRequested += onDelayedCaptureRequested;
        }

        if (onPinToScreenRequested is not null)
        {
            // The lambda reads _viewModel.Document when the pin is requested, not at construction.
            // After LoadDocument or a document swap, the current document is the one pinned.
            _viewModel.PinToScreenRequested += () => onPinToScreenRequested(_viewModel.Document);
        }
        
        if (onSettingsRequested is not null)
        {
            _viewModel.OpenSettingsRequested += onSettingsRequested;
        }

        // Set after all subscriptions, so bindings attach to a fully wired view model.
        DataContext = _viewModel;
        UpdateWindowTitle();
    }

    private void InitializeComponent()
    {
        Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Replaces the shown document under the given history entry and refreshes the title. Both
    /// steps do nothing without a view model.
    /// </summary>
    public void LoadDocument(CaptureDocument document, string historyEntryId)
    {
        _viewModel?.LoadDocument(document, historyEntryId);
        UpdateWindowTitle();
    }

    /// <summary>
    /// The base call runs first so focused controls get the key, and anything they mark handled is
    /// skipped. Modifiers are compared for exact equality, so for example Ctrl+Alt+Z matches no
    /// branch.
    /// </summary>
    protected override void OnKeyDown(Avalonia.Input.KeyEventArgs e)
    {
        base.OnKeyDown(e);

        if (e.Handled || _viewModel is null)
        {
            return;
        }

        // Handle Escape to cancel text edit
        if (_viewModel.IsTextEditorOpen)
        {
            if (e.Key == Avalonia.Input.Key.Escape)
            {
                _viewModel.CancelTextEdit();
                _editorCanvas?.Focus();
                e.Handled = true;
            }

            return;
        }

        if (e.KeyModifiers == Avalonia.Input.KeyModifiers.Control)
        {
            switch (e.Key)
            {
                case Avalonia.Input.Key.C:
                    _viewModel.CopyToClipboardCommand.Execute(null);
                    e.Handled = true;
                    break;

                case Avalonia.Input.Key.N:
                    _viewModel.RequestNewCaptureCommand.Execute(null);
                    e.Handled = true;
                    break;

                case Avalonia.Input.Key.Z:
                    // Z and Y are marked handled even when there is nothing to undo or redo, so
                    // the key does not travel further.
                    if (_viewModel.UndoCommand.CanExecute(null))
                    {
                        _viewModel.UndoCommand.Execute(null);
                    }

                    e.Handled = true;
                    break;

                case Avalonia.Input.Key.Y:
                    if (_viewModel.RedoCommand.CanExecute(null))
                    {
                        _viewModel.RedoCommand.Execute(null);
                    }

                    e.Handled = true;
                    break;

                case Avalonia.Input.Key.S:
                    _viewModel.SavePngCommand.Execute(null);
                    e.Handled = true;
                    break;
            }
        }
        else if (e.KeyModifiers == (Avalonia.Input.KeyModifiers.Control | Avalonia.Input.KeyModifiers.Shift))
        {
            if (e.Key == Avalonia.Input.Key.Z)
            {
                if (_viewModel.RedoCommand.CanExecute(null))
                {
                    _viewModel.RedoCommand.Execute(null);
                }

                e.Handled = true;
            }
        }
        else if (e.KeyModifiers == Avalonia.Input.KeyModifiers.None)
        {
            switch (e.Key)
            {
                case Avalonia.Input.Key.Back:
                case Avalonia.Input.Key.Delete:
                    if (_viewModel.DeleteSelectedCommand.CanExecute(null))
                    {
                        _viewModel.DeleteSelectedCommand.Execute(null);
                    }

                    e.Handled = true;
                    break;

                case Avalonia.Input.Key.V:
                    _viewModel.SelectSelectToolCommand.Execute(null);
                    e.Handled = true;
                    break;

                case Avalonia.Input.Key.A:
                    _viewModel.SelectArrowToolCommand.Execute(null);
                    e.Handled = true;
                    break;

                case Avalonia.Input.Key.L:
                    _viewModel.SelectLineToolCommand.Execute(null);
                    e.Handled = true;
                    break;

                case Avalonia.Input.Key.R:
                    _viewModel.SelectRectangleToolCommand.Execute(null);
                    e.Handled = true;
                    break;

                case Avalonia.Input.Key.E:
                    _viewModel.SelectEllipseToolCommand.Execute(null);
                    e.Handled = true;
                    break;

                case Avalonia.Input.Key.P:
                    _viewModel.SelectFreehandToolCommand.Execute(null);
                    e.Handled = true;
                    break;

                case Avalonia.Input.Key.H:
                    _viewModel.SelectHighlightToolCommand.Execute(null);
                    e.Handled = true;
                    break;

                case Avalonia.Input.Key.B:
                    _viewModel.SelectBlurToolCommand.Execute(null);
                    e.Handled = true;
                    break;

                case Avalonia.Input.Key.S:
                    _viewModel.SelectStepToolCommand.Execute(null);
                    e.Handled = true;
                    break;

                case Avalonia.Input.Key.T:
                    _viewModel.SelectTextToolCommand.Execute(null);
                    e.Handled = true;
                    break;

                // Enter runs the crop command directly, without a CanExecute check.
                case Avalonia.Input.Key.Enter:
                    _viewModel.ApplyCropCommand.Execute(null);
                    e.Handled = true;
                    break;

                // Cancels whatever the active tool has in progress, then asks for a redraw so the
                // canvas shows the cancelled state.
                case Avalonia.Input.Key.Escape:
                    _viewModel.ActiveTool.Cancel();
                    _viewModel.RequestCanvasInvalidation();
                    e.Handled = true;
                    break;
            }
        }
    }

    /// <summary>
    /// Removes only handlers that are this window's own methods. Callbacks passed into the
    /// constructor stay attached to the view model, which is then disposed.
    /// </summary>
    protected override void OnClosed(System.EventArgs e)
    {
        if (_viewModel is not null)
        {
            _viewModel.DocumentSwapped -= UpdateWindowTitle;
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _viewModel.FocusTextEditorRequested -= OnFocusTextEditorRequested;
            _viewModel.CopyToClipboardRequested -= OnCopyToClipboardRequested;
            _viewModel.SavePngRequested -= OnSavePngRequested;
            _viewModel.ExtractTextOcrRequested -= OnExtractTextOcrRequested;
            _viewModel.Dispose();
        }

        base.OnClosed(e);
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The title shows the pixel size, so it is recomputed whenever the view model reports a
        // new DimensionsText.
        if (e.PropertyName == nameof(EditorViewModel.DimensionsText))
        {
            UpdateWindowTitle();
        }
    }

    private void UpdateWindowTitle()
    {
        if (_viewModel is not null)
        {
            // For example, a 1920 by 1080 document gives "ScnShot Editor — 1920 × 1080 px".
            Title = $"ScnShot Editor — {_viewModel.Document.Width} × {_viewModel.Document.Height} px";
        }
    }

    /// <summary>
    /// Declared async void because it is an event handler. The body sits in try/catch because an
    /// exception escaping it could not be observed by whoever raised the event. The status is set
    /// before the await so progress is visible during recognition.
    /// </summary>
    private async void OnExtractTextOcrRequested()
    {
        if (_viewModel is null || _ocrService is null || _clipboardService is null)
        {
            return;
        }

        try
        {
            _viewModel.StatusText = "🔤 Extracting text via Windows OCR…";
            string text = await _ocrService.RecognizeTextAsync(_viewModel.Document.Image);

            // An empty or whitespace-only result counts as no text found, and nothing is copied.
            if (string.IsNullOrWhiteSpace(text))
            {
                _viewModel.StatusText = "⚠ No text detected in capture";
                ToastNotificationWindow.ShowToast("⚠ No text detected", "Try selecting a sharper region with readable text.", isError: true, durationMs: 3000);
                return;
            }

            if (_clipboardService.TryCopyText(text))
            {
                // The count is the raw text length, so line breaks are included in it.
                _viewModel.StatusText = $"✓ Copied {text.Length} chars via OCR to clipboard";
                
                // The toast preview turns line breaks into spaces, trims, and caps the result at
                // 90 characters. For example, a 200-character result becomes its first 87
                // characters plus an ellipsis, 88 in all, while exactly 90 characters are left
                // whole.
                string cleanText = text.Replace("\r\n", " ").Replace('\n', ' ').Trim();
                if (cleanText.Length > 90)
                {
                    cleanText = cleanText.Substring(0, 87) + "…";
                }

                ToastNotificationWindow.ShowToast(
                    $"✓ Copied {text.Length} chars via OCR", 
                    $"\"{cleanText}\"", 
                    isError: false, 
                    durationMs: 3600);
            }
            else
            {
                _viewModel.StatusText = "⚠ Extracted text, but could not write to clipboard";
                ToastNotificationWindow.ShowToast("⚠ Clipboard error", "Could not copy OCR text to clipboard.", isError: true, durationMs: 3000);
            }
        }
        catch (System.Exception ex)
        {
            // Covers failures in both recognition and the clipboard step. These are reported only
            // in the status text, with no toast.
            AppLogger.Error("Editor OCR extraction failed.", ex);
            _viewModel.StatusText = "⚠ OCR error: " + ex.Message;
        }
    }

    /// <summary>
    /// Synchronous. The status reports either success with the image size or failure.
    /// </summary>
    private void OnCopyToClipboardRequested()
    {
        if (_viewModel is null || _exportService is null)
        {
            return;
        }

        bool success = _exportService.CopyToClipboard(_viewModel.Document);
        _viewModel.StatusText = success
            ? $"✓ Copied image ({_viewModel.Document.Width} × {_viewModel.Document.Height} px) to clipboard"
            : "⚠ Could not copy image to clipboard";
    }

    /// <summary>
    /// The export service receives this window and the settings read at save time. A null or blank
    /// returned path leaves the status text unchanged.
    /// </summary>
    private async void OnSavePngRequested()
    {
        if (_viewModel is null || _exportService is null)
        {
            return;
        }

        try
        {
            string? savedPath = await _exportService.SavePngAsync(
                this,
                _viewModel.Document,
                _settingsProvider?.Invoke());

            if (!string.IsNullOrWhiteSpace(savedPath))
            {
                _viewModel.StatusText = "✓ Saved: " + savedPath;
            }
        }
        catch (System.Exception ex)
        {
            AppLogger.Error("Failed to save PNG.", ex);
            _viewModel.StatusText = "⚠ Error saving PNG: " + ex.Message;
        }
    }

    private void OnFocusTextEditorRequested()
    {
        // Posted to the UI dispatcher so focusing happens after the current event work finishes.
        // The editor may have closed by then, so IsTextEditorOpen is checked again inside the
        // callback.
        Dispatcher.UIThread.Post(() =>
        {
            if (_inPlaceTextEditor is not null && _viewModel?.IsTextEditorOpen is true)
            {
                _inPlaceTextEditor.Focus();
                // Places the caret at the end of the existing text, so typing appends to it.
                _inPlaceTextEditor.CaretIndex = _inPlaceTextEditor.Text?.Length ?? 0;
            }
        });
    }

    /// <summary>
    /// Escape cancels the edit. Enter with Control held commits it; HasFlag also accepts
    /// Ctrl+Shift+Enter. Plain Enter is not handled here and reaches the TextBox. Both handled
    /// paths return focus to the canvas, so the window's tool shortcuts work again.
    /// </summary>
    private void OnInPlaceTextEditorKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        if (_viewModel is null || !_viewModel.IsTextEditorOpen)
        {
            return;
        }

        if (e.Key == Avalonia.Input.Key.Escape)
        {
            e.Handled = true;
            _viewModel.CancelTextEdit();
            _editorCanvas?.Focus();
        }
        else if (e.Key == Avalonia.Input.Key.Return && e.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Control))
        {
            e.Handled = true;
            _viewModel.CommitTextEdit();
            _editorCanvas?.Focus();
        }
    }

    private void OnDrawOptionClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Acts only for a button whose DataContext is an option. The flyout is hidden in either
        // case.
        if (sender is Button button && button.DataContext is ShapeOptionViewModel option)
        {
            _viewModel?.SelectDrawOption(option);
        }

        this.FindControl<SplitButton>("DrawSplitButton")?.Flyout?.Hide();
    }

    private void OnShapeOptionClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is Button button && button.DataContext is ShapeOptionViewModel option)
        {
            _viewModel?.SelectShapeOption(option);
        }

        this.FindControl<SplitButton>("ShapesSplitButton")?.Flyout?.Hide();
    }

    /// <summary>
    /// Same pattern as the option handlers: apply the swatch, then close the color dropdown.
    /// </summary>
    private void OnColorSwatchClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is Button button && button.DataContext is ColorSwatchViewModel option)
        {
            _viewModel?.SelectColorSwatch(option);
        }

        this.FindControl<Button>("ColorDropdownButton")?.Flyout?.Hide();
    }

    /// <summary>
    /// Unlike the draw, shape and color handlers, no flyout is closed here, so the preset list
    /// stays open.
    /// </summary>
    private void OnBeautifyPresetClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is Button button && button.DataContext is BeautifyPresetViewModel option)
        {
            _viewModel?.SelectBeautifyPreset(option);
        }
    }

    /// <summary>
    /// Flips based on the actual variant rather than the requested one. If the app follows the
    /// system theme, the toggle still switches to the opposite of what is currently shown.
    /// </summary>
    private void OnThemeToggleClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (Avalonia.Application.Current is null)
        {
            return;
        }

        bool isLight = ActualThemeVariant == Avalonia.Styling.ThemeVariant.Light;
        Avalonia.Application.Current.RequestedThemeVariant = isLight
            ? Avalonia.Styling.ThemeVariant.Dark
            : Avalonia.Styling.ThemeVariant.Light;

        UpdateThemeToggleLabel();
    }

    /// <summary>
    /// The label names the theme a click will switch to: "Dark" while light is shown, "Light"
    /// otherwise.
    /// </summary>
    private void UpdateThemeToggleLabel()
    {
        if (_themeToggleLabel is null)
        {
            return;
        }

        bool isLight = ActualThemeVariant == Avalonia.Styling.ThemeVariant.Light;
        _themeToggleLabel.Text = isLight ? "🌙 Dark" : "☀\uFE0F Light";
    }
}
