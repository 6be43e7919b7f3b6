using System.Text.Json.Serialization;
using AudioCapture;

namespace AudioMapper;

/// <summary>
/// One snapshot of the mapping controls, as stored in .spreset files, in the saved session and as the
/// items of the preset combo. Arrays follow the mixer's channel order FL, FR, C, LFE, RL, RR, SL, SR.
/// </summary>
public sealed class AudioMapperPreset
{
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// "custom", a built-in preset key, or "user:&lt;name&gt;" for a stored preset.
    /// </summary>
    public string Tag { get; set; } = PresetStore.CustomPresetTag;

    /// <summary>
    /// Endpoint id of the source device; empty when none.
    /// </summary>
    public string RecordingDeviceName { get; set; } = string.Empty;

    /// <summary>
    /// Endpoint id of the output device; empty when none.
    /// </summary>
    public string PlaybackDeviceName { get; set; } = string.Empty;

    [JsonRequired]
    public float[] ChannelLevels { get; set; } = new float[8];

    /// <summary>
    /// Row-major, eight outputs per input: input 1 with output 3 is slot 11.
    /// </summary>
    [JsonRequired]
    public bool[] Routes { get; set; } = new bool[16];

    public double FrontPairBalance { get; set; }
    public double FrontPairFade { get; set; } = 1;
    public double CenterLfeBalance { get; set; }
    public double CenterLfeFade { get; set; } = 1;
    public double RearPairBalance { get; set; }
    public double RearPairFade { get; set; } = 1;
    public double SidePairBalance { get; set; }
    public double SidePairFade { get; set; } = 1;
    public double MidGain { get; set; } = 1;
    public double SideGain { get; set; } = 1;
    public double StereoPan { get; set; }

    /// <summary>
    /// Gains in dB of the ten bands, 31 Hz to 16 kHz.
    /// </summary>
    [JsonRequired]
    public double[] EqBands { get; set; } = new double[10];

    /// <summary>
    /// Pair EQ on for front, center/LFE, rear and side.
    /// </summary>
    public bool[] PairEq { get; set; } = new bool[4];

    public bool PerChannelEqMode { get; set; }

    public string SpeakerConfigId { get; set; } = SpeakerConfigDefs.StereoId;

    [JsonRequired]
    public bool[] ActiveSpeakers { get; set; } = new bool[8];

    public string LatencyProfile { get; set; } = DiagRuntimeState.DefaultLatencyProfileId;

    public double MasterProtectionMaxGain { get; set; } = 1;
    public double FrontLeftChannelProtectionMaxGain { get; set; } = 1;
    public double FrontRightChannelProtectionMaxGain { get; set; } = 1;
    public double CenterChannelProtectionMaxGain { get; set; } = 1;
    public double LfeChannelProtectionMaxGain { get; set; } = 1;
    public double RearLeftChannelProtectionMaxGain { get; set; } = 1;
    public double RearRightChannelProtectionMaxGain { get; set; } = 1;
    public double SideLeftChannelProtectionMaxGain { get; set; } = 1;
    public double SideRightChannelProtectionMaxGain { get; set; } = 1;

    public bool MasterBalanceRearOnly { get; set; }

    /// <summary>
    /// The per-speaker EQ of the front pair; null in a preset saved without it.
    /// </summary>
    public SpeakerEqualizerState? SpeakerEqualizer { get; set; }

    public string? MetadataFingerprint { get; set; }
}

/// <summary>
/// Band gains in dB of the front left and front right per-speaker equalizers, ten each.
/// </summary>
public sealed class SpeakerEqualizerState
{
    public double[] FrontLeft { get; set; } = new double[10];

    public double[] FrontRight { get; set; } = new double[10];
}
