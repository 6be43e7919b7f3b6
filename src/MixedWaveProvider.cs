using System;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace AudioMapper;

/// <summary>
/// The mapping mixer. It reads the captured stereo source and writes up to eight speaker
/// channels (FL, FR, C, LFE, RL, RR, SL, SR) through the stages Input > EQ > Mix > Shape >
/// speaker EQ > DC filter > Protect. Routes and levels are read from the caller's arrays on every
/// read, so route toggles and level sliders act on the running mix.
/// </summary>
public sealed class MixedWaveProvider : ISampleProvider
{
    private const int MaxChannels = 8;
    private const int PairCount = 4;
    // Density control: bands split at 200 Hz and 4 kHz; a band louder than about -12 dBFS RMS is
    // compressed 3:1.
    private const float DensityThreshold = 0.25f;
    private const float DensityRatio = 3f;
    // The output compressor starts at 80 % of a channel's ceiling, at 4:1, before the hard limit.
    private const float CompressorKnee = 0.8f;
    private const float CompressorRatio = 4f;
    // A decaying meter reading below this shows nothing on any display and is taken as 0.
    private const float MeterFloor = 1e-4f;

    private readonly ISampleProvider source;
    private readonly float[] channelLevels;
    private readonly bool[,] routeMatrix;
    private readonly int inputChannels;
    private readonly int outputChannels;
    /// <summary>
    /// Channels that carry a mix: those below deviceChannels, at most eight. Any further output
    /// channel stays silent.
    /// </summary>
    private readonly int mixedChannels;

    private readonly Equalizer preMixEq;
    private readonly Equalizer[] pairEqs = new Equalizer[PairCount];
    private readonly bool[] pairEqEnabled = new bool[PairCount];
    private readonly WaveFormat speakerEqFormat;
    private readonly Equalizer?[] speakerEqs = new Equalizer?[MaxChannels];
    private readonly float[] speakerTrims = [1, 1, 1, 1, 1, 1, 1, 1];

    // Per-sample smoothing coefficients, from time constants at the mixer's sample rate.
    private readonly float fastAttack;
    private readonly float slowAttack;
    private readonly float fastRelease;
    private readonly float slowRelease;
    private readonly float lowSplit;
    private readonly float highSplit;
    private readonly float dcPole;

    private float inputGain = 1;
    private float preMasterGain = 1;
    private readonly float[] pairGains = [1, 1, 1, 1];
    private readonly float[] channelGains = [1, 1, 1, 1, 1, 1, 1, 1];
    private readonly float[] compressorEnvelopes = new float[MaxChannels];
    private readonly float[] lowStates = new float[MaxChannels];
    private readonly float[] highStates = new float[MaxChannels];
    private readonly float[] bandPowers = new float[3];
    private readonly float[] bandGains = [1, 1, 1];
    private readonly float[] framePowers = new float[3];
    private readonly float[] bandReductions = new float[3];
    private float densityPower;
    private float densityPeak;
    private readonly float[] dcInputs = new float[MaxChannels];
    private readonly float[] dcOutputs = new float[MaxChannels];
    private readonly float[] pairLevelGains = new float[MaxChannels];
    private readonly float[] ceilings = new float[MaxChannels];
    private float inputPeak;
    private readonly float[] preProtectionPeaks = new float[MaxChannels];
    private float[] inputBuffer = [];
    private float[] stereoBuffer = [];
    private float[] eqBuffer = [];

