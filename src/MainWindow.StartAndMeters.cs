/*
 * Builds and starts an audio routing pipeline from a capture or loopback source to a WASAPI
 * output, and keeps the window's meters, preset picker and speaker picker in step with it. On
 * start, audio flows through capture, a BufferedWaveProvider, a sample provider resampled to the
 * processing rate when needed, then MixedWaveProvider, an optional resample back to the device
 * rate, a device wave provider and finally WasapiOut. Capture and player stay in locals until
 * every step succeeds, and only then are they stored in sourceCapture and wavePlayer. A non-null
 * sourceCapture marks a running session and blocks a second start. Meter helpers clamp values to
 * 0..1 and draw clockwise arcs around the point (32,32). A diagnostic timer posts a no-signal hint
 * at most once per started session.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using static AudioMapper.MixedWaveProvider;

namespace AudioMapper;

public partial class MainWindow : Window
{
    /// <summary>
    /// Maps a reduction of 0..1 onto opacity 0.18..1.0. For example, 0.5 gives 0.18 + 0.41 = 0.59,
    /// and values outside the range are clamped first.
    /// </summary>
    private static void SetClipLight(System.Windows.Shapes.Ellipse clipLight, double reduction)
    {
        var normalized = Math.Clamp(reduction, 0d, 1d);
        clipLight.Opacity = 0.18 + (normalized * 0.82);
    }

    /// <summary>
    /// Uses the same 0.18 floor as SetClipLight, so a reset lamp looks the same as one showing zero
    /// reduction.
    /// </summary>
    private static void ResetClipLight(System.Windows.Shapes.Ellipse clipLight)
    {
        clipLight.Opacity = 0.18;
    }

    /// <summary>
    /// The arc and the text both use the clamped value, so they always agree. The arc uses the
    /// default radius of 24.
    /// </summary>
    private static void SetRadialMeter(System.Windows.Shapes.Path arcPath, TextBlock textBlock, double value)
    {
        var normalized = Math.Clamp(value, 0d, 1d);
        arcPath.Data = CreateRadialGeometry(normalized);
        textBlock.Text = FormatReductionValue(normalized);
    }

    /// <summary>
    /// Draws the arc only, with no text. The caller picks the radius, and ResetDetailedMeters uses
    /// 26, 21 and 16 for the nested low, mid and high rings.
    /// </summary>
    private static void SetRadialArc(System.Windows.Shapes.Path arcPath, double value, double radius)
    {
        var normalized = Math.Clamp(value, 0d, 1d);
        arcPath.Data = CreateRadialGeometry(normalized, radius);
    }

    private static System.Windows.Media.Geometry CreateRadialGeometry(double value)
    {
        return CreateRadialGeometry(value, 24d);
    }

    /// <summary>
    /// Draws a clockwise arc that starts at the top of a circle centered at (32,32) and covers the
    /// given fraction of a full turn.
    /// </summary>
    private static System.Windows.Media.Geometry CreateRadialGeometry(double value, double radius)
    {
        // Values at or below 0.001 draw nothing at all.
        if (value <= 0.001d)
        {
            return System.Windows.Media.Geometry.Empty;
        }

        var start = PointOnCircle(32d, 32d, radius, -90d);
        // One ArcSegment cannot draw a full circle, because its start and end points would be the
        // same. So near-full values use two segments, one from the top to just short of the bottom
        // and one from there back to the top.
        if (value >= 0.999d)
        {
            var end = PointOnCircle(32d, 32d, radius, 89.9d);
            var fullFigure = new System.Windows.Media.PathFigure
            {
                StartPoint = start,
                IsClosed = false
            };
            fullFigure.Segments.Add(new System.Windows.Media.ArcSegment(
                end,
                new System.Windows.Size(radius, radius),
                0d,
                false,
                System.Windows.Media.SweepDirection.Clockwise,
                true));
            fullFigure.Segments.Add(new System.Windows.Media.ArcSegment(
                start,
                new System.Windows.Size(radius, radius),
                0d,
                false,
                System.Windows.Media.SweepDirection.Clockwise,
                true));
            return new System.Windows.Media.PathGeometry(new[] { fullFigure });
        }

        // The value is scaled by 359.9 rather than 360 so the end point never lands on the start
        // point. For example, 0.25 gives -90 + 89.975 = -0.025°, which is about three o'clock.
        var angle = -90d + (359.9d * value);
        var endPoint = PointOnCircle(32d, 32d, radius, angle);
        var figure = new System.Windows.Media.PathFigure
        {
            StartPoint = start,
            IsClosed = false
        };
        // The large-arc flag is set above half. At 0.75 the sweep is about 270°, and without the
        // flag WPF would draw the short 90° side between the same two points.
        figure.Segments.Add(new System.Windows.Media.ArcSegment(
            endPoint,
            new System.Windows.Size(radius, radius),
            0d,
            value > 0.5d,
            System.Windows.Media.SweepDirection.Clockwise,
            true));
        return new System.Windows.Media.PathGeometry(new[] { figure });
    }

    /// <summary>
    /// WPF's y axis points down, so increasing angles move clockwise on screen and -90° is the top.
    /// For example, radius 24 at -90° gives (32, 8).
    /// </summary>
    private static System.Windows.Point PointOnCircle(double centerX, double centerY, double radius, double angleDegrees)
    {
        var radians = angleDegrees * Math.PI / 180d;
        return new System.Windows.Point(
            centerX + (radius * Math.Cos(radians)),
            centerY + (radius * Math.Sin(radians)));
    }

    /// <summary>
    /// Flattens the 2×8 route matrix row by row into 16 slots at index input*8+output. For example,
    /// input 1 and output 3 go to slot 11.
    /// </summary>
    private bool[] FlattenRoutes()
    {
        var routes = new bool[16];
        for (var input = 0; input < 2; input++)
        {
            for (var output = 0; output < 8; output++)
            {
                routes[(input * 8) + output] = routeMatrix[input, output];
            }
        }

        return routes;
    }

    /// <summary>
    /// Falls back to the custom tag when nothing is selected, when the selection is not a preset,
    /// or when the preset's tag is null.
    /// </summary>
    private string GetSelectedPresetTag()
    {
        if (PresetComboBox.SelectedItem is AudioMapperPreset item)
        {
            return item.Tag ?? PresetStore.CustomPresetTag;
        }

        return PresetStore.CustomPresetTag;
    }

    /// <summary>
    /// Picks the first item whose tag matches, ignoring case. If none matches, the first item in
    /// the list is selected.
    /// </summary>
    private void SelectPreset(string presetTag)
    {
        foreach (var obj in PresetComboBox.Items)
        {
            if (obj is AudioMapperPreset item &&
                string.Equals(item.Tag, presetTag, StringComparison.OrdinalIgnoreCase))
            {
                PresetComboBox.SelectedItem = item;
                return;
            }
        }

        PresetComboBox.SelectedIndex = 0;
    }

    /// <summary>
    /// Returns false and changes nothing when the tag is unknown or the preset has no settings.
    /// Settings are applied before SyncRuntimeControls runs.
    /// </summary>
    private bool TryApplyCustomPreset(string presetTag)
    {
        if (!customPresets.TryGetValue(presetTag, out var preset) || preset.Settings == null)
        {
            return false;
        }

        ApplySettings(preset.Settings);
        SetStatus("Preset Loaded", $"Applied {preset.Name}.");
        SyncRuntimeControls();
        return true;
    }

    private void SelectSpeakerConfiguration(int outputChannels)
    {
        // If no definition has the normalized count of output channels, the current selection is left as it
        // is.
        outputChannels = NormalizeSpeakerConfigurationChannels(outputChannels);
        // The first definition whose output channel count equals the normalized count wins.
        foreach (var obj in SpeakerConfigComboBox.Items)
        {
            if (obj is AudioCapture.SpeakerConfigDefinition item &&
                item.GetOutChannels().Count == outputChannels)
            {
                SpeakerConfigComboBox.SelectedItem = item;
                return;
            }
        }
    }

    /// <summary>
    /// A null device is ignored. The device's channel count only picks the speaker configuration
    /// when no speaker is active, so existing speaker choices are not replaced.
    /// </summary>
    private void ApplyOutputDeviceProfile(MMDevice? device)
    {
        if (device == null)
        {
            return;
        }

        var mixFormat = GetOutputDeviceMixFormat(device);
        if (!activeSpeakers.Any(active => active))
        {
            SelectSpeakerConfiguration(NormalizeSpeakerConfigurationChannels(mixFormat.Channels));
        }

        DeviceProfileText.Text = DescribeWaveFormat(mixFormat);
        SelectedOutputText.Text = device.FriendlyName;
        UpdateTransportDiagnostics();
        UpdateSpeakerLayoutSummary();
    }

    /// <summary>
    /// The mix format read on the first call is stored under the device ID and returned on every
    /// later call for that ID.
    /// </summary>
    private WaveFormat GetOutputDeviceMixFormat(MMDevice device)
    {
        if (renderDeviceMixFormats.TryGetValue(device.ID, out var cachedFormat))
        {
            return cachedFormat;
        }

        var mixFormat = device.AudioClient.MixFormat;
        renderDeviceMixFormats[device.ID] = mixFormat;
        return mixFormat;
    }

    /// <summary>
    /// Rounds a channel count up to the nearest supported layout of 1, 2, 6 or 8. For example, 3 or
    /// 4 gives 6, 0 or a negative count gives 1, and 10 gives 8.
    /// </summary>
    private static int NormalizeSpeakerConfigurationChannels(int channels)
    {
        return channels switch
        {
            <= 1 => 1,
            <= 2 => 2,
            <= 6 => 6,
            _ => 8
        };
    }

    /// <summary>
    /// Device rates above MaxProcessingSampleRate are processed at that cap. StartMapping_Click
    /// then resamples the mixer output back to the device rate.
    /// </summary>
    private static int GetProcessingSampleRate(int deviceSampleRate)
    {
        return deviceSampleRate <= MaxProcessingSampleRate
            ? deviceSampleRate
            : MaxProcessingSampleRate;
    }

    /// <summary>
    /// Does nothing unless both devices are chosen and no capture is running, so a second click
    /// during a session has no effect.
    /// </summary>
    private void StartMapping_Click(object sender, RoutedEventArgs e)
    {
        if (sourceDevice == null || outputDevice == null || sourceCapture != null)
        {
            return;
        }

        if (trialExpired)
        {
            SetStatus("Trial Expired", "This SoundBoss trial has ended. Install or unlock a full version to start mapping again.");
            MessageBox.Show(
                this,
                "This 7-day SoundBoss trial has expired, so Start Mapping is disabled in this build.",
                "SoundBoss Trial Expired",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // These stay local until setup finishes, so the catch block can release whatever was
        // already created.
        IWaveIn? capture = null;
        WasapiOut? player = null;
        var stage = "initializing";
        try
        {
            stage = "reading device mix format";
            var selectedChannels = GetSelectedOutputChannels();
            var mixFormat = GetOutputDeviceMixFormat(outputDevice);
            var deviceChannels = mixFormat.Channels;
            var processingSampleRate = GetProcessingSampleRate(mixFormat.SampleRate);
            // Only the buffer length and the requested latency are used here, and the third tuple
            // element is ignored.
            var (bufferedMilliseconds, requestedLatencyMs, _) = GetLatencyProfile(GetSelectedLatencyProfileTag());

            stage = "creating source capture";
            capture = sourceDevice.UseLoopback
                ? new WasapiLoopbackCapture(sourceDevice.Device)
                : new WasapiCapture(sourceDevice.Device);

            stage = "creating capture buffer";
            // When the buffer is full, new input is dropped. With ReadFully set, reads return
            // full-length buffers even when little input has arrived, so the output keeps pulling
            // data while input is short.
            var buffered = new BufferedWaveProvider(capture.WaveFormat)
            {
                DiscardOnBufferOverflow = true,
                ReadFully = true,
                BufferDuration = TimeSpan.FromMilliseconds(bufferedMilliseconds)
            };

            stage = "creating source sample provider";
            var sourceProvider = buffered.ToSampleProvider();
            // Resampling is added only when the captured rate differs from the processing rate.
            if (sourceProvider.WaveFormat.SampleRate != processingSampleRate)
            {
                stage = "resampling source to processing rate";
                sourceProvider = new WdlResamplingSampleProvider(sourceProvider, processingSampleRate);
            }

            stage = "creating mixed wave provider";
            // The mixer outputs at the processing rate with the device's own channel count, not
            // the selected speaker count.
            var mixer = new MixedWaveProvider(
                sourceProvider,
                channelLevels,
                routeMatrix,
                deviceChannels,
                CreateMixerOutputFormat(processingSampleRate, deviceChannels));

            // These fields are set before SyncRuntimeControls runs, while the capture and player
            // are still only locals.
            bufferedWaveProvider = buffered;
            mixedWaveProvider = mixer;
            SyncRuntimeControls();
            ISampleProvider outputSampleProvider = mixer;
            // A second resampler is needed whenever GetProcessingSampleRate capped the rate below
            // the device rate.
            if (processingSampleRate != mixFormat.SampleRate)
            {
                stage = "resampling processing output to device rate";
                outputSampleProvider = new WdlResamplingSampleProvider(outputSampleProvider, mixFormat.SampleRate);
            }
            stage = "creating device wave provider";
            var deviceWaveProvider = CreateWaveProviderForDevice(outputSampleProvider, mixFormat);

            stage = "initializing output device";
            // Opens the device in shared mode, without event sync, at the latency from the
            // selected profile.
            player = new WasapiOut(outputDevice, AudioClientShareMode.Shared, false, requestedLatencyMs);
            player.Init(deviceWaveProvider);
            player.PlaybackStopped += WavePlayer_PlaybackStopped;

            stage = "starting output playback";
            // Playback starts before capture begins, and until data arrives the buffered provider
            // feeds the pipeline.
            player.Play();

            stage = "starting source capture";
            // Handlers are attached before StartRecording so that the first captured buffers also
            // reach them.
            capture.DataAvailable += SourceCapture_DataAvailable;
            capture.RecordingStopped += SourceCapture_RecordingStopped;
            capture.StartRecording();

            // Storing the capture is the point where the session counts as running, and it happens
            // only after every earlier step succeeded.
            sourceCapture = capture;
            wavePlayer = player;
            ResetMeters();
            capturedBytes = 0;
            // The last-signal time starts at the mapping start time, so the no-signal check counts
            // from the start.
            mappingStartedAtUtc = DateTime.UtcNow;
            lastInputSignalAtUtc = mappingStartedAtUtc;
            diagnosticHintShown = false;
            levelDecayTimer.Start();
            transportDiagnosticTimer.Start();
            UpdateTransportDiagnostics();

            UpdateTransportUi(true);
            // When the selected layout's channel count differs from the device mix, the status
            // says so, because mixing always follows the device channel count.
            if (selectedChannels != deviceChannels)
            {
                SetStatus("Running", $"Mapping {sourceDevice.DisplayName} to {outputDevice.FriendlyName}. Requested {GetSpeakerConfigLabel(selectedChannels)}, using device mix {GetSpeakerConfigLabel(deviceChannels)}.");
            }
            else
            {
                SetStatus("Running", $"Mapping {sourceDevice.DisplayName} to {outputDevice.FriendlyName} as {GetSpeakerConfigLabel(deviceChannels)}.");
            }
        }
        catch (Exception ex)
        {
            // The stage string records how far setup got, so the error detail points at the step
            // that threw. A capture or player made but not yet stored is released here.
            if (sourceCapture == null)
            {
                // This runs only when the session was not committed. In that case the local player
                // and capture are owned here and must be stopped and disposed.
                player?.Stop();
                player?.Dispose();
                capture?.StopRecording();
                capture?.Dispose();
            }
            CleanupAudio();
            // The detailed message with the exception type, stage and device name is used only
            // when an output device is set.
            var detail = outputDevice == null
                ? ex.Message
                : $"{ex.GetType().Name}: {ex.Message} | Stage: {stage} | Output device: {outputDevice.FriendlyName}";
            SetStatus("Error", detail);
            UpdateTransportUi(false);
            UpdateTransportDiagnostics();
        }
    }

    /// <summary>
    /// Clears the input, output and speaker meters, and then every detailed meter.
    /// </summary>
    private void ResetMeters()
    {
        InputLevelMeter.Value = 0;
        OutputLevelMeter.Value = 0;
        ResetSpeakerMeters();
        ResetDetailedMeters();
    }

    private void ResetSpeakerMeters()
    {
        FrontLeftLevelMeter.Value = 0;
        FrontRightLevelMeter.Value = 0;
        CenterLevelMeter.Value = 0;
        LfeLevelMeter.Value = 0;
        RearLeftLevelMeter.Value = 0;
        RearRightLevelMeter.Value = 0;
        SideLeftLevelMeter.Value = 0;
        SideRightLevelMeter.Value = 0;
    }

    /// <summary>
    /// Returns every detailed bar, text, radial arc and clip lamp to its zero state. The ring radii
    /// match the ones used when those arcs are drawn.
    /// </summary>
    private void ResetDetailedMeters()
    {
        InputTargetMeter.Value = 0;
        PreMasterTargetMeter.Value = 0;
        DensityScoreMeter.Value = 0;
        DensityReductionMeter.Value = 0;
        LowBandDensityMeter.Value = 0;
        MidBandDensityMeter.Value = 0;
        HighBandDensityMeter.Value = 0;
        FrontPairNormalizerMeter.Value = 0;
        CenterLfePairNormalizerMeter.Value = 0;
        RearPairNormalizerMeter.Value = 0;
        SidePairNormalizerMeter.Value = 0;
        FinalProtectionMeter.Value = 0;
        FinalGuardFrontLeftMeter.Value = 0;
        FinalGuardFrontRightMeter.Value = 0;
        FinalGuardCenterMeter.Value = 0;
        FinalGuardLfeMeter.Value = 0;
        FinalGuardRearLeftMeter.Value = 0;
        FinalGuardRearRightMeter.Value = 0;
        FinalGuardSideLeftMeter.Value = 0;
        FinalGuardSideRightMeter.Value = 0;
        InputTargetCardMeter.Value = 0;
        PreMasterCardMeter.Value = 0;
        DensityCardMeter.Value = 0;
        LowBandCardMeter.Value = 0;
        MidBandCardMeter.Value = 0;
        HighBandCardMeter.Value = 0;
        FrontLeftPeakNormalizeMeter.Value = 0;
        FrontRightPeakNormalizeMeter.Value = 0;
        CenterPeakNormalizeMeter.Value = 0;
        LfePeakNormalizeMeter.Value = 0;
        RearLeftPeakNormalizeMeter.Value = 0;
        RearRightPeakNormalizeMeter.Value = 0;
        SideLeftPeakNormalizeMeter.Value = 0;
        SideRightPeakNormalizeMeter.Value = 0;
        InputTargetValueText.Text = "0%";
        PreMasterTargetValueText.Text = "0%";
        DensityScoreValueText.Text = "0%";
        DensityReductionValueText.Text = "0%";
        FrontPairNormalizerValueText.Text = "0%";
        CenterLfePairNormalizerValueText.Text = "0%";
        RearPairNormalizerValueText.Text = "0%";
        SidePairNormalizerValueText.Text = "0%";
        FinalProtectionValueText.Text = "0%";
        FinalGuardFrontLeftValueText.Text = "0%";
        FinalGuardFrontRightValueText.Text = "0%";
        FinalGuardCenterValueText.Text = "0%";
        FinalGuardLfeValueText.Text = "0%";
        FinalGuardRearLeftValueText.Text = "0%";
        FinalGuardRearRightValueText.Text = "0%";
        FinalGuardSideLeftValueText.Text = "0%";
        FinalGuardSideRightValueText.Text = "0%";
        InputTargetCardValueText.Text = "0%";
        PreMasterCardValueText.Text = "0%";
        DensityCardValueText.Text = "0%";
        SetRadialMeter(FrontInputRadialArc, FrontInputRadialValueText, 0);
        SetRadialMeter(FrontPreMasterRadialArc, FrontPreMasterRadialValueText, 0);
        SetRadialMeter(FrontDensityRadialArc, FrontDensityRadialValueText, 0);
        SetRadialArc(FrontDensityLowArc, 0, 26d);
        SetRadialArc(FrontDensityMidArc, 0, 21d);
        SetRadialArc(FrontDensityHighArc, 0, 16d);
        SetRadialMeter(CenterInputRadialArc, CenterInputRadialValueText, 0);
        SetRadialMeter(CenterPreMasterRadialArc, CenterPreMasterRadialValueText, 0);
        SetRadialMeter(CenterDensityRadialArc, CenterDensityRadialValueText, 0);
        SetRadialArc(CenterDensityLowArc, 0, 26d);
        SetRadialArc(CenterDensityMidArc, 0, 21d);
        SetRadialArc(CenterDensityHighArc, 0, 16d);
        SetRadialMeter(RearInputRadialArc, RearInputRadialValueText, 0);
        SetRadialMeter(RearPreMasterRadialArc, RearPreMasterRadialValueText, 0);
        SetRadialMeter(RearDensityRadialArc, RearDensityRadialValueText, 0);
        SetRadialArc(RearDensityLowArc, 0, 26d);
        SetRadialArc(RearDensityMidArc, 0, 21d);
        SetRadialArc(RearDensityHighArc, 0, 16d);
        SetRadialMeter(SideInputRadialArc, SideInputRadialValueText, 0);
        SetRadialMeter(SidePreMasterRadialArc, SidePreMasterRadialValueText, 0);
        SetRadialMeter(SideDensityRadialArc, SideDensityRadialValueText, 0);
        SetRadialArc(SideDensityLowArc, 0, 26d);
        SetRadialArc(SideDensityMidArc, 0, 21d);
        SetRadialArc(SideDensityHighArc, 0, 16d);
        FrontLeftPeakNormalizeValueText.Text = "0%";
        FrontRightPeakNormalizeValueText.Text = "0%";
        CenterPeakNormalizeValueText.Text = "0%";
        LfePeakNormalizeValueText.Text = "0%";
        RearLeftPeakNormalizeValueText.Text = "0%";
        RearRightPeakNormalizeValueText.Text = "0%";
        SideLeftPeakNormalizeValueText.Text = "0%";
        SideRightPeakNormalizeValueText.Text = "0%";
        ResetClipLight(FrontLeftClipLight);
        ResetClipLight(FrontRightClipLight);
        ResetClipLight(CenterClipLight);
        ResetClipLight(LfeClipLight);
        ResetClipLight(RearLeftClipLight);
        ResetClipLight(RearRightClipLight);
        ResetClipLight(SideLeftClipLight);
        ResetClipLight(SideRightClipLight);
    }

    /// <summary>
    /// Returns early when the timer has not been created yet. Otherwise it switches the meter
    /// refresh rate between the detailed and compact intervals.
    /// </summary>
    private void UpdateDiagnosticsMode()
    {
        if (levelDecayTimer == null)
        {
            return;
        }

        levelDecayTimer.Interval = AreDetailedMonitorsEnabled ? DetailedMonitorInterval : CompactMonitorInterval;
        if (DetailedMonitorsToggle != null)
        {
            DetailedMonitorsToggle.Content = AreDetailedMonitorsEnabled ? "ON" : "OFF";
        }
        // Turning detailed monitors off clears them, so they do not keep showing old values.
        if (!AreDetailedMonitorsEnabled)
        {
            ResetDetailedMeters();
        }
    }

    /// <summary>
    /// Invalidates the latency monitor layout on every tick, whether or not mapping is running.
    /// </summary>
    private void TransportDiagnosticTimer_Tick(object? sender, EventArgs e)
    {
        InvalidateLatencyMonitorLayout();
        // The hint is only checked during a running session, and only until it has been shown
        // once.
        if (sourceCapture == null || sourceDevice == null || outputDevice == null || diagnosticHintShown)
        {
            return;
        }

        // Allows a three-second grace period after start before the source can be judged silent.
        if (DateTime.UtcNow - mappingStartedAtUtc < TimeSpan.FromSeconds(3))
        {
            return;
        }

        // Fires when no bytes have been captured at all, or when no input signal has been seen for
        // more than three seconds.
        if (capturedBytes == 0 || DateTime.UtcNow - lastInputSignalAtUtc > TimeSpan.FromSeconds(3))
        {
            diagnosticHintShown = true;
            // The source message depends on whether the source's display name contains the virtual
            // cable output name.
            var sourceMessage = sourceDevice.DisplayName.Contains("CABLE Output", StringComparison.OrdinalIgnoreCase)
                ? "No source signal is arriving on VB-CABLE yet. Set the app or Windows playback device to CABLE In / Speakers (VB-Audio Virtual Cable)."
                : "The selected source is not producing signal yet.";
            // An output still set to the preferred virtual render device adds advice to choose
            // real speakers or headphones.
            var outputMessage = IsPreferredVirtualRenderDevice(outputDevice)
                ? " Output is still pointed at the virtual cable, so choose your real speakers or headphones for the output device."
                : string.Empty;
            SetStatus("Waiting For Audio", sourceMessage + outputMessage);
        }
    }
}
