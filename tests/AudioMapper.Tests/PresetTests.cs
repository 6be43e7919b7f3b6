/*
 * Tests the preset store's static helpers: saving into a folder and rebuilding the catalog,
 * cleaning names and making them unique, finding a preset by device pair, and rejecting text that
 * is not a preset. Tests that write files use their own GUID-named temp folder and delete it at
 * the end.
 */
using AudioCapture;
using AudioMapper;
using Xunit;
using static AudioMapper.PresetStore;

namespace AudioMapper.Tests;

public class PresetTests
{
    /// <summary>
    /// A fresh folder per call, so tests never see each other's saved presets.
    /// </summary>
    private static string NewStoreDirectory() => Path.Combine(Path.GetTempPath(), "AudioMapperTests", Guid.NewGuid().ToString("N"));

    private static AudioMapperPreset MakePreset(string source, string output)
    {
        // Non-default values in several fields, so the fingerprint comparison checks that each one
        // survives a save and load.
        var preset = new AudioMapperPreset { RecordingDeviceName = source, PlaybackDeviceName = output, MidGain = 1.2, SideLeftChannelProtectionMaxGain = 0.5 };
        preset.ChannelLevels[2] = 0.8f;
        preset.Routes[11] = true;
        preset.EqBands[9] = -3;
        preset.ActiveSpeakers[3] = true;
        return preset;
    }

    [Fact]
    public void SavedPresetReadsBackEqualAfterCustomAndTheFileLessBuiltIns()
    {
        var store = NewStoreDirectory();
        var saved = MakePreset("in-1", "out-1");
        // The colon and outer spaces are removed on save; the name reads back as "Movie Night".
        SavePresetToFile(store, " Movie: Night ", saved);

        var catalog = BuildPresetCollection(store);

        // The catalog lists "custom" and four built-ins first, then each saved preset tagged
        // "user:" plus its name.
        Assert.Equal(new[] { "custom", "stereo-focus", "cinema-51", "wide-71", "vocal-center", "user:Movie Night" }, catalog.Select(p => p.Tag));
        // Built-in presets have no file in the store folder.
        Assert.False(File.Exists(GetPresetFilePath(store, catalog[2].Name)));
        Assert.Equal("Movie Night", catalog[5].Name);
        Assert.Equal(GetFingerprint(saved), GetFingerprint(catalog[5]));
        Directory.Delete(store, true);
    }

    [Fact]
    public void NamesAreSanitisedCleanedAndMadeUnique()
    {
        // Forbidden characters are dropped and outer spaces trimmed, but the inner space stays: "
        // a<b>|/ c?* " becomes "ab c".
        Assert.Equal("ab c", SanitizePresetName("  a<b>|/ c?* "));
        Assert.Equal(string.Empty, SanitizePresetName(null));
        // The extension and the " (2)" suffix are stripped, and the double space collapses to one.
        Assert.Equal("Movie Night", CleanImportedPresetBaseName("Movie  Night (2).spreset"));
        Assert.Equal(string.Empty, CleanImportedPresetBaseName(""));
        // Names clash regardless of case ("movie"), and "(2)" is also taken, so the result is
        // "(3)".
        Assert.Equal("Movie (3)", CreateUniquePresetName("Movie", new[] { "movie", "Movie (2)" }));
        Assert.Equal("Free", CreateUniquePresetName("Free", new[] { "Movie" }));
        // A blank name falls back to "Preset", which is taken, so it becomes "Preset (2)".
        Assert.Equal("Preset (2)", CreateUniquePresetName(" ", new[] { "Preset" }));
    }

    [Fact]
    public void DevicePairFindsItsStoredPresetAndNoneForAnUnknownPair()
    {
        var store = NewStoreDirectory();
        SavePresetToFile(store, "Desk", MakePreset("in-1", "out-1"));
        SavePresetToFile(store, "Den", MakePreset("in-1", "out-2"));
        var catalog = BuildPresetCollection(store);

        // Device names match regardless of case.
        Assert.Equal("Den", FindPresetForDevicePair(catalog, "IN-1", "out-2")?.Name);
        Assert.Null(FindPresetForDevicePair(catalog, "in-2", "out-1"));
        // Empty device names match no preset.
        Assert.Null(FindPresetForDevicePair(catalog, "", ""));
        Directory.Delete(store, true);
    }

    [Theory]
    [InlineData("not json")]
    [InlineData("[]")]
    [InlineData("{\"Preset\":null,\"OutputDeviceId\":\"x\"}")]
    [InlineData("{\"ChannelLevels\":[1],\"Routes\":[],\"EqBands\":[],\"ActiveSpeakers\":[]}")]
    [InlineData("{\"Label\":\"Quad\",\"LayoutId\":\"5.1\",\"ActiveSpeakers\":null}")]
    public void TextThatIsNotAPresetOrSpeakerDefinitionGivesNull(string json)
    {
        // Each case must give null from both parsers, with no exception.
        Assert.Null(DeserializePreset(json));
        Assert.Null(SpeakerConfigDefs.DeserializeDefinition(json));
    }
}
