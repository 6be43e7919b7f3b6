using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using AudioCapture;

namespace AudioMapper;

/// <summary>
/// The saved session: the mapping snapshot, the selected preset, the chosen devices, the
/// walkthrough choice and the user's speaker configurations. Stored as JSON beside the trial file.
/// </summary>
public sealed class AppSettings
{
    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = true };

    /// <summary>
    /// Folder under the user's local application data that holds settings, trial state and presets.
    /// </summary>
    public static string DataDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AudioMapper");

    public static string SettingsPath { get; } = Path.Combine(DataDirectory, "settings.json");

    public static string TrialStatePath { get; } = Path.Combine(DataDirectory, "trial.json");

    public static string PresetDirectory { get; } = Path.Combine(DataDirectory, "Presets");

    public AudioMapperPreset? Preset { get; set; }

    /// <summary>
    /// "custom", a built-in preset key or "user:&lt;name&gt;".
    /// </summary>
    public string PresetTag { get; set; } = PresetStore.CustomPresetTag;

    public string? SourceDeviceId { get; set; }

    public bool SourceUseLoopback { get; set; }

    public string? OutputDeviceId { get; set; }

    public bool SuppressWalkthroughAutoOpen { get; set; }

    public List<SpeakerConfigDefinition> UserSpeakerConfigs { get; set; } = new();

    /// <summary>
    /// Returns null when the file does not exist or does not hold settings JSON, so nothing is
    /// restored from it.
    /// </summary>
    public static AppSettings? Load(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Creates the folder if needed and overwrites any earlier file.
    /// </summary>
    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, SerializerOptions));
    }
}

/// <summary>
/// Written once at the first launch; the trial runs for seven days from FirstLaunchedUtc.
/// </summary>
public sealed class TrialState
{
    public DateTime FirstLaunchedUtc { get; set; }
}
