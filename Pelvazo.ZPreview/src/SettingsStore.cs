/*
 * Reads and writes all settings as one camel-cased JSON file in a per-user application data
 * folder. A missing file, a null result, malformed JSON or an I/O error while loading yields fresh
 * default settings, while Save catches nothing.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelvazo.ZPreview;

public sealed class SettingsStore
{
    public static string DefaultSettingsDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Pelvazo",
        "ZPreview");

    /// <summary>
    /// Shared with PreviewSettingsService so that handler configurations use the same naming; null
    /// properties are left out when writing.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.General)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    private readonly string _settingsPath;

    public SettingsStore()
        : this(DefaultSettingsDirectory)
    {
    }

    public SettingsStore(string settingsDirectory)
    {
        // The folder is created up front so that Save can write without checking for it.
        Directory.CreateDirectory(settingsDirectory);
        _settingsPath = Path.Combine(settingsDirectory, "settings.json");
    }

    public string SettingsPath => _settingsPath;

    public string SettingsDirectory => Path.GetDirectoryName(_settingsPath) ?? DefaultSettingsDirectory;

    public ZPreviewSettings Load()
    {
        if (!File.Exists(_settingsPath))
            return new ZPreviewSettings();

        try
        {
            var json = File.ReadAllText(_settingsPath);
            // A JSON null literal deserializes to null, hence the fallback to defaults.
            return JsonSerializer.Deserialize<ZPreviewSettings>(json, JsonOptions) ?? new ZPreviewSettings();
        }
        catch (JsonException)
        {
            return new ZPreviewSettings();
        }
        catch (IOException)
        {
            return new ZPreviewSettings();
        }
    }

    public void Save(ZPreviewSettings settings)
    {
        var json = JsonSerializer.Serialize(settings, JsonOptions);
        File.WriteAllText(_settingsPath, json);
    }
}
