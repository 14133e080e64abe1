/*
 * Tests persistence of AppSettings to JSON through AppSettingsStore. It covers a full round trip,
 * fallback to defaults for missing or unreadable files, and repair of blank or out-of-range values
 * on load. Fields gathers the compared properties into one tuple so a single equality checks them
 * all.
 */
using ScnShot.Core.Export;
using ScnShot.Core.Settings;
using Xunit;

namespace ScnShot.Tests.Core;

public class SettingsTests
{
    private static object Fields(AppSettings s) =>
        (s.DefaultSaveFolder, s.FileNameTemplate, s.DefaultExportFormat, s.ExportQuality, s.DefaultPostCaptureAction, s.BackupHotkey);

    [Fact]
    public void Save_then_Load_round_trips_every_field()
    {
        using var temp = new TempDirectory();
        // The nested folder does not exist yet, so saving here also requires the store to create
        // the parent directories.
        var path = Path.Combine(temp.Path, "nested", "settings.json");
        var settings = new AppSettings
        {
            DefaultSaveFolder = Path.Combine(temp.Path, "shots"),
            FileNameTemplate = "cap_{w}x{h}",
            DefaultExportFormat = ExportFormat.Webp,
            ExportQuality = 55,
            DefaultPostCaptureAction = PostCaptureAction.AutoSaveAndOpenEditor,
            BackupHotkey = BackupHotkeyPreset.CtrlAltS,
        };

        new AppSettingsStore(path).Save(settings);

        // A second store instance reads the file from disk, so nothing can come from in-memory
        // state.
        Assert.Equal(Fields(settings), Fields(new AppSettingsStore(path).Load()));
    }

    /// <summary>
    /// A missing file, malformed JSON and a JSON null must each yield default settings.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("{ this is not json")]
    [InlineData("null")]
    public void Load_returns_defaults_for_missing_or_unreadable_file(string? content)
    {
        using var temp = new TempDirectory();
        var path = Path.Combine(temp.Path, "settings.json");
        if (content is not null) File.WriteAllText(path, content);

        Assert.Equal(Fields(new AppSettings()), Fields(new AppSettingsStore(path).Load()));
    }

    [Fact]
    public void Load_repairs_blank_fields_and_clamps_quality()
    {
        using var temp = new TempDirectory();
        var path = Path.Combine(temp.Path, "settings.json");
        // Blank strings must fall back to defaults, and a quality of 900 is clamped to 100. A
        // hotkey stored as an enum name still loads.
        File.WriteAllText(path, """{ "DefaultSaveFolder": " ", "FileNameTemplate": "", "ExportQuality": 900, "BackupHotkey": "CtrlShiftX" }""");

        var loaded = new AppSettingsStore(path).Load();

        var defaults = new AppSettings();
        Assert.Equal((defaults.DefaultSaveFolder, defaults.FileNameTemplate, 100, BackupHotkeyPreset.CtrlShiftX),
            (loaded.DefaultSaveFolder, loaded.FileNameTemplate, loaded.ExportQuality, loaded.BackupHotkey));
    }
}
