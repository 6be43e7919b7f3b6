using System.Text;
using AudioMapper;

namespace AudioCapture;

/// <summary>
/// One latency setting: BufferedMilliseconds sizes the capture buffer, RequestedLatencyMs the
/// output device's buffer.
/// </summary>
public sealed record LatencyProfile(string Id, string Label, int BufferedMilliseconds, int RequestedLatencyMs);

/// <summary>
/// The switches the window shows for the running chain and the two reports built from it. The
/// Protect stage and the session routing assist live in the engine, so every mixer it is handed
/// gets them.
/// </summary>
public sealed class DiagRuntimeState
{
    public const string DefaultLatencyProfileId = "stable";

    private readonly CaptureEngine engine;

    public DiagRuntimeState(CaptureEngine engine)
    {
        this.engine = engine;
    }

    /// <summary>
    /// From the shortest delay to the safest. A shorter capture buffer drops audio sooner when the
    /// output falls behind.
    /// </summary>
    public static IReadOnlyList<LatencyProfile> LatencyProfiles { get; } =
    [
        new("ultralow", "Ultra Low (20 ms)", 100, 20),
        new("low", "Low (40 ms)", 200, 40),
        new("stable", "Stable (100 ms)", 400, 100)
    ];

    /// <summary>
    /// Unknown or null ids give the "stable" profile.
    /// </summary>
    public static LatencyProfile GetLatencyProfile(string? id) =>
        LatencyProfiles.FirstOrDefault(profile => string.Equals(profile.Id, id, StringComparison.OrdinalIgnoreCase))
        ?? LatencyProfiles.First(profile => profile.Id == DefaultLatencyProfileId);

    public bool SafetyEnabled => engine.ProtectionEnabled;
    public bool UsePerChannelEq { get; set; }
    public string? OutputSpeakerConfigOption { get; set; }
    public bool UseDynamicMix { get; set; } = true;
    public bool DcFilterEnabled { get; set; }

    public bool SessionRoutingAssistEnabled
    {
        get => engine.SessionRoutingAssistEnabled;
        set => engine.SessionRoutingAssistEnabled = value;
    }

    /// <summary>
    /// Turns the mixer's Protect stage on or off. Turning it on also puts the preset's protection
    /// gains back into the running mixer.
    /// </summary>
    public void SetSafetyEnabled(bool on, AudioMapperPreset preset)
    {
        engine.ProtectionEnabled = on;
        if (!on || engine.Mixer is not { } mixer)
        {
            return;
        }

        mixer.MasterProtectionMaxGain = (float)preset.MasterProtectionMaxGain;
        var gains = mixer.ChannelProtectionMaxGain;
        gains[0] = (float)preset.FrontLeftChannelProtectionMaxGain;
        gains[1] = (float)preset.FrontRightChannelProtectionMaxGain;
        gains[2] = (float)preset.CenterChannelProtectionMaxGain;
        gains[3] = (float)preset.LfeChannelProtectionMaxGain;
        gains[4] = (float)preset.RearLeftChannelProtectionMaxGain;
        gains[5] = (float)preset.RearRightChannelProtectionMaxGain;
        gains[6] = (float)preset.SideLeftChannelProtectionMaxGain;
        gains[7] = (float)preset.SideRightChannelProtectionMaxGain;
    }

