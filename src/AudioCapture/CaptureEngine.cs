using System.Numerics;
using AudioMapper;

namespace AudioCapture;

/// <summary>
/// What the window runs against: the engine holding the loaded chain and the diagnostics that
/// report on it.
/// </summary>
public sealed class AudioRuntime
{
    public AudioRuntime()
    {
        Engine = new CaptureEngine();
        Diagnostics = new DiagRuntimeState(Engine);
    }

    public CaptureEngine Engine { get; }
    public DiagRuntimeState Diagnostics { get; }
}

/// <summary>
/// Texts describing the loaded chain for the transport panel.
/// </summary>
public sealed record TransportDeviceProfile(string DisplayText, string OutputFormatText, string EqRateText, string SourceFormatText);

/// <summary>
/// The speakers the loaded layout plays on.
/// </summary>
public sealed class SpeakerMapping
{
    public SpeakerMapping(IEnumerable<TargetOutChannel> targets)
    {
        ActiveTargets = new HashSet<TargetOutChannel>(targets);
    }

    public HashSet<TargetOutChannel> ActiveTargets { get; }
}

/// <summary>
/// One band of a speaker's EQ: its own gain, or bypassed so it follows the reference gain.
/// </summary>
public struct SpeakerFilterState
{
    public double GainDb { get; set; }
    public bool Bypassed { get; set; }
}

/// <summary>
/// The per-speaker EQ has the same ten bands as the main equalizer.
/// </summary>
public static class SpeakerEq
{
    public const int NumBands = 10;
}

/// <summary>
/// The band edits of one speaker's EQ section. A band not edited since the last Clear is
/// bypassed, so it follows the reference gains given with it.
/// </summary>
public sealed class SpeakerEqEditBuffer
{
    private readonly SpeakerFilterState[] bands = new SpeakerFilterState[SpeakerEq.NumBands];

    public SpeakerEqEditBuffer()
    {
        Clear();
    }

    /// <summary>
    /// Records one band's gain and returns a copy of all bands.
    /// </summary>
    public SpeakerFilterState[] Set(int band, double gainDb)
    {
        bands[band] = new SpeakerFilterState { GainDb = gainDb };
        return (SpeakerFilterState[])bands.Clone();
    }

    public void Clear()
    {
        Array.Fill(bands, new SpeakerFilterState { Bypassed = true });
    }
}

/// <summary>
/// The loaded device chain: device ids, speaker layout, session bindings and the per-speaker EQ.
/// The engine opens no audio device. What changes the sound goes to the mixer of the running
/// mapping, which the window hands over with AttachMixer, and again to every later mixer.
/// </summary>
public sealed class CaptureEngine
{
    private const int SpeakerCount = 8;

    private readonly double[][] speakerEqGains = Enumerable.Range(0, SpeakerCount)
        .Select(_ => new double[SpeakerEq.NumBands])
        .ToArray();
    private readonly double[] speakerTrims = new double[SpeakerCount];
    private double masterVolume = 1;
    private bool protectionEnabled = true;

    public CaptureEngine()
    {
        TransportDeviceProfile = BuildTransportProfile();
    }

    /// <summary>
    /// Empty while no input is loaded.
    /// </summary>
    public string CurrentInputId { get; private set; } = string.Empty;
    public string? CurrentOutputId { get; private set; }

    /// <summary>
    /// 0..1; values outside are clamped.
    /// </summary>
    public double MasterVolume
    {
        get => masterVolume;
        set => masterVolume = Math.Clamp(value, 0, 1);
    }

    public SpeakerLayout? Layout { get; private set; }
    public SpeakerMapping? SpeakerMapping { get; private set; }
    public TransportDeviceProfile TransportDeviceProfile { get; private set; }
    public SessionRoutingTable SessionRouting { get; } = new();

    /// <summary>
    /// The running mixer, null while no mapping runs.
    /// </summary>
    public MixedWaveProvider? Mixer { get; private set; }

    /// <summary>
    /// The mixer's Protect stage (safety mode).
    /// </summary>
    public bool ProtectionEnabled
    {
        get => protectionEnabled;
        set
        {
            protectionEnabled = value;
            Mixer?.ProtectionEnabled = value;
        }
    }

    public bool SessionRoutingAssistEnabled { get; set; }

    /// <summary>
    /// The latency profile last chosen and the balance mode the chain was last applied with, for
    /// the reports.
    /// </summary>
    public LatencyProfile LatencyProfile { get; private set; } = DiagRuntimeState.GetLatencyProfile(null);
    public bool MasterBalanceRearOnly { get; private set; }
    public double MasterBalance { get; private set; }

    /// <summary>
    /// A null layout leaves no speaker mapping.
    /// </summary>
    public void LoadDeviceChain(string captureId, string? outputId, SpeakerLayout? layout)
    {
        CurrentInputId = captureId ?? string.Empty;
        CurrentOutputId = string.IsNullOrEmpty(outputId) ? null : outputId;
        Layout = layout;
        SpeakerMapping = layout == null ? null : new SpeakerMapping(layout.Speakers);
        TransportDeviceProfile = BuildTransportProfile();
    }

    /// <summary>
    /// Takes the latency profile chosen since the chain was last applied, for the reports.
    /// </summary>
    public void SetLatencyProfile(LatencyProfile latencyProfile)
    {
        LatencyProfile = latencyProfile;
        TransportDeviceProfile = BuildTransportProfile();
    }

