using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using ScnShot.Core.Export;
using ScnShot.Core.Model;
using ScnShot.Core.Platform;
using ScnShot.Core.Rendering;
using ScnShot.Core.Settings;
using SkiaSharp;

namespace ScnShot.App.Services;

/// <summary>
/// Exports flattened <see cref="CaptureDocument"/> images via image encoding and native file save dialog.
/// Full-resolution only — no resize, scaling, or DPI normalization.
/// </summary>
public sealed class ExportService
{
    private readonly IClipboardService _clipboardService;

    private static readonly FilePickerFileType ImageWebpFileType = new("WebP Image")
    {
        Patterns = ["*.webp"],
        MimeTypes = ["image/webp"],
    };

    public ExportService(IClipboardService clipboardService)
    {
        _clipboardService = clipboardService;
    }

    /// <summary>
    /// Prompts for a save location and writes the flattened image of <paramref name="document"/>
    /// in the format matching the chosen file name.
    /// Returns the saved path, or null if the user cancelled.
    /// </summary>
    public async Task<string> SavePngAsync(
        Window ownerWindow,
        CaptureDocument document,
        AppSettings settings = null)
    {
        ArgumentNullException.ThrowIfNull(ownerWindow);
        ArgumentNullException.ThrowIfNull(document);

        // A null settings argument means the dialog uses the defaults of a fresh AppSettings.
        var activeSettings = settings ?? new AppSettings();

        var storageProvider = ownerWindow.StorageProvider;

        IStorageFolder startFolder = null;
        // Any failure resolving the start folder, such as a relative path rejected by the Uri
        // constructor, is only logged. The dialog then opens at the platform's default location.
        try
        {
            var defaultFolder = activeSettings.DefaultSaveFolder;
            if (!string.IsNullOrWhiteSpace(defaultFolder))
            {
                // The folder is created first so the storage provider can resolve it on a first
                // run.
                Directory.CreateDirectory(defaultFolder);
                startFolder = await storageProvider.TryGetFolderFromPathAsync(new Uri(defaultFolder));
            }
        }
        catch (Exception folderException)
        {
            AppLogger.Warn("Could not resolve default save directory.", folderException);
        }

        var defaultFormat = activeSettings.DefaultExportFormat;
        var suggestedFileName = ImageExporter.GenerateFileName(
            activeSettings.FileNameTemplate,
            defaultFormat,
            document.Width,
            document.Height);

        // Prefer the configured format first so whichever platform/filter list is used,
        // the system honors the settings default.
        var fileTypeChoices = defaultFormat switch
        {
            ExportFormat.Jpeg => new[] { FilePickerFileTypes.ImageJpg, FilePickerFileTypes.ImagePng, ImageWebpFileType },
            ExportFormat.Webp => new[] { ImageWebpFileType, FilePickerFileTypes.ImagePng, FilePickerFileTypes.ImageJpg },
            _ => new[] { FilePickerFileTypes.ImagePng, FilePickerFileTypes.ImageJpg, ImageWebpFileType },
        };

        var file = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save Screenshot",
            SuggestedFileName = suggestedFileName,
            DefaultExtension = ImageExporter.GetExtension(defaultFormat).TrimStart('.'),
            ShowOverwritePrompt = true,
            SuggestedStartLocation = startFolder,
            FileTypeChoices = fileTypeChoices,
        });

        // A null result means the user cancelled. Nothing is encoded or written.
        if (file is null)
        {
            return null;
        }

        // Storage without a local path falls back to the bare file name, which still carries the
        // extension for format detection. The returned value may then be only a name.
        var savedLocation = file.TryGetLocalPath() ?? file.Name;
        // The user may pick a different type than the default, so the format follows the chosen
        // extension. The default applies only when the extension is not recognized.
        var chosenFormat = ImageExporter.DetectFormatFromPath(savedLocation, defaultFormat);
        var bytes = ImageExporter.Encode(document, chosenFormat, activeSettings.ExportQuality);

        // Unlike auto-save, failures while encoding or writing propagate to the caller.
        await using var stream = await file.OpenWriteAsync();
        await stream.WriteAsync(bytes);
        await stream.FlushAsync();

        AppLogger.Info($"Saved {chosenFormat} ({bytes.Length} bytes) to '{savedLocation}'.");
        return savedLocation;
    }

    /// <summary>
    /// Writes the flattened document to <paramref name="settings"/>.DefaultSaveFolder using the
    /// filename template and default format. Returns the absolute path on success, or null on failure.
    /// Failures are logged; callers should still offer manual save as fallback.
    /// </summary>
    public string AutoSaveToDefaultFolder(CaptureDocument document, AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(settings);

        try
        {
            // A null or empty DefaultSaveFolder throws here and ends in the catch, returning null.
            Directory.CreateDirectory(settings.DefaultSaveFolder);

            var fileName = ImageExporter.GenerateFileName(
                settings.FileNameTemplate,
                settings.DefaultExportFormat,
                document.Width,
                document.Height);

            var filePath = Path.Combine(settings.DefaultSaveFolder, fileName);
            var bytes = ImageExporter.Encode(document, settings.DefaultExportFormat, settings.ExportQuality);
            // An existing file with the generated name is replaced without prompting.
            File.WriteAllBytes(filePath, bytes);

            AppLogger.Info($"Auto-saved {settings.DefaultExportFormat} to '{filePath}'.");
            return filePath;
        }
        catch (Exception exception)
        {
            AppLogger.Error("Auto-save failed.", exception);
            return null;
        }
    }

    /// <summary>
    /// Flattens the document and places the PNG bytes + bitmap flavors on the system clipboard.
    /// </summary>
    /// <returns>True if flatten, encode, and clipboard write all succeeded.</returns>
    public bool CopyToClipboard(CaptureDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        // The constructor accepts a null service, so copying degrades to false instead of
        // throwing.
        if (_clipboardService is null)
        {
            AppLogger.Warn("Clipboard copy requested, but no IClipboardService is registered for the current OS.");
            return false;
        }

        try
        {
            // The flattened bitmap is disposed when the method returns, after TryCopyImage has
            // used it.
            using var flattened = DocumentRenderer.Flatten(document);
            // Encode to PNG in memory and hand both the PNG and the image to the clipboard service.
            var pngBytes = PngEncoder.Encode(flattened);
            bool copied = _clipboardService.TryCopyImage(flattened, pngBytes);

            // A false result from the clipboard service is returned without logging.
            if (copied)
            {
                AppLogger.Info(
                    $"Copied {document.Width}x{document.Height} image to clipboard ({pngBytes.Length} bytes PNG + CF_DIB).");
            }

            return copied;
        }
        catch (Exception exception)
        {
            AppLogger.Error("Failed to copy screenshot to clipboard.", exception);
            return false;
        }
    }
}