    public MixedWaveProvider(ISampleProvider source, float[] channelLevels, bool[,] routeMatrix, int deviceChannels, WaveFormat outputFormat)
    {
        this.source = source;
        this.channelLevels = channelLevels;
        this.routeMatrix = routeMatrix;
        WaveFormat = outputFormat;
        inputChannels = source.WaveFormat.Channels;
        outputChannels = outputFormat.Channels;
        mixedChannels = Math.Min(Math.Min(deviceChannels, outputChannels), Math.Min(MaxChannels, routeMatrix.GetLength(1)));

        var rate = outputFormat.SampleRate;
        preMixEq = new Equalizer(new InPlaceSource(WaveFormat.CreateIeeeFloatWaveFormat(rate, 2)));
        for (var pair = 0; pair < PairCount; pair++)
        {
            pairEqs[pair] = new Equalizer(new InPlaceSource(WaveFormat.CreateIeeeFloatWaveFormat(rate, 2)));
        }
        speakerEqFormat = WaveFormat.CreateIeeeFloatWaveFormat(rate, 1);

        fastAttack = Coefficient(rate, 2);
        slowAttack = Coefficient(rate, 20);
        fastRelease = Coefficient(rate, 100);
        slowRelease = Coefficient(rate, 400);
        lowSplit = 1f - MathF.Exp(-2f * MathF.PI * 200f / rate);
        highSplit = 1f - MathF.Exp(-2f * MathF.PI * 4000f / rate);
        // A DC blocker with its corner near 20 Hz.
        dcPole = 1f - (2f * MathF.PI * 20f / rate);
    }

    public WaveFormat WaveFormat { get; }

    /// <summary>
    /// When on, the EQ runs after the mix on each output pair whose pair EQ is on; when off, one
    /// EQ runs on the stereo input before the mix.
    /// </summary>
    public bool UsePerChannelEqMode { get; set; }

    public float FrontPairBalance { get; set; }
    public float FrontPairFade { get; set; } = 1;
    public float CenterLfeBalance { get; set; }
    public float CenterLfeFade { get; set; } = 1;
    public float RearPairBalance { get; set; }
    public float RearPairFade { get; set; } = 1;
    public float SidePairBalance { get; set; }
    public float SidePairFade { get; set; } = 1;
    public float MidGain { get; set; } = 1;
    public float SideGain { get; set; } = 1;
    /// <summary>
    /// The speakers that play, by channel. The caller's array is read on every read, like the
    /// levels; an inactive speaker gets nothing from the mix.
    /// </summary>
    public bool[] ActiveSpeakers { get; set; } = [true, true, true, true, true, true, true, true];
    /// <summary>
    /// -1 keeps only the left input, 1 only the right.
    /// </summary>
    public float StereoPan { get; set; }
    public bool DcFilterEnabled { get; set; }
    /// <summary>
    /// The safety mode: input and pre-master normalisation, pair normalisers, channel peak
    /// normalisation and the output compressor/limiter. Off, none of them act.
    /// </summary>
    public bool ProtectionEnabled { get; set; } = true;
    /// <summary>
    /// The Shape stage: three-band density control on the mix.
    /// </summary>
    public bool DensityEnabled { get; set; } = true;
    /// <summary>
    /// With ChannelProtectionMaxGain, the ceiling of each channel's limiter: master x channel,
    /// never above full scale.
    /// </summary>
    public float MasterProtectionMaxGain { get; set; } = 1;
    public float[] ChannelProtectionMaxGain { get; } = [1, 1, 1, 1, 1, 1, 1, 1];

    /// <summary>
    /// Peaks on the meters' 0..100 scale, held until DecayMeterState lowers them.
    /// </summary>
    public float LastOutputPeak { get; private set; }
    public float[] ChannelPeaks { get; } = new float[MaxChannels];

    /// <summary>
    /// Gain reductions and activity, 0..1, held until DecayMeterState lowers them.
    /// </summary>
    public float InputNormalizationActivity { get; private set; }
    public float PreMasterNormalizationActivity { get; private set; }
    public float DensityScore { get; private set; }
    public float DensityReduction { get; private set; }
    public float LowBandDensityReduction { get; private set; }
    public float MidBandDensityReduction { get; private set; }
    public float HighBandDensityReduction { get; private set; }
    public float MaxOutputCompressorReduction { get; private set; }
    public float[] PairNormalizerReduction { get; } = new float[PairCount];
    public float[] OutputCompressorReduction { get; } = new float[MaxChannels];
    public float[] ChannelPeakNormalizationActivity { get; } = new float[MaxChannels];

