/*
 * Tests the mixer end to end by pushing a synthetic 48 kHz stereo signal through a capture buffer,
 * the mixer and, where needed, a resampler to a device format, then measuring each output channel
 * with a Goertzel amplitude estimate. Each test sets the Chain's shared Levels and Routes arrays
 * and mixer properties, calls Play, and checks tones, silence, peaks or meter readings. The buffer
 * and mixer persist between Play calls on one Chain, so later calls see route changes, filter
 * state and meters left by earlier ones. Tail drops the first half of a block so that the start,
 * where filters and the resampler may still be settling, is not measured.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Xunit;
using static AudioMapper.MixedWaveProvider;

namespace AudioMapper.Tests;

public class MixerTests
{
    /// <summary>
    /// Rate of the capture buffer and of every synthetic signal; the mixer never processes faster
    /// than this.
    /// </summary>
    private const int SourceRate = 48000;

    /// <summary>
    /// Capture buffer, mixer and device conversion joined as StartMapping_Click joins them: the
    /// mix runs at no more than 48 kHz and is resampled to a faster device.
    /// </summary>
    private sealed class Chain
    {
        /// <summary>
        /// One level per speaker slot, handed to the mixer as the same array, so a test can change
        /// levels after construction and the next read uses them.
        /// </summary>
        public readonly float[] Levels = new float[8];
        /// <summary>
        /// Indexed [input, speaker slot]: row 0 is the left input, row 1 the right, and the 8
        /// columns match Levels.
        /// </summary>
        public readonly bool[,] Routes = new bool[2, 8];
        public readonly MixedWaveProvider Mixer;
        /// <summary>
        /// With ReadFully set, reads return the full requested count and pad with silence when the
        /// buffer runs dry. DiscardOnBufferOverflow drops excess writes instead of throwing. Five
        /// seconds holds the longest Play, which is one second.
        /// </summary>
        private readonly BufferedWaveProvider buffered = new(WaveFormat.CreateIeeeFloatWaveFormat(SourceRate, 2))
        {
            ReadFully = true,
            DiscardOnBufferOverflow = true,
            BufferDuration = TimeSpan.FromSeconds(5)
        };
        private readonly IWaveProvider device;

        public Chain(WaveFormat deviceFormat)
        {
            // A 96 kHz device gives a 48 kHz mix that is then resampled; a 48 kHz device needs no
            // resampler.
            var processingRate = Math.Min(deviceFormat.SampleRate, SourceRate);
            var source = buffered.ToSampleProvider();
            // The mixer writes as many channels as the device has, at the processing rate.
            Mixer = new MixedWaveProvider(source, Levels, Routes, deviceFormat.Channels, CreateMixerOutputFormat(processingRate, deviceFormat.Channels));
            ISampleProvider output = Mixer;
            if (processingRate != deviceFormat.SampleRate)
            {
                output = new WdlResamplingSampleProvider(output, deviceFormat.SampleRate);
            }
            // Converts to the device's encoding; Play decodes the result as 32-bit float or 16-bit
            // PCM.
            device = CreateWaveProviderForDevice(output, deviceFormat);
        }

        public int Rate => device.WaveFormat.SampleRate;

        /// <summary>
        /// Feeds seconds of the stereo signal (by sample index at 48 kHz) and reads as much back
        /// from the device side in 10 ms blocks, one array per output channel.
        /// </summary>
        public float[][] Play(Func<int, (double Left, double Right)> signal, double seconds)
        {
            // For 0.4 s this gives 19200 frames, interleaved left and right into 38400 floats.
            var frames = (int)(seconds * SourceRate);
            var input = new float[frames * 2];
            for (var n = 0; n < frames; n++)
            {
                (input[n * 2], input[(n * 2) + 1]) = ((float)signal(n).Left, (float)signal(n).Right);
            }
            // Four bytes per float; BlockCopy moves the raw bits, so the buffer receives IEEE
            // floats unchanged.
            var bytes = new byte[input.Length * 4];
            Buffer.BlockCopy(input, 0, bytes, 0, bytes.Length);
            buffered.AddSamples(bytes, 0, bytes.Length);

            var format = device.WaveFormat;
            // An extensible format reports Extensible as its encoding, so it is reduced to the
            // standard format to see whether the subformat is float.
            var isFloat = (format is WaveFormatExtensible extensible ? extensible.ToStandardWaveFormat() : format).Encoding == WaveFormatEncoding.IeeeFloat;
            // Same duration at the device rate, e.g. 0.4 s at 96 kHz with 6 channels of 4 bytes is
            // 38400 frames × 24 = 921600 bytes.
            var output = new byte[(int)(seconds * format.SampleRate) * format.BlockAlign];
            for (var read = 0; read < output.Length;)
            {
                // Reads in 10 ms chunks (AverageBytesPerSecond / 100), like a device callback, so
                // settings changed between Play calls take effect at a chunk boundary.
                read += device.Read(output, read, Math.Min(output.Length - read, format.AverageBytesPerSecond / 100));
            }

            // One array per channel, with one sample per frame.
            var channels = Enumerable.Range(0, format.Channels).Select(_ => new float[output.Length / format.BlockAlign]).ToArray();
            // i counts interleaved samples: the channel is i % Channels and the frame is i /
            // Channels. A 16-bit sample is divided by 32768 to scale it to [-1, 1).
            for (var i = 0; i < output.Length / (format.BitsPerSample / 8); i++)
            {
                channels[i % format.Channels][i / format.Channels] = isFloat ? BitConverter.ToSingle(output, i * 4) : BitConverter.ToInt16(output, i * 2) / 32768f;
            }
            return channels;
        }
    }

    /// <summary>
    /// n is a sample index at SourceRate, not at the device rate.
    /// </summary>
    private static double Sine(int n, double frequency, double amplitude) => amplitude * Math.Sin(2 * Math.PI * frequency * n / SourceRate);

    /// <summary>
    /// Amplitude of one frequency (Goertzel) over samples [start, start + length).
    /// </summary>
    private static double Amplitude(float[] x, int rate, double frequency, int start = 0, int length = -1)
    {
        // A negative length means the rest of the array from start.
        length = length < 0 ? x.Length - start : length;
        // Goertzel coefficient 2cos(ω), where ω is the target frequency as radians per sample at
        // the given rate.
        var coefficient = 2 * Math.Cos(2 * Math.PI * frequency / rate);
        double s1 = 0, s2 = 0;
        for (var i = start; i < start + length; i++)
        {
            (s1, s2) = (x[i] + (coefficient * s1) - s2, s1);
        }
        // Scaling by 2 / length turns the bin magnitude into the peak amplitude of a sine. A
        // steady 0.25 sine over a whole number of cycles reads about 0.25, e.g. 1000 Hz over 0.2 s
        // of tail is 200 cycles.
        return 2 * Math.Sqrt((s1 * s1) + (s2 * s2) - (coefficient * s1 * s2)) / length;
    }

    /// <summary>
    /// The second half of a block, e.g. the last 0.2 s of a 0.4 s read.
    /// </summary>
    private static float[] Tail(float[] x) => x[(x.Length / 2)..];

    [Fact]
    public void LeftToneReachesOnlyItsRoutedSpeakersAtTheirLevels()
    {
        // A 5.1 float device at 96 kHz: side-left is routed but lies beyond the device's channels.
        var chain = new Chain(new WaveFormatExtensible(96000, 32, 6));
        // The left input goes to slots 0, 2 and 6 and the right input to slot 1. The right input
        // is silent, so slot 1 should carry nothing.
        chain.Routes[0, 0] = chain.Routes[0, 2] = chain.Routes[0, 6] = chain.Routes[1, 1] = true;
        chain.Levels.AsSpan().Fill(1f);
        chain.Levels[2] = 0.5f;

        var output = chain.Play(n => (Sine(n, 1000, 0.25), 0), 0.4);

        // Output has only the device's six channels, so slot 6 never appears.
        Assert.Equal(6, output.Length);
        Assert.InRange(Amplitude(Tail(output[0]), chain.Rate, 1000), 0.24, 0.26);
        // Slot 2 is at level 0.5: 0.25 × 0.5 = 0.125.
        Assert.InRange(Amplitude(Tail(output[2]), chain.Rate, 1000), 0.12, 0.13);
        // Slot 1 carries the silent right input, and slots 3 to 5 are not routed.
        Assert.All(new[] { 1, 3, 4, 5 }, ch => Assert.True(Tail(output[ch]).Max(Math.Abs) < 1e-3));
    }

    [Fact]
    public void RouteAndLevelChangedBetweenReadsActOnTheNextRead()
    {
        // A 16-bit stereo device at 48 kHz: no resampling, and Play decodes integer samples.
        var chain = new Chain(new WaveFormat(SourceRate, 16, 2));
        chain.Routes[0, 0] = true;
        chain.Levels[0] = chain.Levels[1] = 1f;
        var before = chain.Play(n => (Sine(n, 1000, 0.25), 0), 0.2);
        // The right speaker has no route yet, so it must be silent.
        Assert.True(before[1].Max(Math.Abs) < 1e-3);

        chain.Routes[0, 1] = true;
        chain.Levels[0] = 0.5f;
        var after = chain.Play(n => (Sine(n, 1000, 0.25), 0), 0.2);

        // The first 10 ms of the next read already carry the new route and level.
        Assert.InRange(Amplitude(after[0], chain.Rate, 1000, 0, 480), 0.12, 0.13);
        // 480 samples are 10 ms at 48 kHz, the first chunk read. Slot 0 is now at 0.5 (0.125) and
        // the new route gives slot 1 the full 0.25.
        Assert.InRange(Amplitude(after[1], chain.Rate, 1000, 0, 480), 0.24, 0.26);
    }

    [Fact]
    public void ASpeakerMadeInactiveBetweenReadsGoesSilentAndTheOthersKeepTheirLevel()
    {
        var chain = new Chain(WaveFormat.CreateIeeeFloatWaveFormat(SourceRate, 2));
        var activeSpeakers = new[] { true, true, false, false, false, false, false, false };
        // The mixer keeps this array itself, so changing an element later takes effect without
        // reassigning the property.
        chain.Mixer.ActiveSpeakers = activeSpeakers;
        chain.Routes[0, 0] = chain.Routes[0, 1] = true;
        chain.Levels[0] = chain.Levels[1] = 1f;
        chain.Play(n => (Sine(n, 1000, 0.25), 0), 0.2);

        activeSpeakers[1] = false;
        var after = chain.Play(n => (Sine(n, 1000, 0.25), 0), 0.2);

        Assert.InRange(Amplitude(Tail(after[0]), chain.Rate, 1000), 0.24, 0.26);
        // The whole block is checked, not its tail, so the speaker must be silent from the first
        // chunk after it is made inactive.
        Assert.True(after[1].Max(Math.Abs) < 1e-3);
    }

    [Fact]
    public void EqBandBoostRaisesThatBandAndNotADistantOne()
    {
        var chain = new Chain(WaveFormat.CreateIeeeFloatWaveFormat(SourceRate, 2));
        chain.Routes[0, 0] = true;
        chain.Levels[0] = 1f;
        (double, double) Signal(int n) => (Sine(n, 1000, 0.05) + Sine(n, 125, 0.05), 0);
        var flat = Tail(chain.Play(Signal, 0.4)[0]);

        chain.Mixer.SetEqBandGain(5, 12);
        var boosted = Tail(chain.Play(Signal, 0.4)[0]);

        // A ratio near 4 is what a 12 dB boost gives (10^(12/20) ≈ 3.98).
        Assert.InRange(Amplitude(boosted, chain.Rate, 1000) / Amplitude(flat, chain.Rate, 1000), 3.5, 4.5);
        // The 125 Hz tone must stay within 10 % of its flat level.
        Assert.InRange(Amplitude(boosted, chain.Rate, 125) / Amplitude(flat, chain.Rate, 125), 0.9, 1.1);
    }

    [Fact]
    public void PanAndPairBalanceMoveEnergyTheRightWay()
    {
        var chain = new Chain(WaveFormat.CreateIeeeFloatWaveFormat(SourceRate, 2));
        chain.Routes[0, 0] = chain.Routes[1, 1] = true;
        chain.Levels[0] = chain.Levels[1] = 1f;
        (double, double) Signal(int n) => (Sine(n, 1000, 0.2), Sine(n, 1000, 0.2));

        chain.Mixer.StereoPan = 0.5f;
        var panned = chain.Play(Signal, 0.2);
        // A positive pan must leave the right channel at more than 1.8 times the left.
        Assert.True(Amplitude(panned[1], chain.Rate, 1000) > 1.8 * Amplitude(panned[0], chain.Rate, 1000));

        chain.Mixer.StereoPan = 0;
        // A negative front balance must favour the left speaker.
        chain.Mixer.FrontPairBalance = -0.5f;
        var balanced = chain.Play(Signal, 0.2);
        Assert.True(Amplitude(balanced[0], chain.Rate, 1000) > 1.8 * Amplitude(balanced[1], chain.Rate, 1000));
    }

    [Fact]
    public void HotInputStaysUnderEachCeilingOnlyWhileProtectionIsOn()
    {
        var chain = new Chain(new WaveFormatExtensible(SourceRate, 32, 6));
        // Slot 2 takes both inputs, so unprotected it sums to a peak of 3.0.
        chain.Routes[0, 0] = chain.Routes[1, 1] = chain.Routes[0, 2] = chain.Routes[1, 2] = true;
        chain.Levels.AsSpan().Fill(1f);
        // Sets a lower ceiling of 0.5 on slot 1 only; the other channels keep the ceiling of 1.
        chain.Mixer.ChannelProtectionMaxGain[1] = 0.5f;
        (double, double) Hot(int n) => (Sine(n, 200, 1.5), Sine(n, 200, 1.5));

        var protectedOutput = chain.Play(Hot, 0.3);
        Assert.All(protectedOutput, channel => Assert.True(channel.Max(Math.Abs) <= 1f));
        Assert.True(protectedOutput[1].Max(Math.Abs) <= 0.5f);

        chain.Mixer.ProtectionEnabled = false;
        var unprotected = chain.Play(Hot, 0.3);
        Assert.True(unprotected[1].Max(Math.Abs) > 0.5f);
        // Without protection, both the 0.5 ceiling and the full-scale ceiling are exceeded.
        Assert.True(unprotected[2].Max(Math.Abs) > 1f);
    }

    [Fact]
    public void PerChannelEqLeavesAPairWithItsPairEqOffUntouched()
    {
        var chain = new Chain(new WaveFormatExtensible(SourceRate, 32, 6));
        chain.Routes[0, 0] = chain.Routes[0, 4] = true;
        chain.Levels.AsSpan().Fill(1f);
        // In per-channel mode, the band boost applies only to pairs whose pair EQ is on; only pair
        // 0 is turned on here.
        chain.Mixer.UsePerChannelEqMode = true;
        chain.Mixer.SetEqBandGain(5, 12);
        chain.Mixer.SetPairEqEnabled(0, true);

        var output = chain.Play(n => (Sine(n, 1000, 0.05), 0), 0.4);

        Assert.True(Amplitude(Tail(output[0]), chain.Rate, 1000) > 0.15);
        // Slot 4 must keep the 0.05 input within 1 %.
        Assert.InRange(Amplitude(Tail(output[4]), chain.Rate, 1000), 0.0495, 0.0505);
    }

    [Fact]
    public void MetersRiseWithSignalAndFallWithDecay()
    {
        var chain = new Chain(WaveFormat.CreateIeeeFloatWaveFormat(SourceRate, 2));
        chain.Routes[0, 0] = true;
        chain.Levels[0] = 1f;
        var mixer = chain.Mixer;
        // Meters start at zero before any read.
        Assert.Equal(0, mixer.LastOutputPeak);

        chain.Play(n => (Sine(n, 1000, 0.5), 0), 0.3);

        var peak = mixer.LastOutputPeak;
        // The range ends just above 50 for a 0.5 sine, so this peak reading is on a larger scale
        // than the linear input peak checked below.
        Assert.InRange(peak, 45, 50.01f);
        // The output peak equals the peak of routed slot 0, and unrouted slot 1 reads zero.
        Assert.Equal(peak, mixer.ChannelPeaks[0]);
        Assert.Equal(0, mixer.ChannelPeaks[1]);
        Assert.True(mixer.MidBandDensityReduction > 0);
        // The input peak is linear: about 0.5 for a 0.5 sine.
        Assert.InRange(mixer.GetLiveStats().InputPeakAbs, 0.49, 0.5);

        mixer.DecayMeterState(0.5f);
        // Decay multiplies the held readings by the factor exactly.
        Assert.Equal(peak * 0.5f, mixer.LastOutputPeak);
        Assert.Equal(peak * 0.5f, mixer.ChannelPeaks[0]);
    }

    [Fact]
    public void RiskAndReductionReadingsReturnToZeroAfterAnOverload()
    {
        var chain = new Chain(WaveFormat.CreateIeeeFloatWaveFormat(SourceRate, 2));
        chain.Routes[0, 0] = chain.Routes[1, 1] = true;
        chain.Levels[0] = chain.Levels[1] = 1f;
        var mixer = chain.Mixer;
        // One second of a sine with peak 3 overloads the front pair.
        chain.Play(n => (Sine(n, 200, 3), Sine(n, 200, 3)), 1);
        Assert.True(mixer.GetLiveStats().FrontLeftPeakRisk > 0.5);

        // 10 s of quiet signal in 100 ms blocks, each followed by the level timer's 0.78 decay.
        for (var tick = 0; tick < 100; tick++)
        {
            chain.Play(n => (Sine(n, 200, 0.2), Sine(n, 200, 0.2)), 0.1);
            // 0.78^100 is about 1.6e-11, yet the checks below demand exactly zero, so each reading
            // must reach zero itself, not merely become tiny.
            mixer.DecayMeterState(0.78f);
        }

        var stats = mixer.GetLiveStats();
        Assert.Equal(0, stats.FrontLeftPeakRisk);
        Assert.Equal(0, stats.FrontRightPeakRisk);
        Assert.Equal(0, mixer.InputNormalizationActivity);
        Assert.Equal(0, mixer.DensityReduction);
        Assert.Equal(0, mixer.MaxOutputCompressorReduction);
    }

    [Fact]
    public void DcFilterRemovesAnOffsetOnlyWhenOn()
    {
        var chain = new Chain(WaveFormat.CreateIeeeFloatWaveFormat(SourceRate, 2));
        chain.Routes[0, 0] = true;
        chain.Levels[0] = 1f;

        // With the filter off, the constant 0.2 offset passes through unchanged.
        Assert.InRange(Tail(chain.Play(_ => (0.2, 0), 0.2)[0]).Average(), 0.199, 0.201);
        chain.Mixer.DcFilterEnabled = true;
        // With the filter on, the tail's mean must be within ±0.005 of zero.
        Assert.InRange(Tail(chain.Play(_ => (0.2, 0), 0.2)[0]).Average(), -0.005, 0.005);
    }
}
