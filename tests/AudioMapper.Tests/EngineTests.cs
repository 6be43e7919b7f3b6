using AudioCapture;
using NAudio.Wave.SampleProviders;
using Xunit;
using static AudioMapper.MixedWaveProvider;

namespace AudioMapper.Tests;

public class EngineTests
{
    /// <summary>
    /// A stereo 1 kHz sine through a mixer that sends left to front left and right to front right.
    /// </summary>
    private static MixedWaveProvider CreateMixer(double amplitude)
    {
        var source = new SignalGenerator(48000, 2) { Type = SignalGeneratorType.Sin, Frequency = 1000, Gain = amplitude };
        var routes = new bool[2, 8];
        routes[0, 0] = routes[1, 1] = true;
        // Eight unit levels feed eight targets, but the output format has two channels, so only
        // front left and front right reach the samples read.
        return new MixedWaveProvider(source, [1, 1, 1, 1, 1, 1, 1, 1], routes, 2, CreateMixerOutputFormat(48000, 2));
    }

    /// <summary>
    /// Peak of each channel over half a second, after 0.2 s for filters and limiter to settle.
    /// </summary>
    private static (float Left, float Right) Peaks(MixedWaveProvider mixer)
    {
        // 2 * 48000 / 10 = 9600 floats, which is 4800 stereo frames or 0.1 s. Seven blocks read
        // 0.7 s in all.
        var buffer = new float[2 * 48000 / 10];
        var (left, right) = (0f, 0f);
        for (var block = 0; block < 7; block++)
        {
            mixer.Read(buffer, 0, buffer.Length);
            // Blocks 0 and 1, the first 0.2 s, are skipped. The remaining five blocks give the 0.5
            // s measured.
            for (var i = 0; block >= 2 && i < buffer.Length; i += 2)
            {
                (left, right) = (Math.Max(left, Math.Abs(buffer[i])), Math.Max(right, Math.Abs(buffer[i + 1])));
            }
        }

        return (left, right);
    }

    [Fact]
    public void SessionBindingsAreKeptByPairIdReplacedAndTakenOverByAReturningProgram()
    {
        var runtime = new AudioRuntime();
        var engine = runtime.Engine;
        var firstRun = new SessionSource(10, "player", "Player");
        engine.SetSessionBinding(firstRun.PairId, new AudioRouting.SessionSourceBinding { PairId = firstRun.PairId, ExecutableName = "player", Left = 0, Right = 1 });
        // The same pair id replaces the earlier binding, so only the second one, with Left 4,
        // remains.
        engine.SetSessionBinding(firstRun.PairId, new AudioRouting.SessionSourceBinding { PairId = firstRun.PairId, ExecutableName = "player", Enabled = true, Left = 4, Right = 5 });
        Assert.Equal(4, Assert.Single(engine.SessionRouting.Bindings).Value.Left);

        // The program returns under a new process id; the assist moves the binding over to it.
        var secondRun = new SessionSource(20, "player", "Player");
        // The assist is gated on this diagnostics flag; without it the binding would stay on the
        // old process id.
        runtime.Diagnostics.SessionRoutingAssistEnabled = true;
        engine.ApplySessionRoutingAssist([secondRun], 0, DiagRuntimeState.GetLatencyProfile(null), 0);
        var (pairId, binding) = Assert.Single(engine.SessionRouting.Bindings);
        Assert.Equal(secondRun.PairId, pairId);
        Assert.True(binding.Enabled);
        Assert.Equal((20u, 4, 5), (binding.ProcessId, binding.Left, binding.Right));
    }

    [Fact]
    public void SpeakerEqFromTheEngineReachesTheNextMixerAndTheResetMakesItFlat()
    {
        var runtime = new AudioRuntime();
        var engine = runtime.Engine;
        // Safety is off so the limiter cannot pull the boosted channel back down.
        runtime.Diagnostics.SetSafetyEnabled(false, new AudioMapperPreset());
        // +12 dB on the 1 kHz band of front left, set while no mapping runs.
        var edits = new SpeakerEqEditBuffer();
        engine.SetSpeakerEq(TargetOutChannel.FrontLeft, edits.Set(5, 12), 0, new double[SpeakerEq.NumBands]);

        var mixer = CreateMixer(0.05);
        engine.AttachMixer(mixer);
        var boosted = Peaks(mixer);
        // +12 dB is 10^(12/20) ≈ 3.98 times in amplitude, hence the 3 to 5 window.
        Assert.InRange(boosted.Left / boosted.Right, 3, 5);

        // Empty filter states leave the band flat, so both channels should read alike again.
        engine.SetSpeakerEq(TargetOutChannel.FrontLeft, new SpeakerFilterState[SpeakerEq.NumBands], 0, engine.Channel1Eq<double>());
        var flat = Peaks(mixer);
        Assert.Equal(flat.Right, flat.Left, 0.002f);
    }

    [Fact]
    public void SafetyOffLetsAHotSignalThroughThatSafetyOnHoldsAtThePresetCeiling()
    {
        var runtime = new AudioRuntime();
        // Without the Shape stage only Protect can hold the signal back.
        var mixer = CreateMixer(2);
        mixer.DensityEnabled = false;
        runtime.Engine.AttachMixer(mixer);
        var preset = new AudioMapperPreset { MasterProtectionMaxGain = 0.5 };

        runtime.Diagnostics.SetSafetyEnabled(true, preset);
        // A sine of amplitude 2 is held at the 0.5 ceiling; 0.51 allows a small overshoot.
        Assert.True(Peaks(mixer).Left <= 0.51f);

        runtime.Diagnostics.SetSafetyEnabled(false, preset);
        // With safety off, most of the 2.0 peak passes through.
        Assert.True(Peaks(mixer).Left > 1.5f);
    }

    [Fact]
    public void PreflightReportNamesTheLoadedChain()
    {
        var runtime = new AudioRuntime();
        var layout = SpeakerConfigFactory.GetLayout("5.1")!;
        runtime.Engine.LoadDeviceChain("capture-7", "render-3", layout);

        var report = runtime.Diagnostics.PreflightReport;

        Assert.Contains("capture-7", report);
        Assert.Contains("render-3", report);
        // The channel abbreviations follow the 5.1 layout order.
        Assert.Contains($"{layout.Name} (FL, FR, C, LFE, RL, RR)", report);
    }
}
