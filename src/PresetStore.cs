using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AudioMapper;

/// <summary>
/// A stored preset as the mixer side keeps it, keyed "user:&lt;name&gt;".
/// </summary>
public sealed class PresetFile
{
    public string Name { get; set; } = string.Empty;

    public AudioMapperPreset? Settings { get; set; }
}

/// <summary>
/// The mapping state of a preset without its name, tag and loudness fingerprint, so two presets with the
/// same devices and values compare equal.
/// </summary>
public sealed record PresetFingerprint(string RecordingDeviceName, string PlaybackDeviceName, string Values);

/// <summary>
/// The preset catalog and the named presets stored as .spreset files in one folder.
/// </summary>
public static class PresetStore
{
    public const string PresetFileExtension = ".spreset";
    public const string CustomPresetTag = "custom";
    public const string UserPresetTagPrefix = "user:";
    private const string DefaultPresetName = "Preset";

    /// <summary>
    /// The entries before the stored presets: "Custom" (edited settings, index 0) and the four built-ins,
    /// whose values live in the window's ApplyPreset and which have no file.
    /// </summary>
    private static readonly (string Tag, string Name)[] BuiltInEntries =
    {
        (CustomPresetTag, "Custom"),
        ("stereo-focus", "Stereo Focus"),
        ("cinema-51", "Cinema 5.1"),
        ("wide-71", "Wide 7.1"),
        ("vocal-center", "Vocal Center")
    };

    /// <summary>
    /// Characters Windows does not allow in a file name.
    /// </summary>
    private static readonly char[] InvalidNameCharacters = "<>:\"/\\|?*".ToCharArray();

