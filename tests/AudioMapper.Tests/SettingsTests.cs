/*
 * Saves AppSettings to a per-test temp file and checks that it reads back field for field, that a
 * missing or truncated file loads as null, and that latency tags resolve to profiles, with the
 * shared stable profile used for unknown or null tags.
 */
using AudioCapture;
using AudioMapper;
using Xunit;
using static AudioMapper.PresetStore;

namespace AudioMapper.Tests;

public class SettingsTests
{
    /// <summary>
    /// A fresh GUID folder per call; the folder is not created here, and the round-trip test calls
    /// Save without creating it first.
    /// </summary>
    private static string NewSettingsPath() =>
        Path.Combine(Path.GetTempPath(), "AudioMapperTests", Guid.NewGuid().ToString("N"), "settings.json");

    [Fact]
    public void SavedSettingsReadBackWithPresetDevicesAndUserSpeakers()
    {
        var path = NewSettingsPath();
        // Non-default values in several preset fields, so the fingerprint comparison checks that
        // they round-trip.
        var preset = new AudioMapperPreset { Tag = "user:Night", MidGain = 1.3, LatencyProfile = "ultralow" };
        preset.ChannelLevels[4] = 0.7f;
        preset.Routes[9] = true;
        preset.ActiveSpeakers[5] = true;
        new AppSettings
        {
            Preset = preset,
            PresetTag = "user:Night",
            SourceDeviceId = "{in}",
            SourceUseLoopback = true,
            OutputDeviceId = "{out}",
            SuppressWalkthroughAutoOpen = true,
            UserSpeakerConfigs = { new SpeakerConfigDefinition { Id = "user-1", Label = "Desk", LayoutId = "5.1", ActiveSpeakers = { "FL", "FR", "C" } } }
        }.Save(path);

        // Load returns null when nothing can be restored, which is why the next check uses "?.".
        var loaded = AppSettings.Load(path);

        Assert.NotNull(loaded?.Preset);
        Assert.Equal(GetFingerprint(preset), GetFingerprint(loaded.Preset));
        Assert.Equal(("user:Night", "{in}", true, "{out}", true),
            (loaded.PresetTag, loaded.SourceDeviceId, loaded.SourceUseLoopback, loaded.OutputDeviceId, loaded.SuppressWalkthroughAutoOpen));
        var definition = Assert.Single(loaded.UserSpeakerConfigs);
        Assert.Equal(("user-1", "Desk", "5.1"), (definition.Id, definition.Label, definition.LayoutId));
        // The ids "FL", "FR" and "C" resolve to these channels; Order() sorts the set first, so
        // the check does not depend on its order.
        Assert.Equal(new[] { TargetOutChannel.FrontLeft, TargetOutChannel.FrontRight, TargetOutChannel.Center }, definition.GetOutChannels().Order());
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }

    [Fact]
    public void MissingOrCorruptFileRestoresNothing()
    {
        var path = NewSettingsPath();
        // A path whose folder does not exist yet must also give null.
        Assert.Null(AppSettings.Load(path));

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Valid JSON that stops mid-object.
        File.WriteAllText(path, "{ \"PresetTag\": \"cinema-51\", \"Preset\": ");
        Assert.Null(AppSettings.Load(path));
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }

    [Fact]
    public void LatencyTagFindsItsProfileAndAnUnknownTagTheStableDefault()
    {
        var ultraLow = DiagRuntimeState.GetLatencyProfile("ultralow");
        var stable = DiagRuntimeState.GetLatencyProfile("stable");

        Assert.Equal("ultralow", ultraLow.Id);
        // The ultralow profile requests less latency and buffers less than stable.
        Assert.True(ultraLow.RequestedLatencyMs < stable.RequestedLatencyMs && ultraLow.BufferedMilliseconds < stable.BufferedMilliseconds);
        // Assert.Same requires the very same stable instance for an unknown tag, not an equal
        // copy.
        Assert.Same(stable, DiagRuntimeState.GetLatencyProfile("no-such-profile"));
        Assert.Same(stable, DiagRuntimeState.GetLatencyProfile(null));
    }
}