    public static WaveFormat CreateMixerOutputFormat(int sampleRate, int channels) =>
        WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels);

    /// <summary>
    /// Float device formats take the float mix as it is; 16- and 24-bit PCM formats are converted.
    /// The result always reports the device's own format, channel mask included.
    /// </summary>
    public static IWaveProvider CreateWaveProviderForDevice(ISampleProvider source, WaveFormat deviceFormat)
    {
        var standard = deviceFormat is WaveFormatExtensible extensible ? extensible.ToStandardWaveFormat() : deviceFormat;
        return standard switch
        {
            { Encoding: WaveFormatEncoding.IeeeFloat, BitsPerSample: 32 } => new FloatWaveProvider(source, deviceFormat),
            { Encoding: WaveFormatEncoding.Pcm, BitsPerSample: 16 } => new DeviceFormatWaveProvider(new SampleToWaveProvider16(source), deviceFormat),
            { Encoding: WaveFormatEncoding.Pcm, BitsPerSample: 24 } => new DeviceFormatWaveProvider(new SampleToWaveProvider24(source), deviceFormat),
            _ => throw new NotSupportedException($"The output device format ({deviceFormat}) is not supported.")
        };
    }

    /// <summary>
    /// Sets one band of the pre-mix EQ and of every pair EQ; bands run 0 (31 Hz) to 9 (16 kHz).
    /// </summary>
    public void SetEqBandGain(int band, float gainDb)
    {
        preMixEq.SetBandGain(band, gainDb);
        foreach (var pairEq in pairEqs)
        {
            pairEq.SetBandGain(band, gainDb);
        }
    }

    public void SetPairEqEnabled(int pair, bool enabled) => pairEqEnabled[pair] = enabled;

    /// <summary>
    /// Sets one speaker's own 10-band EQ and trim, applied after the mix. A flat EQ is bypassed.
    /// </summary>
    public void SetSpeakerEq(int channel, double[] bandGainsDb, double trimDb)
    {
        var bands = Math.Min(bandGainsDb.Length, Equalizer.BandFrequencies.Length);
        var flat = true;
        for (var band = 0; band < bands; band++)
        {
            flat &= Math.Abs(bandGainsDb[band]) < 0.01;
        }

        speakerTrims[channel] = (float)Math.Pow(10, trimDb / 20);
        if (flat)
        {
            speakerEqs[channel] = null;
            return;
        }

        var equalizer = new Equalizer(new InPlaceSource(speakerEqFormat));
        for (var band = 0; band < bands; band++)
        {
            equalizer.SetBandGain(band, (float)bandGainsDb[band]);
        }
        speakerEqs[channel] = equalizer;
    }

    public int Read(float[] buffer, int offset, int count)
    {
        var frames = count / outputChannels;
        Grow(ref inputBuffer, frames * inputChannels);
        Grow(ref stereoBuffer, frames * 2);
        frames = source.Read(inputBuffer, 0, frames * inputChannels) / inputChannels;

        var protect = ProtectionEnabled;
        ReadInput(frames, protect);
        if (!UsePerChannelEqMode)
        {
            preMixEq.Read(stereoBuffer, 0, frames * 2);
        }

        Mix(buffer, offset, frames);
        if (UsePerChannelEqMode)
        {
            for (var pair = 0; pair < PairCount && pair * 2 < mixedChannels; pair++)
            {
                if (pairEqEnabled[pair])
                {
                    ApplyEq(pairEqs[pair], buffer, offset, pair * 2, 2, frames);
                }
            }
        }

        if (DensityEnabled)
        {
            Shape(buffer, offset, frames);
        }

        for (var ch = 0; ch < mixedChannels; ch++)
        {
            var speakerEq = speakerEqs[ch];
            if (speakerEq != null)
            {
                ApplyEq(speakerEq, buffer, offset, ch, 1, frames);
            }

            var trim = speakerTrims[ch];
            if (trim != 1f)
            {
                for (var frame = 0; frame < frames; frame++)
                {
                    buffer[offset + (frame * outputChannels) + ch] *= trim;
                }
            }
        }

        Finish(buffer, offset, frames, protect);
        return frames * outputChannels;
    }

    /// <summary>
    /// Multiplies every meter reading by factor, so the displays fall between signal peaks. A
    /// reading that falls below MeterFloor goes to 0, as the product alone stops short of it.
    /// </summary>
    public void DecayMeterState(float factor)
    {
        LastOutputPeak = Decay(LastOutputPeak, factor);
        InputNormalizationActivity = Decay(InputNormalizationActivity, factor);
        PreMasterNormalizationActivity = Decay(PreMasterNormalizationActivity, factor);
        DensityScore = Decay(DensityScore, factor);
        DensityReduction = Decay(DensityReduction, factor);
        LowBandDensityReduction = Decay(LowBandDensityReduction, factor);
        MidBandDensityReduction = Decay(MidBandDensityReduction, factor);
        HighBandDensityReduction = Decay(HighBandDensityReduction, factor);
        MaxOutputCompressorReduction = Decay(MaxOutputCompressorReduction, factor);
        inputPeak = Decay(inputPeak, factor);
        for (var ch = 0; ch < MaxChannels; ch++)
        {
            ChannelPeaks[ch] = Decay(ChannelPeaks[ch], factor);
            OutputCompressorReduction[ch] = Decay(OutputCompressorReduction[ch], factor);
            ChannelPeakNormalizationActivity[ch] = Decay(ChannelPeakNormalizationActivity[ch], factor);
            preProtectionPeaks[ch] = Decay(preProtectionPeaks[ch], factor);
        }
        for (var pair = 0; pair < PairCount; pair++)
        {
            PairNormalizerReduction[pair] = Decay(PairNormalizerReduction[pair], factor);
        }
    }

    public LiveStats GetLiveStats() => new()
    {
        InputPeakAbs = inputPeak,
        MasterMeter = LastOutputPeak,
        DensityLowLoss = LowBandDensityReduction * 100,
        DensityMidLoss = MidBandDensityReduction * 100,
        DensityHighLoss = HighBandDensityReduction * 100,
        PreNormalizationFrontLeftLevel = preProtectionPeaks[0],
        PreNormalizationFrontRightLevel = preProtectionPeaks[1],
        PreNormalizationCenterLevel = preProtectionPeaks[2],
        PreNormalizationLfeLevel = preProtectionPeaks[3],
        PreNormalizationRearLeftLevel = preProtectionPeaks[4],
        PreNormalizationRearRightLevel = preProtectionPeaks[5],
        PreNormalizationSideLeftLevel = preProtectionPeaks[6],
        PreNormalizationSideRightLevel = preProtectionPeaks[7],
        FrontLeftPeakRisk = PeakRisk(0),
        FrontRightPeakRisk = PeakRisk(1),
        CenterPeakRisk = PeakRisk(2),
        LfePeakRisk = PeakRisk(3),
        RearLeftPeakRisk = PeakRisk(4),
        RearRightPeakRisk = PeakRisk(5),
        SideLeftPeakRisk = PeakRisk(6),
        SideRightPeakRisk = PeakRisk(7),
        RearLeftLevel = ChannelPeaks[4] / 100,
        RearRightLevel = ChannelPeaks[5] / 100
    };

    /// <summary>
    /// Input stage: takes the first two source channels (a mono source feeds both) and, under
    /// protection, pulls an input hotter than full scale back to it.
    /// </summary>
    private void ReadInput(int frames, bool protect)
    {
        var peak = 0f;
        var reduction = 0f;
        for (var frame = 0; frame < frames; frame++)
        {
            var left = inputBuffer[frame * inputChannels];
            var right = inputChannels > 1 ? inputBuffer[(frame * inputChannels) + 1] : left;
            var level = Math.Max(Math.Abs(left), Math.Abs(right));
            peak = Math.Max(peak, level);
            if (protect)
            {
                inputGain = Follow(inputGain, level, 1f, slowAttack, slowRelease);
                left *= inputGain;
                right *= inputGain;
                reduction = Math.Max(reduction, 1f - inputGain);
            }

            stereoBuffer[frame * 2] = left;
            stereoBuffer[(frame * 2) + 1] = right;
        }

        inputPeak = Math.Max(inputPeak, Math.Min(peak, 1f));
        InputNormalizationActivity = Math.Max(InputNormalizationActivity, reduction);
    }

    /// <summary>
    /// Mix stage: mid/side gain and pan on the input, then each active output channel sums its
    /// routed inputs, times its level and its pair's balance and fade.
    /// </summary>
    private void Mix(float[] buffer, int offset, int frames)
    {
        SetPairLevelGains(0, FrontPairBalance, FrontPairFade);
        SetPairLevelGains(1, CenterLfeBalance, CenterLfeFade);
        SetPairLevelGains(2, RearPairBalance, RearPairFade);
        SetPairLevelGains(3, SidePairBalance, SidePairFade);
        var midGain = MidGain;
        var sideGain = SideGain;
        var pan = Math.Clamp(StereoPan, -1f, 1f);
        var leftPan = pan > 0 ? 1f - pan : 1f;
        var rightPan = pan < 0 ? 1f + pan : 1f;
        var inputs = Math.Min(2, routeMatrix.GetLength(0));
        var activeSpeakers = ActiveSpeakers;

        for (var frame = 0; frame < frames; frame++)
        {
            var left = stereoBuffer[frame * 2];
            var right = stereoBuffer[(frame * 2) + 1];
            var mid = (left + right) * 0.5f * midGain;
            var side = (left - right) * 0.5f * sideGain;
            left = (mid + side) * leftPan;
            right = (mid - side) * rightPan;

            var index = offset + (frame * outputChannels);
            for (var ch = 0; ch < outputChannels; ch++)
            {
                var sum = 0f;
                if (ch < mixedChannels && activeSpeakers[ch])
                {
                    for (var input = 0; input < inputs; input++)
                    {
                        if (routeMatrix[input, ch])
                        {
                            sum += input == 0 ? left : right;
                        }
                    }

                    sum *= channelLevels[ch] * pairLevelGains[ch];
                }

                buffer[index + ch] = sum;
            }
        }
    }

    /// <summary>
    /// Balance -1..1 turns down the pair's right (or LFE) speaker below 0 and its left (or
    /// centre) speaker above 0; fade is a gain on both.
    /// </summary>
    private void SetPairLevelGains(int pair, float balance, float fade)
    {
        balance = Math.Clamp(balance, -1f, 1f);
        fade = Math.Max(0f, fade);
        pairLevelGains[pair * 2] = fade * (balance > 0 ? 1f - balance : 1f);
        pairLevelGains[(pair * 2) + 1] = fade * (balance < 0 ? 1f + balance : 1f);
    }

    /// <summary>
    /// Shape stage: splits each channel into low, mid and high bands that sum back to the
    /// channel, and compresses a band whose RMS on the loudest channel passes the threshold.
    /// </summary>
    private void Shape(float[] buffer, int offset, int frames)
    {
        Array.Clear(bandReductions);
        var score = 0f;
        for (var frame = 0; frame < frames; frame++)
        {
            var index = offset + (frame * outputChannels);
            Array.Clear(framePowers);
            var framePower = 0f;
            for (var ch = 0; ch < mixedChannels; ch++)
            {
                var x = buffer[index + ch];
                lowStates[ch] += lowSplit * (x - lowStates[ch]);
                highStates[ch] += highSplit * (x - highStates[ch]);
                var low = lowStates[ch];
                var high = x - highStates[ch];
                var mid = x - low - high;
                framePowers[0] = Math.Max(framePowers[0], low * low);
                framePowers[1] = Math.Max(framePowers[1], mid * mid);
                framePowers[2] = Math.Max(framePowers[2], high * high);
                framePower = Math.Max(framePower, x * x);
            }

            for (var band = 0; band < 3; band++)
            {
                bandPowers[band] += fastRelease * (framePowers[band] - bandPowers[band]);
                var rms = MathF.Sqrt(bandPowers[band]);
                var target = rms > DensityThreshold ? MathF.Pow(DensityThreshold / rms, 1f - (1f / DensityRatio)) : 1f;
                bandGains[band] = Settle(bandGains[band], target, slowAttack, slowRelease);
                bandReductions[band] = Math.Max(bandReductions[band], 1f - bandGains[band]);
            }

            // Density is the loudest channel's RMS against its peak: near 1 for dense, flat
            // material, lower for sparse material with high peaks.
            densityPower += fastRelease * (framePower - densityPower);
            densityPeak = Math.Max(MathF.Sqrt(framePower), densityPeak * (1f - slowRelease));
            if (densityPeak > 1e-4f)
            {
                score = Math.Max(score, Math.Min(1f, MathF.Sqrt(densityPower) / densityPeak));
            }

            for (var ch = 0; ch < mixedChannels; ch++)
            {
                var x = buffer[index + ch];
                var low = lowStates[ch];
                var high = x - highStates[ch];
                buffer[index + ch] = (low * bandGains[0]) + ((x - low - high) * bandGains[1]) + (high * bandGains[2]);
            }
        }

        LowBandDensityReduction = Math.Max(LowBandDensityReduction, bandReductions[0]);
        MidBandDensityReduction = Math.Max(MidBandDensityReduction, bandReductions[1]);
        HighBandDensityReduction = Math.Max(HighBandDensityReduction, bandReductions[2]);
        DensityReduction = Math.Max(DensityReduction, Math.Max(bandReductions[0], Math.Max(bandReductions[1], bandReductions[2])));
        DensityScore = Math.Max(DensityScore, score);
    }

    /// <summary>
    /// DC filter, then the Protect stage, then the output meters.
    /// </summary>
    private void Finish(float[] buffer, int offset, int frames, bool protect)
    {
        var master = MasterProtectionMaxGain;
        for (var ch = 0; ch < mixedChannels; ch++)
        {
            ceilings[ch] = Math.Clamp(master * ChannelProtectionMaxGain[ch], 0f, 1f);
        }

        var dcFilter = DcFilterEnabled;
        var outputPeak = 0f;
        for (var frame = 0; frame < frames; frame++)
        {
            var index = offset + (frame * outputChannels);
            for (var ch = 0; ch < mixedChannels; ch++)
            {
                var x = buffer[index + ch];
                if (dcFilter)
                {
                    // The filter runs ahead of protection, so the limiter's ceiling still holds.
                    var y = x - dcInputs[ch] + (dcPole * dcOutputs[ch]);
                    dcInputs[ch] = x;
                    dcOutputs[ch] = y;
                    buffer[index + ch] = x = y;
                }

                preProtectionPeaks[ch] = Math.Max(preProtectionPeaks[ch], Math.Min(Math.Abs(x), 1f));
            }

            if (protect)
            {
                ProtectFrame(buffer, index);
            }

            for (var ch = 0; ch < mixedChannels; ch++)
            {
                var level = Math.Min(Math.Abs(buffer[index + ch]) * 100f, 100f);
                ChannelPeaks[ch] = Math.Max(ChannelPeaks[ch], level);
                outputPeak = Math.Max(outputPeak, level);
            }
        }

        LastOutputPeak = Math.Max(LastOutputPeak, outputPeak);
    }

    /// <summary>
    /// Protect stage for one frame: pre-master normalisation linked over all channels, a
    /// normaliser per pair, peak normalisation per channel, then each channel's compressor and
    /// hard limit at its ceiling.
    /// </summary>
    private void ProtectFrame(float[] buffer, int index)
    {
        var peak = 0f;
        for (var ch = 0; ch < mixedChannels; ch++)
        {
            peak = Math.Max(peak, Math.Abs(buffer[index + ch]));
        }

        preMasterGain = Follow(preMasterGain, peak, 1f, slowAttack, slowRelease);
        PreMasterNormalizationActivity = Math.Max(PreMasterNormalizationActivity, 1f - preMasterGain);

        for (var pair = 0; pair < PairCount && pair * 2 < mixedChannels; pair++)
        {
            var first = pair * 2;
            var hasSecond = first + 1 < mixedChannels;
            var pairPeak = Math.Max(Math.Abs(buffer[index + first]), hasSecond ? Math.Abs(buffer[index + first + 1]) : 0f);
            var pairCeiling = hasSecond ? Math.Min(ceilings[first], ceilings[first + 1]) : ceilings[first];
            pairGains[pair] = Follow(pairGains[pair], pairPeak * preMasterGain, pairCeiling, slowAttack, slowRelease);
            PairNormalizerReduction[pair] = Math.Max(PairNormalizerReduction[pair], 1f - pairGains[pair]);
        }

        for (var ch = 0; ch < mixedChannels; ch++)
        {
            var ceiling = ceilings[ch];
            var x = buffer[index + ch] * preMasterGain * pairGains[ch / 2];
            channelGains[ch] = Follow(channelGains[ch], Math.Abs(x), ceiling, fastAttack, slowRelease);
            ChannelPeakNormalizationActivity[ch] = Math.Max(ChannelPeakNormalizationActivity[ch], 1f - channelGains[ch]);
            x *= channelGains[ch];

            var level = Math.Abs(x);
            compressorEnvelopes[ch] = Math.Max(level, compressorEnvelopes[ch] * (1f - fastRelease));
            var envelope = compressorEnvelopes[ch];
            var knee = ceiling * CompressorKnee;
            var gain = envelope > knee ? (knee + ((envelope - knee) / CompressorRatio)) / envelope : 1f;
            var output = Math.Clamp(x * gain, -ceiling, ceiling);
            buffer[index + ch] = output;

            var reduction = level > 0 ? 1f - (Math.Abs(output) / level) : 0f;
            OutputCompressorReduction[ch] = Math.Max(OutputCompressorReduction[ch], reduction);
            MaxOutputCompressorReduction = Math.Max(MaxOutputCompressorReduction, reduction);
        }
    }

    /// <summary>
    /// Runs an equalizer over some adjacent output channels, through a scratch buffer laid out
    /// as the equalizer's own channels.
    /// </summary>
    private void ApplyEq(Equalizer equalizer, float[] buffer, int offset, int firstChannel, int channels, int frames)
    {
        Grow(ref eqBuffer, frames * channels);
        for (var frame = 0; frame < frames; frame++)
        {
            for (var c = 0; c < channels; c++)
            {
                var ch = firstChannel + c;
                eqBuffer[(frame * channels) + c] = ch < mixedChannels ? buffer[offset + (frame * outputChannels) + ch] : 0f;
            }
        }

        equalizer.Read(eqBuffer, 0, frames * channels);
        for (var frame = 0; frame < frames; frame++)
        {
            for (var c = 0; c < channels; c++)
            {
                var ch = firstChannel + c;
                if (ch < mixedChannels)
                {
                    buffer[offset + (frame * outputChannels) + ch] = eqBuffer[(frame * channels) + c];
                }
            }
        }
    }

    /// <summary>
    /// The largest gain reduction the Protect stage applied to a channel.
    /// </summary>
    private float PeakRisk(int channel) =>
        Math.Max(
            Math.Max(PreMasterNormalizationActivity, PairNormalizerReduction[channel / 2]),
            Math.Max(ChannelPeakNormalizationActivity[channel], OutputCompressorReduction[channel]));

    /// <summary>
    /// Moves a normaliser's gain toward the gain that brings level down to ceiling, quickly when
    /// it must fall and slowly when it recovers.
    /// </summary>
    private static float Follow(float gain, float level, float ceiling, float attack, float release) =>
        Settle(gain, level > ceiling ? ceiling / level : 1f, attack, release);

    /// <summary>
    /// One smoothing step of a gain toward its target. Once the step falls below float resolution
    /// (near 1, within about 1e-3 of the target) the gain no longer moves, so it takes the target.
    /// </summary>
    private static float Settle(float gain, float target, float attack, float release)
    {
        var next = gain + ((target - gain) * (target < gain ? attack : release));
        return next == gain ? target : next;
    }

    private static float Decay(float reading, float factor)
    {
        reading *= factor;
        return reading < MeterFloor ? 0f : reading;
    }

    private static float Coefficient(int sampleRate, float milliseconds) =>
        1f - MathF.Exp(-1000f / (milliseconds * sampleRate));

    private static void Grow(ref float[] buffer, int length)
    {
        if (buffer.Length < length)
        {
            buffer = new float[length];
        }
    }

    /// <summary>
    /// The equalizers filter samples already in the buffer they are handed, so their source only
    /// reports the samples as read.
    /// </summary>
    private sealed class InPlaceSource(WaveFormat waveFormat) : ISampleProvider
    {
        public WaveFormat WaveFormat { get; } = waveFormat;

        public int Read(float[] buffer, int offset, int count) => count;
    }

    /// <summary>
    /// A converted stream that reports the device's own format, so the player opens the device
    /// with its channel mask.
    /// </summary>
    private sealed class DeviceFormatWaveProvider(IWaveProvider converted, WaveFormat deviceFormat) : IWaveProvider
    {
        public WaveFormat WaveFormat { get; } = deviceFormat;

        public int Read(byte[] buffer, int offset, int count) => converted.Read(buffer, offset, count);
    }
}