    private static readonly Regex CopyCounterSuffix = new(@"\s*\(\d+\)$");
    private static readonly Regex WhitespaceRun = new(@"\s+");
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };
    private static readonly string[] FingerprintExcludedProperties =
    {
        nameof(AudioMapperPreset.Name),
        nameof(AudioMapperPreset.Tag),
        nameof(AudioMapperPreset.MetadataFingerprint),
        nameof(AudioMapperPreset.RecordingDeviceName),
        nameof(AudioMapperPreset.PlaybackDeviceName)
    };

    /// <summary>
    /// Trims the name and drops characters a file name cannot hold. Null gives an empty string.
    /// </summary>
    public static string SanitizePresetName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return string.Empty;
        }

        var kept = name.Where(c => !char.IsControl(c) && Array.IndexOf(InvalidNameCharacters, c) < 0).ToArray();
        return new string(kept).Trim();
    }

    /// <summary>
    /// Turns an imported file's name back into a base name: no .spreset or .json extension, no " (2)"
    /// counter from an earlier copy, single spaces. For example, "Movie  Night (2).spreset" gives "Movie Night".
    /// </summary>
    public static string CleanImportedPresetBaseName(string name)
    {
        var cleaned = name.Trim();
        foreach (var extension in new[] { PresetFileExtension, ".json" })
        {
            if (cleaned.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
            {
                cleaned = cleaned[..^extension.Length];
            }
        }

        cleaned = CopyCounterSuffix.Replace(cleaned.Trim(), string.Empty);
        return WhitespaceRun.Replace(cleaned, " ").Trim();
    }

    /// <summary>
    /// The name itself when no reserved name equals it (ignoring case), else the first free "Name (2)",
    /// "Name (3)", ... An empty name stands for "Preset".
    /// </summary>
    public static string CreateUniquePresetName(string name, IEnumerable<string> reserved)
    {
        var taken = new HashSet<string>(reserved, StringComparer.OrdinalIgnoreCase);
        var baseName = string.IsNullOrWhiteSpace(name) ? DefaultPresetName : name.Trim();
        if (!taken.Contains(baseName))
        {
            return baseName;
        }

        var number = 2;
        while (taken.Contains($"{baseName} ({number})"))
        {
            number++;
        }

        return $"{baseName} ({number})";
    }

    public static string GetPresetFilePath(string directory, string name) =>
        Path.Combine(directory, SanitizePresetName(name) + PresetFileExtension);

    /// <summary>
    /// Writes the preset under its sanitized name, replacing a file of that name. The preset takes that
    /// name and the matching "user:" tag.
    /// </summary>
    public static void SavePresetToFile(string directory, string name, AudioMapperPreset preset)
    {
        var presetName = SanitizePresetName(name);
        preset.Name = presetName;
        preset.Tag = UserPresetTagPrefix + presetName;
        Directory.CreateDirectory(directory);
        File.WriteAllText(GetPresetFilePath(directory, presetName), SerializePreset(preset));
    }

    public static string SerializePreset(AudioMapperPreset preset) => JsonSerializer.Serialize(preset, WriteOptions);

    /// <summary>
    /// Null when the text is not JSON, lacks a required array, or an array has the wrong length, so a
    /// file that is not a preset is never applied.
    /// </summary>
    public static AudioMapperPreset? DeserializePreset(string json)
    {
        AudioMapperPreset? preset;
        try
        {
            preset = JsonSerializer.Deserialize<AudioMapperPreset>(json);
        }
        catch (JsonException)
        {
            return null;
        }

        if (preset == null ||
            preset.ChannelLevels?.Length != 8 ||
            preset.Routes?.Length != 16 ||
            preset.EqBands?.Length != 10 ||
            preset.ActiveSpeakers?.Length != 8 ||
            preset.PairEq?.Length != 4 ||
            (preset.SpeakerEqualizer != null &&
             (preset.SpeakerEqualizer.FrontLeft?.Length != 10 || preset.SpeakerEqualizer.FrontRight?.Length != 10)))
        {
            return null;
        }

        return preset;
    }

    /// <summary>
    /// The combo's catalog: Custom, the four built-ins, then every readable preset file in the folder by
    /// name. A stored preset is named after its file and tagged "user:&lt;name&gt;".
    /// </summary>
    public static List<AudioMapperPreset> BuildPresetCollection(string storeDirectory)
    {
        var presets = BuiltInEntries.Select(entry => new AudioMapperPreset { Name = entry.Name, Tag = entry.Tag }).ToList();
        if (!Directory.Exists(storeDirectory))
        {
            return presets;
        }

        var files = Directory.GetFiles(storeDirectory, "*" + PresetFileExtension)
            .OrderBy(path => Path.GetFileNameWithoutExtension(path), StringComparer.OrdinalIgnoreCase);
        foreach (var path in files)
        {
            var preset = DeserializePreset(File.ReadAllText(path));
            if (preset == null)
            {
                continue;
            }

            preset.Name = Path.GetFileNameWithoutExtension(path);
            preset.Tag = UserPresetTagPrefix + preset.Name;
            presets.Add(preset);
        }

        return presets;
    }

    public static bool IsStoredPreset(AudioMapperPreset preset) =>
        preset.Tag.StartsWith(UserPresetTagPrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The first stored preset made for this source and output; null when either id is empty or none matches.
    /// </summary>
    public static AudioMapperPreset? FindPresetForDevicePair(IEnumerable<AudioMapperPreset> presets, string? recordingDeviceName, string? playbackDeviceName)
    {
        if (string.IsNullOrEmpty(recordingDeviceName) || string.IsNullOrEmpty(playbackDeviceName))
        {
            return null;
        }

        return presets.FirstOrDefault(preset =>
            IsStoredPreset(preset) &&
            string.Equals(preset.RecordingDeviceName, recordingDeviceName, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(preset.PlaybackDeviceName, playbackDeviceName, StringComparison.OrdinalIgnoreCase));
    }

    public static PresetFingerprint GetFingerprint(AudioMapperPreset preset)
    {
        var values = JsonSerializer.SerializeToNode(preset)!.AsObject();
        foreach (var property in FingerprintExcludedProperties)
        {
            values.Remove(property);
        }

        return new PresetFingerprint(preset.RecordingDeviceName ?? string.Empty, preset.PlaybackDeviceName ?? string.Empty, values.ToJsonString());
    }
}