    /// <summary>
    /// Records the latency profile and balance mode (rearOnly below zero: the rear pair only).
    /// With the assist on, a session with no binding of its own that came back under a new pair
    /// id takes over the binding its executable left behind, which is then dropped.
    /// </summary>
    public void ApplySessionRoutingAssist(IEnumerable<SessionSource> sources, int rearOnly, LatencyProfile latencyProfile, double masterBalance)
    {
        MasterBalanceRearOnly = rearOnly < 0;
        MasterBalance = masterBalance;
        SetLatencyProfile(latencyProfile);
        if (!SessionRoutingAssistEnabled)
        {
            return;
        }

        var current = sources.ToList();
        var currentPairIds = current.Select(source => source.PairId).ToHashSet(StringComparer.Ordinal);
        foreach (var source in current.Where(source => !SessionRouting.Bindings.ContainsKey(source.PairId)))
        {
            var left = SessionRouting.Bindings.FirstOrDefault(pair =>
                !currentPairIds.Contains(pair.Key) &&
                string.Equals(pair.Value.ExecutableName, source.SessionName, StringComparison.OrdinalIgnoreCase));
            if (left.Value is not { } old)
            {
                continue;
            }

            SessionRouting.Remove(left.Key);
            SetSessionBinding(source.PairId, new AudioRouting.SessionSourceBinding
            {
                PairId = source.PairId,
                ProcessId = source.SessionProcessId,
                ExecutableName = old.ExecutableName,
                DisplayName = source.Description,
                Enabled = old.Enabled,
                RecordingDeviceId = old.RecordingDeviceId,
                Left = old.Left,
                Right = old.Right
            });
        }
    }

    /// <summary>
    /// Stores the binding under pairId, replacing any earlier one.
    /// </summary>
    public void SetSessionBinding(string pairId, AudioRouting.SessionSourceBinding binding)
    {
        SessionRouting.Set(pairId, binding);
    }

    /// <summary>
    /// The mixer gets the Protect stage state and every speaker EQ that is not flat; null
    /// detaches the stopped one.
    /// </summary>
    public void AttachMixer(MixedWaveProvider? mixer)
    {
        Mixer = mixer;
        if (mixer != null)
        {
            mixer.ProtectionEnabled = protectionEnabled;
            for (var channel = 0; channel < SpeakerCount; channel++)
            {
                if (speakerTrims[channel] != 0 || speakerEqGains[channel].Any(gain => gain != 0))
                {
                    mixer.SetSpeakerEq(channel, (double[])speakerEqGains[channel].Clone(), speakerTrims[channel]);
                }
            }
        }

        TransportDeviceProfile = BuildTransportProfile();
    }

    /// <summary>
    /// Sets one speaker's EQ: each band takes its own gain, or referenceGains[band] when it is
    /// bypassed.
    /// </summary>
    public void SetSpeakerEq(TargetOutChannel channel, SpeakerFilterState[] bands, double trimDb, double[] referenceGains)
    {
        var index = (int)channel;
        var gains = speakerEqGains[index];
        for (var band = 0; band < SpeakerEq.NumBands; band++)
        {
            gains[band] = bands[band].Bypassed ? referenceGains[band] : bands[band].GainDb;
        }

        speakerTrims[index] = trimDb;
        Mixer?.SetSpeakerEq(index, (double[])gains.Clone(), trimDb);
    }

    /// <summary>
    /// The front left speaker's band gains.
    /// </summary>
    public T[] Channel1Eq<T>() where T : INumber<T> =>
        speakerEqGains[(int)TargetOutChannel.FrontLeft].Select(gain => T.CreateChecked(gain)).ToArray();

    /// <summary>
    /// Makes the EQ of one speaker flat, or with CurrentSpeakerConfiguration of every speaker of
    /// the loaded layout (all eight without one). Returns a copy of the captured gains, for the
    /// caller to carry over.
    /// </summary>
    public double[] ResetSpeakerEq(double[] captured, TargetOutChannel scope)
    {
        IEnumerable<TargetOutChannel> targets = scope == TargetOutChannel.CurrentSpeakerConfiguration
            ? SpeakerMapping?.ActiveTargets ?? Enumerable.Range(0, SpeakerCount).Select(index => (TargetOutChannel)index)
            : [scope];
        foreach (var target in targets)
        {
            var index = (int)target;
            Array.Clear(speakerEqGains[index]);
            speakerTrims[index] = 0;
            Mixer?.SetSpeakerEq(index, new double[SpeakerEq.NumBands], 0);
        }

        return (double[])captured.Clone();
    }

    private TransportDeviceProfile BuildTransportProfile()
    {
        var format = Mixer?.WaveFormat;
        var layout = Layout == null ? "no speaker layout" : $"{Layout.Name}, {Layout.Speakers.Count} speakers";
        return new TransportDeviceProfile(
            $"{LatencyProfile.Id.ToUpperInvariant()} | {LatencyProfile.Label} | {layout}",
            format != null
                ? $"{format.SampleRate} Hz, {format.Channels} ch, 32-bit float"
                : CurrentOutputId == null ? "Waiting for output" : "Output loaded, idle",
            format != null ? $"Speaker EQ at {format.SampleRate} Hz" : "Speaker EQ idle",
            CurrentInputId.Length == 0 ? "Waiting for source" : Mixer != null ? "Capturing" : "Source loaded, idle");
    }
}
