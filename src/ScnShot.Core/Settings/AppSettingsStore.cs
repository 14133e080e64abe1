/*
 * Persists AppSettings as indented JSON, with enums written as their names. Load never throws: any
 * failure or unusable content returns a fresh AppSettings with defaults. Values that are read back
 * are repaired, with blank text restored and quality clamped. Save writes to a temporary file and
 * moves it over the settings file.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ScnShot.Core.Settings;

public sealed class AppSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// A null or blank path selects the per-user local application data location.
    /// </summary>
    public AppSettingsStore(string? settingsFilePath = null)
    {
        SettingsFilePath = string.IsNullOrWhiteSpace(settingsFilePath)
            ? GetDefaultSettingsFilePath()
            : settingsFilePath;
    }

    public string SettingsFilePath { get; }

    public static string GetDefaultSettingsFilePath()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(localAppData, "ScnShot", "settings.json");
    }

    public AppSettings Load()
    {
        try
        {
            if (File.Exists(SettingsFilePath))
            {
                var json = File.ReadAllText(SettingsFilePath);
                // Keys missing from the JSON keep the initializer defaults of AppSettings. A
                // literal JSON null gives null and falls through to the defaults.
                var settings = JsonSerializer.Deserialize<AppSettings>(json, JsonOptions);
                if (settings is not null)
                {
                    if (string.IsNullOrWhiteSpace(settings.DefaultSaveFolder))
                    {
                        settings.DefaultSaveFolder = AppSettings.GetDefaultPicturesFolder();
                    }

                    if (string.IsNullOrWhiteSpace(settings.FileNameTemplate))
                    {
                        settings.FileNameTemplate = "ScnShot_{date}_{time}";
                    }

                    // Out-of-range quality is clamped into the range 10 to 100. For example, 0
                    // becomes 10 and 150 becomes 100.
                    settings.ExportQuality = Math.Clamp(settings.ExportQuality, 10, 100);
                    return settings;
                }
            }
        }
        catch
        {
        }

        // Reached when the file is missing, when it deserializes to null, or when reading or
        // parsing threw.
        return new AppSettings();
    }

    public void Save(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        var directory = Path.GetDirectoryName(SettingsFilePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var json = JsonSerializer.Serialize(settings, JsonOptions);
        // The JSON is written in full beside the target and then moved over it. If the write is
        // interrupted, the existing settings.json is left as it was and only the .tmp file is
        // affected.
        var tempPath = SettingsFilePath + ".tmp";
        File.WriteAllText(tempPath, json);
        File.Move(tempPath, SettingsFilePath, overwrite: true);
    }
}
