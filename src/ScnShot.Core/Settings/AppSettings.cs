/*
 * Holds user preferences for saving, export and post-capture behaviour, with defaults set through
 * property initializers. A folder fallback chooses a save location, and Clone gives an independent
 * copy with the same six values.
 */
using ScnShot.Core.Export;

namespace ScnShot.Core.Settings;

public sealed class AppSettings
{
    public string DefaultSaveFolder { get; set; } = GetDefaultPicturesFolder();

    public string FileNameTemplate { get; set; } = "ScnShot_{date}_{time}";

    public ExportFormat DefaultExportFormat { get; set; } = ExportFormat.Png;

    public int ExportQuality { get; set; } = 92;

    public PostCaptureAction DefaultPostCaptureAction { get; set; } = PostCaptureAction.AutoCopyAndOpenEditor;

    public BackupHotkeyPreset BackupHotkey { get; set; } = BackupHotkeyPreset.None;

    /// <summary>
    /// Returns a ScnShot subfolder of Pictures. If the Pictures path is empty, it returns the
    /// Desktop folder itself, with no subfolder.
    /// </summary>
    public static string GetDefaultPicturesFolder()
    {
        var pictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        if (!string.IsNullOrWhiteSpace(pictures))
        {
            return Path.Combine(pictures, "ScnShot");
        }

        return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    }

    /// <summary>
    /// Any new property has to be added here, or clones will silently fall back to its default.
    /// </summary>
    public AppSettings Clone() => new()
    {
        DefaultSaveFolder = DefaultSaveFolder,
        FileNameTemplate = FileNameTemplate,
        DefaultExportFormat = DefaultExportFormat,
        ExportQuality = ExportQuality,
        DefaultPostCaptureAction = DefaultPostCaptureAction,
        BackupHotkey = BackupHotkey
    };
}
