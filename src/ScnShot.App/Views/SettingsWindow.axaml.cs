/*
 * Shows a settings dialog that edits a private copy of the caller's AppSettings. The constructor
 * looks up the named controls and fills them from that copy. Change handlers keep the quality
 * label and the filename preview up to date. Save reads every control back into the copy and
 * exposes it through SavedSettings. Cancel, or closing the window any other way, leaves
 * SavedSettings null, so callers should check it after the window closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ScnShot.Core.Export;
using ScnShot.Core.Settings;
using System;
using System.Linq;

namespace ScnShot.App.Views;

/// <summary>
/// All user-configurable settings in one place: backup hotkey, post-capture
/// behavior, default export options, and filename template.
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// Cloned from the caller's settings so edits stay private until Save, when this same object is
    /// handed out as SavedSettings.
    /// </summary>
    private readonly AppSettings _workingCopy;

    // Scanned controls
    private readonly ComboBox? _backupHotkeyCombo;
    private readonly ComboBox? _postCaptureCombo;
    private readonly TextBox? _saveFolderTextBox;
    private readonly TextBox? _templateTextBox;
    private readonly TextBlock? _templatePreviewText;
    private readonly ComboBox? _exportFormatCombo;
    private readonly Slider? _qualitySlider;
    private readonly TextBlock? _qualityValueText;

    /// <summary>
    /// Returns the new settings if the user clicked "Save", or null if they cancelled.
    /// </summary>
    public AppSettings? SavedSettings { get; private set; }

    /// <summary>
    /// Falls back to a fresh AppSettings, so the controls show its default values.
    /// </summary>
    public SettingsWindow() : this(new AppSettings())
    {
    }

    public SettingsWindow(AppSettings currentSettings)
    {
        ArgumentNullException.ThrowIfNull(currentSettings);
        // The clone is taken before the XAML loads, so PopulateControls always has data to read.
        _workingCopy = currentSettings.Clone();
        InitializeComponent();

        // FindControl returns null when no control has that name, which is why every later use
        // checks for null first.
        _backupHotkeyCombo = this.FindControl<ComboBox>("BackupHotkeyCombo");
        _postCaptureCombo = this.FindControl<ComboBox>("PostCaptureCombo");
        _saveFolderTextBox = this.FindControl<TextBox>("SaveFolderTextBox");
        _templateTextBox = this.FindControl<TextBox>("TemplateTextBox");
        _templatePreviewText = this.FindControl<TextBlock>("TemplatePreviewText");
        _exportFormatCombo = this.FindControl<ComboBox>("ExportFormatCombo");
        _qualitySlider = this.FindControl<Slider>("QualitySlider");
        _qualityValueText = this.FindControl<TextBlock>("QualityValueText");

        PopulateControls();
    }

    private void PopulateControls()
    {
        if (_backupHotkeyCombo != null)
        {
            // The enum's numeric value is used directly as the item index, so the combo items must
            // be listed in the same order as the enum members.
            _backupHotkeyCombo.SelectedIndex = (int)_workingCopy.BackupHotkey;
        }

        if (_postCaptureCombo != null)
        {
            _postCaptureCombo.SelectedIndex = (int)_workingCopy.DefaultPostCaptureAction;
        }

        if (_saveFolderTextBox != null)
        {
            _saveFolderTextBox.Text = _workingCopy.DefaultSaveFolder;
        }

        if (_templateTextBox != null)
        {
            _templateTextBox.Text = _workingCopy.FileNameTemplate;
        }

        if (_exportFormatCombo != null)
        {
            _exportFormatCombo.SelectedIndex = (int)_workingCopy.DefaultExportFormat;
        }

        if (_qualitySlider != null)
        {
            // Out-of-range stored values are pulled into 50–100, so 40 shows as 50, and the label
            // below shows the same clamped number.
            _qualitySlider.Value = Math.Clamp(_workingCopy.ExportQuality, 50, 100);
        }

        if (_qualityValueText != null)
        {
            _qualityValueText.Text = $"{Math.Clamp(_workingCopy.ExportQuality, 50, 100)}%";
        }

        UpdateTemplatePreview();
    }

    private void OnTemplateChanged(object? sender, Avalonia.Controls.TextChangedEventArgs e)
    {
        UpdateTemplatePreview();
    }

    private void OnFormatChanged(object? sender, SelectionChangedEventArgs e)
    {
        UpdateTemplatePreview();
    }

    private void OnQualityChanged(object? sender, Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        if (_qualityValueText != null)
        {
            // The slider can report fractional values, so it is rounded for display, for example
            // 87.6 shows as "88%".
            _qualityValueText.Text = $"{Math.Round(e.NewValue)}%";
        }
    }

    private void UpdateTemplatePreview()
    {
        if (_templatePreviewText == null)
        {
            return;
        }

        // SelectedIndex is -1 when nothing is selected, and a missing combo yields 0; both map to
        // the first format.
        var format = (ExportFormat)Math.Max(0, _exportFormatCombo?.SelectedIndex ?? 0);
        // Uses a sample 1280×720 size. The raw, untrimmed template text is passed as typed.
        var preview = ImageExporter.GenerateFileName(
            _templateTextBox?.Text,
            format,
            1280,
            720,
            null);
        _templatePreviewText.Text = $"Preview: {preview}";
    }

    private async void OnBrowseFolderClicked(object? sender, RoutedEventArgs e)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new Avalonia.Platform.Storage.FolderPickerOpenOptions
        {
            Title = "Choose Default Save Folder",
            AllowMultiple = false,
        });

        // A cancelled picker returns no folders, so this yields null and the text box is left
        // unchanged.
        var folder = folders.FirstOrDefault();
        // A folder that has no local path also yields null and is ignored.
        var path = folder?.TryGetLocalPath();
        if (!string.IsNullOrWhiteSpace(path) && _saveFolderTextBox != null)
        {
            _saveFolderTextBox.Text = path;
        }
    }

    private void OnSaveClicked(object? sender, RoutedEventArgs e)
    {
        _workingCopy.BackupHotkey = (BackupHotkeyPreset)Math.Max(0, _backupHotkeyCombo?.SelectedIndex ?? 0);
        _workingCopy.DefaultPostCaptureAction = (PostCaptureAction)Math.Max(0, _postCaptureCombo?.SelectedIndex ?? 0);
        // A blank folder falls back to the Pictures default; any other value is trimmed.
        _workingCopy.DefaultSaveFolder = string.IsNullOrWhiteSpace(_saveFolderTextBox?.Text)
            ? AppSettings.GetDefaultPicturesFolder()
            : _saveFolderTextBox.Text.Trim();
        // A blank template falls back to the built-in default pattern.
        _workingCopy.FileNameTemplate = string.IsNullOrWhiteSpace(_templateTextBox?.Text)
            ? "ScnShot_{date}_{time}"
            : _templateTextBox.Text.Trim();
        _workingCopy.DefaultExportFormat = (ExportFormat)Math.Max(0, _exportFormatCombo?.SelectedIndex ?? 0);
        // With no slider the quality defaults to 92; otherwise the value is rounded to an integer.
        _workingCopy.ExportQuality = (int)Math.Round(_qualitySlider?.Value ?? 92);

        SavedSettings = _workingCopy;
        Close();
    }

    private void OnCancelClicked(object? sender, RoutedEventArgs e)
    {
        // Set explicitly to null; closing the window without Save also leaves it null, because
        // nothing else assigns it.
        SavedSettings = null;
        Close();
    }

    /// <summary>
    /// Loads the XAML, which must happen before any FindControl lookup.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