    /// <summary>
    /// The loaded chain as it will run, followed by a line for each thing to check first.
    /// </summary>
    public string PreflightReport
    {
        get
        {
            var layout = engine.Layout;
            var profile = engine.LatencyProfile;
            var bindings = engine.SessionRouting.Bindings.Values;
            var mixer = engine.Mixer;
            var report = new StringBuilder();
            report.AppendLine($"Input: {(engine.CurrentInputId.Length > 0 ? engine.CurrentInputId : "none")}");
            report.AppendLine($"Output: {engine.CurrentOutputId ?? "none"}");
            report.AppendLine(layout == null
                ? "Layout: none"
                : $"Layout: {layout.Name} ({string.Join(", ", layout.Speakers.Select(speaker => SpeakerTargetMapper.TargetToSpeakerId(speaker)))})");
            if (OutputSpeakerConfigOption != null)
            {
                report.AppendLine($"Speaker configuration: {OutputSpeakerConfigOption}");
            }

            report.AppendLine($"Latency: {profile.Label}, capture buffer {profile.BufferedMilliseconds} ms, output {profile.RequestedLatencyMs} ms");
            report.AppendLine($"Balance: {engine.MasterBalance:+0.00;-0.00;0.00} on {(engine.MasterBalanceRearOnly ? "the rear pair only" : "all pairs")}");
            report.AppendLine($"Sessions: {bindings.Count(binding => binding.Enabled)} of {engine.SessionRouting.Bindings.Count} routed{(SessionRoutingAssistEnabled ? ", routing assist on" : string.Empty)}");
            report.AppendLine($"EQ: {(UsePerChannelEq ? "per-channel" : "pre-mix")}, DC filter {OnOff(DcFilterEnabled)}, safety {OnOff(SafetyEnabled)}, dynamic mix {OnOff(UseDynamicMix)}");
            report.Append(mixer == null
                ? "Mixer: idle"
                : $"Mixer: running, {mixer.WaveFormat.SampleRate} Hz, {mixer.WaveFormat.Channels} channels");

            if (engine.CurrentInputId.Length == 0)
            {
                report.Append("\nCheck: no input device is loaded.");
            }

            if (engine.CurrentOutputId == null)
            {
                report.Append("\nCheck: no output device is loaded.");
            }

            if (mixer != null && layout != null && layout.Speakers.Any(speaker => (int)speaker >= mixer.WaveFormat.Channels))
            {
                report.Append("\nCheck: the output has fewer channels than the layout has speakers.");
            }

            if (!SafetyEnabled)
            {
                report.Append("\nCheck: safety is off, nothing limits the output.");
            }

            return report.ToString();
        }
    }

    /// <summary>
    /// Levels of the running mix per speaker of the loaded layout, with a hint. Without a running
    /// mixer there is nothing to measure.
    /// </summary>
    public string CalibrationReport
    {
        get
        {
            if (engine.Mixer is not { } mixer)
            {
                return "Start mapping to calibrate: the levels come from the running mix.";
            }

            var channels = Math.Min(mixer.WaveFormat.Channels, mixer.ChannelPeaks.Length);
            var targets = engine.SpeakerMapping?.ActiveTargets
                ?? Enumerable.Range(0, channels).Select(index => (TargetOutChannel)index).ToHashSet();
            var report = new StringBuilder();
            report.AppendLine($"Output peak {mixer.LastOutputPeak:0}%, master volume {engine.MasterVolume * 100:0}%");
            foreach (var target in targets.Where(target => (int)target < channels).OrderBy(target => target))
            {
                var index = (int)target;
                report.AppendLine($"{SpeakerTargetMapper.TargetToSpeakerId(target)}: peak {mixer.ChannelPeaks[index]:0}%, limiter {mixer.OutputCompressorReduction[index] * 100:0}%, ceiling {mixer.MasterProtectionMaxGain * mixer.ChannelProtectionMaxGain[index]:0.00}");
            }

            report.AppendLine($"Input normalisation {mixer.InputNormalizationActivity * 100:0}%, pre-master {mixer.PreMasterNormalizationActivity * 100:0}%, density reduction {mixer.DensityReduction * 100:0}%");
            report.Append(mixer.MaxOutputCompressorReduction > 0.25f
                ? "Hint: protection is pulling the output down; lower the channel levels."
                : mixer.LastOutputPeak < 1f
                    ? "Hint: no signal reaches the output yet."
                    : "Hint: levels are within range.");
            return report.ToString();
        }
    }

    private static string OnOff(bool on) => on ? "on" : "off";
}
