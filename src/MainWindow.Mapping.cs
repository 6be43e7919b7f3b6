using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using AudioCapture;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace AudioMapper;

public partial class MainWindow : Window
{
    private static readonly string TrialStatePath = AppSettings.TrialStatePath;

    /// <summary>
    /// The level timer refreshes faster while the detailed monitors are shown; the compact rate is
    /// the one the constructor starts with.
    /// </summary>
    private static readonly TimeSpan DetailedMonitorInterval = TimeSpan.FromMilliseconds(60);
    private static readonly TimeSpan CompactMonitorInterval = TimeSpan.FromMilliseconds(120);

    /// <summary>
    /// A captured peak above this (about -60 dBFS) counts as signal for the "Waiting For Audio" hint.
    /// </summary>
    private const float InputSignalThreshold = 0.001f;

    private static int ScrollWheelLines => SystemParameters.WheelScrollLines;

    /// <summary>
    /// The route toggles in routeMatrix order: input L to the eight outputs, then input R.
    /// </summary>
    private ToggleButton[] RouteToggles => new[]
    {
        RouteLtoFL, RouteLtoFR, RouteLtoC, RouteLtoLFE, RouteLtoRL, RouteLtoRR, RouteLtoSL, RouteLtoSR,
        RouteRtoFL, RouteRtoFR, RouteRtoC, RouteRtoLFE, RouteRtoRL, RouteRtoRR, RouteRtoSL, RouteRtoSR
    };

    /// <summary>
    /// The speaker check boxes and test buttons in channel order FL, FR, C, LFE, RL, RR, SL, SR.
    /// </summary>
    private CheckBox[] SpeakerCheckBoxes => new[]
    {
        SpeakerFrontLeftCheckBox, SpeakerFrontRightCheckBox, SpeakerCenterCheckBox, SpeakerLfeCheckBox,
        SpeakerRearLeftCheckBox, SpeakerRearRightCheckBox, SpeakerSideLeftCheckBox, SpeakerSideRightCheckBox
    };

    private Button[] SpeakerTestButtons => new[]
    {
        SpeakerTestFrontLeftButton, SpeakerTestFrontRightButton, SpeakerTestCenterButton, SpeakerTestLfeButton,
        SpeakerTestRearLeftButton, SpeakerTestRearRightButton, SpeakerTestSideLeftButton, SpeakerTestSideRightButton
    };

    /// <summary>
    /// Closing the window only hides it to the tray; the tray menu's exit sets allowClose first.
    /// </summary>
    private void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        if (allowClose)
        {
            return;
        }

        e.Cancel = true;
        MinimizeToTray("The app keeps running in the tray. Use the tray menu to exit.");
    }

    private void MainWindow_Closed(object? sender, EventArgs e)
    {
        CleanupAudio();
        DetachEndpointVolumeNotifications();
        trayIcon?.Dispose();
        trayIcon = null;
        SaveSettings();
    }

    private void MainWindow_StateChanged(object? sender, EventArgs e)
    {
        if (WindowState == WindowState.Minimized)
        {
            MinimizeToTray("Minimized to the tray. Double-click the tray icon to open the window again.");
        }
    }

    /// <summary>
    /// Writes the current mapping, preset selection, devices, walkthrough choice and user speaker
    /// configurations to the settings file.
    /// </summary>
    private void SaveSettings()
    {
        var settings = new AppSettings
        {
            Preset = GetCurrentPresetSnapshot(),
            PresetTag = GetSelectedPresetTag(),
            SourceDeviceId = sourceDevice?.Device.ID,
            SourceUseLoopback = sourceDevice?.UseLoopback == true,
            OutputDeviceId = outputDevice?.ID,
            SuppressWalkthroughAutoOpen = suppressWalkthroughAutoOpen,
            UserSpeakerConfigs = SpeakerConfigDefs.GetUserDefinitions()
        };
        settings.Save(AppSettings.SettingsPath);
    }

    /// <summary>
    /// Restores the saved session over the defaults. Returns false, restoring nothing, when there is
    /// no readable settings file. Saved devices that are no longer present keep the preselection.
    /// </summary>
    private bool TryLoadSettings()
    {
        var settings = AppSettings.Load(AppSettings.SettingsPath);
        if (settings == null)
        {
            return false;
        }

        suppressWalkthroughAutoOpen = settings.SuppressWalkthroughAutoOpen;
        SpeakerConfigDefs.LoadUserDefinitions(settings.UserSpeakerConfigs);
        var preselectedSource = sourceDevice;
        var preselectedOutput = outputDevice;
        sourceDevice = sourceDevices.FirstOrDefault(option =>
            string.Equals(option.Device.ID, settings.SourceDeviceId, StringComparison.OrdinalIgnoreCase) &&
            option.UseLoopback == settings.SourceUseLoopback) ?? sourceDevice;
        outputDevice = renderDevices.FirstOrDefault(device =>
            string.Equals(device.ID, settings.OutputDeviceId, StringComparison.OrdinalIgnoreCase)) ?? outputDevice;
        // A chain reload resets the rear balance, so the sessions of the saved devices are listed
        // before the saved values go in.
        if (sourceDevice != preselectedSource || outputDevice != preselectedOutput)
        {
            ReloadSessionMappings(checkByProcessName: true);
        }

        if (settings.Preset != null)
        {
            ApplySettings(settings.Preset);
        }

        SelectPreset(settings.PresetTag);
        UpdateUiFromState();
        return true;
    }

    /// <summary>
    /// Brings the controls in line with the state fields: level sliders, route toggles, the selected
    /// devices, the mode toggles and the readouts.
    /// </summary>
    private void UpdateUiFromState()
    {
        SetLevelSliders(channelLevels);
        SyncRouteButtonsFromState();
        SelectedSourceText.Text = sourceDevice?.DisplayName ?? "No source selected";
        ApplyOutputDeviceProfile(outputDevice);
        RefreshSelectableDeviceCombos();
        UpdateEqModeUi();
        UpdateDiagnosticsMode();
        SyncRuntimeControls();
    }

    /// <summary>
    /// Sets the eight level sliders in channel order; each slider's handler writes its level back.
    /// </summary>
    private void SetLevelSliders(float[] levels)
    {
        sliderFrontLeft.Value = levels[0];
        sliderFrontRight.Value = levels[1];
        sliderCenter.Value = levels[2];
        sliderLFE.Value = levels[3];
        sliderRearLeft.Value = levels[4];
        sliderRearRight.Value = levels[5];
        sliderSideLeft.Value = levels[6];
        sliderSideRight.Value = levels[7];
    }

    /// <summary>
    /// Stops capture and playback and drops the pipeline. Meters are left to fade on the level timer.
    /// </summary>
    private void CleanupAudio()
    {
        transportDiagnosticTimer.Stop();

        if (sourceCapture != null)
        {
            sourceCapture.DataAvailable -= SourceCapture_DataAvailable;
            sourceCapture.RecordingStopped -= SourceCapture_RecordingStopped;
            sourceCapture.StopRecording();
            sourceCapture.Dispose();
            sourceCapture = null;
        }

        wavePlayer?.Stop();
        wavePlayer?.Dispose();
        wavePlayer = null;
        speakerTestPlayer?.Dispose();
        speakerTestPlayer = null;
        bufferedWaveProvider = null;
        mixedWaveProvider = null;
        _runtime?.Engine.AttachMixer(null);
        UpdateSpeakerPairMonitors(null);
    }

    private void StopMapping_Click(object sender, RoutedEventArgs e)
    {
        CleanupAudio();
        UpdateTransportUi(isRunning: false);
        UpdateTransportDiagnostics();
        SetStatus("Stopped", "Audio mapping stopped.");
    }

    /// <summary>
    /// isRunning is true while mapping runs: Start is then disabled and Stop enabled.
    /// </summary>
    private void UpdateTransportUi(bool isRunning)
    {
        StartMapping.IsEnabled = !isRunning;
        StopMapping.IsEnabled = isRunning;
        UpdateDspChainText();
    }

    /// <summary>
    /// Runs on the capture thread: feeds the buffer, counts bytes and takes the peak for the input
    /// meter and the last-signal time.
    /// </summary>
    private void SourceCapture_DataAvailable(object? sender, WaveInEventArgs e)
    {
        var buffer = bufferedWaveProvider;
        if (buffer == null)
        {
            return;
        }

        buffer.AddSamples(e.Buffer, 0, e.BytesRecorded);
        Interlocked.Add(ref capturedBytes, e.BytesRecorded);

        var peak = GetPeak(e.Buffer, e.BytesRecorded, buffer.WaveFormat);
        if (peak > InputSignalThreshold)
        {
            lastInputSignalAtUtc = DateTime.UtcNow;
        }

        Dispatcher.BeginInvoke(() => InputLevelMeter.Value = Math.Max(InputLevelMeter.Value, peak * 100));
    }

    /// <summary>
    /// Largest absolute sample, 0..1, of float or 16/24/32-bit PCM data.
    /// </summary>
    private static float GetPeak(byte[] data, int byteCount, WaveFormat format)
    {
        var isFloat = format.AsStandardWaveFormat().Encoding == WaveFormatEncoding.IeeeFloat;
        var bytesPerSample = format.BitsPerSample / 8;
        var peak = 0f;
        for (var i = 0; i + bytesPerSample <= byteCount; i += bytesPerSample)
        {
            var sample = isFloat
                ? BitConverter.ToSingle(data, i)
                : bytesPerSample switch
                {
                    2 => BitConverter.ToInt16(data, i) / 32768f,
                    3 => ((data[i] << 8) | (data[i + 1] << 16) | (data[i + 2] << 24)) / 2147483648f,
                    4 => BitConverter.ToInt32(data, i) / 2147483648f,
                    _ => 0f
                };
            peak = Math.Max(peak, Math.Abs(sample));
        }

        return Math.Min(peak, 1f);
    }

    /// <summary>
    /// Raised when capture ends on its own (the device went away or failed); a stop from the app
    /// detaches this handler first.
    /// </summary>
    private void SourceCapture_RecordingStopped(object? sender, StoppedEventArgs e)
    {
        Dispatcher.BeginInvoke(() =>
        {
            CleanupAudio();
            UpdateTransportUi(isRunning: false);
            UpdateTransportDiagnostics();
            SetStatus(
                e.Exception != null ? "Error" : "Stopped",
                e.Exception != null
                    ? $"Capture stopped: {e.Exception.Message}"
                    : "The source stopped delivering audio.");
        });
    }

    /// <summary>
    /// Raised when playback ends. Only the running player's end (the output device went away or
    /// failed) stops the mapping: a stop from the app, or a failed start, leaves no such player.
    /// </summary>
    private void WavePlayer_PlaybackStopped(object? sender, StoppedEventArgs e)
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (sender == null || !ReferenceEquals(sender, wavePlayer))
            {
                return;
            }

            CleanupAudio();
            UpdateTransportUi(isRunning: false);
            UpdateTransportDiagnostics();
            SetStatus("Error", e.Exception != null ? $"Output stopped: {e.Exception.Message}" : "The output device stopped playing.");
        });
    }

    /// <summary>
    /// Rebuilds the pipeline with the current settings when mapping runs; otherwise does nothing.
    /// </summary>
    private void RestartMappingIfRunning()
    {
        if (!IsMappingRunning)
        {
            return;
        }

        CleanupAudio();
        if (sourceDevice == null || outputDevice == null)
        {
            // Start returns silently without both devices, so the run ends here as Stop ends it.
            StopMapping_Click(this, new RoutedEventArgs());
            return;
        }

        StartMapping_Click(this, new RoutedEventArgs());
    }

    /// <summary>
    /// Plays a one-second tone on the clicked button's speaker of the output device (60 Hz on the
    /// LFE, 440 Hz elsewhere), silence on the other channels.
    /// </summary>
    private void SpeakerTestButton_Click(object sender, RoutedEventArgs e)
    {
        var channel = Array.IndexOf(SpeakerTestButtons, sender);
        if (outputDevice == null || channel < 0)
        {
            return;
        }

        speakerTestPlayer?.Dispose();
        speakerTestPlayer = null;
        try
        {
            var mixFormat = GetOutputDeviceMixFormat(outputDevice);
            var tone = new SignalGenerator(mixFormat.SampleRate, 1)
            {
                Type = SignalGeneratorType.Sin,
                Frequency = channel == (int)TargetOutChannel.Lfe ? 60 : 440,
                Gain = 0.25
            };
            var silence = new SignalGenerator(mixFormat.SampleRate, 1) { Gain = 0 };
            var multiplexer = new MultiplexingSampleProvider(new ISampleProvider[] { tone, silence }, mixFormat.Channels);
            for (var output = 0; output < mixFormat.Channels; output++)
            {
                multiplexer.ConnectInputToOutput(output == channel ? 0 : 1, output);
            }

            var player = new WasapiOut(outputDevice, AudioClientShareMode.Shared, false, 100);
            player.Init(MixedWaveProvider.CreateWaveProviderForDevice(multiplexer.Take(TimeSpan.FromSeconds(1)), mixFormat));
            player.Play();
            speakerTestPlayer = player;
            SetStatus("Speaker Test", $"Playing a test tone on {SpeakerTargetMapper.SpeakerLabel((TargetOutChannel)channel)} of {outputDevice.FriendlyName}.");
        }
        catch (Exception ex)
        {
            SetStatus("Error", $"Speaker test failed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private void SetRoute(int input, int output, bool enabled)
    {
        routeMatrix[input, output] = enabled;
    }

    private void ClearRoutes()
    {
        Array.Clear(routeMatrix);
    }

    /// <summary>
    /// A toggle whose state changes raises RouteToggle_Changed, which writes the same value back.
    /// </summary>
    private void SyncRouteButtonsFromState()
    {
        var toggles = RouteToggles;
        for (var i = 0; i < toggles.Length; i++)
        {
            toggles[i].IsChecked = routeMatrix[i / 8, i % 8];
        }
    }

    /// <summary>
    /// The running mixer reads routeMatrix directly, so a toggle takes effect without a restart.
    /// </summary>
    private void RouteToggle_Changed(object sender, RoutedEventArgs e)
    {
        var index = Array.IndexOf(RouteToggles, sender);
        if (index < 0)
        {
            return;
        }

        routeMatrix[index / 8, index % 8] = ((ToggleButton)sender).IsChecked == true;
        MarkPresetCustom();
    }

    /// <summary>
    /// The first channels speakers in channel order: 1 is FL only, 2 stereo, 6 is 5.1, 8 is 7.1.
    /// </summary>
    private static bool[] BuildDefaultActiveSpeakerMap(int channels)
    {
        var map = new bool[8];
        for (var i = 0; i < Math.Clamp(channels, 1, map.Length); i++)
        {
            map[i] = true;
        }

        return map;
    }

    /// <summary>
    /// Makes map the active speaker set: the check boxes follow without raising their handler, and
    /// the channel controls, pair cards and test buttons are enabled to match. refreshMeters clears
    /// the speaker meters so no inactive speaker keeps showing a level.
    /// </summary>
    private void ApplyActiveSpeakerSelection(bool[] map, bool refreshMeters)
    {
        for (var i = 0; i < activeSpeakers.Length; i++)
        {
            activeSpeakers[i] = i < map.Length && map[i];
        }

        suppressSpeakerActivationEvents = true;
        try
        {
            var checkBoxes = SpeakerCheckBoxes;
            for (var i = 0; i < checkBoxes.Length; i++)
            {
                checkBoxes[i].IsChecked = activeSpeakers[i];
            }
        }
        finally
        {
            suppressSpeakerActivationEvents = false;
        }

        ApplyConfigurationVisibility(GetSelectedOutputChannels());
        UpdateSpeakerLayoutSummary();
        if (refreshMeters)
        {
            ResetSpeakerMeters();
        }
    }

    /// <summary>
    /// Neutral speaker-pair settings: balance centred, fade and mid/side gain at unity, pan centred.
    /// </summary>
    private void ApplyDefaultPairSettings()
    {
        sliderFrontPairBalance.Value = 0;
        sliderFrontPairFade.Value = 1;
        sliderCenterLfeBalance.Value = 0;
        sliderCenterLfeFade.Value = 1;
        sliderRearPairBalance.Value = 0;
        sliderRearPairFade.Value = 1;
        sliderSidePairBalance.Value = 0;
        sliderSidePairFade.Value = 1;
        sliderMidGain.Value = 1;
        sliderSideGain.Value = 1;
        sliderStereoPan.Value = 0;
    }

    private static string GetSpeakerConfigLabel(int channels) => channels switch
    {
        1 => "Mono",
        2 => "Stereo",
        6 => "5.1 Surround",
        8 => "7.1 Surround",
        _ => $"{channels} channels"
    };

    private void UpdateSpeakerLayoutSummary()
    {
        UpdateSpeakerLayoutSummary(GetSelectedSpeakerConfig()?.Id ?? SpeakerConfigDefs.StereoId, outputDevice);
    }

    /// <summary>
    /// Shows the configuration with its active speakers, and whether the device mixes enough
    /// channels for them.
    /// </summary>
    private void UpdateSpeakerLayoutSummary(string id, MMDevice? device)
    {
        var selectedChannels = GetSelectedOutputChannels();
        var activeIds = Enumerable.Range(0, activeSpeakers.Length)
            .Where(i => activeSpeakers[i])
            .Select(i => SpeakerTargetMapper.TargetToSpeakerId((TargetOutChannel)i));
        var label = SpeakerConfigDefs.GetDefinition(id)?.Label ?? GetSpeakerConfigLabel(selectedChannels);
        SpeakerLayoutSelectionText.Text = $"{label}: {string.Join(" ", activeIds)}";

        if (device == null)
        {
            SpeakerLayoutDeviceHintText.Text = "Choose an output device to check its speakers.";
            return;
        }

        var deviceChannels = GetOutputDeviceMixFormat(device).Channels;
        SpeakerLayoutDeviceHintText.Text = selectedChannels > deviceChannels
            ? $"{device.FriendlyName} mixes {GetSpeakerConfigLabel(deviceChannels)}; speakers past its {deviceChannels} channels stay silent."
            : $"{device.FriendlyName} mixes {GetSpeakerConfigLabel(deviceChannels)}.";
    }

    /// <summary>
    /// An unknown tag selects the default profile.
    /// </summary>
    private void SelectLatencyProfile(string tag)
    {
        LatencyProfileComboBox.SelectedValue = DiagRuntimeState.GetLatencyProfile(tag).Id;
    }

    private string GetSelectedLatencyProfileTag()
    {
        return LatencyProfileComboBox.SelectedValue as string ?? DiagRuntimeState.GetLatencyProfile(null).Id;
    }

    private static (int BufferedMilliseconds, int RequestedLatencyMs, string Label) GetLatencyProfile(string tag)
    {
        var profile = DiagRuntimeState.GetLatencyProfile(tag);
        return (profile.BufferedMilliseconds, profile.RequestedLatencyMs, profile.Label);
    }

    /// <summary>
    /// For example "48 kHz | 32-bit float | 8 ch".
    /// </summary>
    private static string DescribeWaveFormat(WaveFormat format)
    {
        var sampleType = format.AsStandardWaveFormat().Encoding switch
        {
            WaveFormatEncoding.IeeeFloat => "float",
            WaveFormatEncoding.Pcm => "PCM",
            var encoding => encoding.ToString()
        };
        return $"{format.SampleRate / 1000.0:0.#} kHz | {format.BitsPerSample}-bit {sampleType} | {format.Channels} ch";
    }

    /// <summary>
    /// Lists the active render endpoints and the sources: recording endpoints with the preferred
    /// virtual ones first, then the app's own virtual render endpoints in loopback. Preselects the
    /// first source and the first output that is not a virtual cable.
    /// </summary>
    private void LoadRenderDevices()
    {
        renderDevices = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).ToList();
        var captureSources = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
            .OrderByDescending(IsPreferredVirtualCaptureDevice)
            .Select(device => new SourceDeviceOption(device, device.FriendlyName, useLoopback: false));
        var loopbackSources = renderDevices
            .Where(IsSoundBossDevice)
            .Select(device => new SourceDeviceOption(device, $"{device.FriendlyName} (loopback)", useLoopback: true));
        sourceDevices = captureSources.Concat(loopbackSources).ToList();

        sourceDevice = sourceDevices.FirstOrDefault();
        outputDevice = renderDevices.FirstOrDefault(device => !IsPreferredVirtualRenderDevice(device)) ?? renderDevices.FirstOrDefault();
    }

    /// <summary>
    /// Opens the device dialog and applies its choice. Returns false when the dialog is cancelled, or
    /// is not shown because a list is empty and showWhenNoDevices is false.
    /// </summary>
    private bool ShowDeviceSelectionPopup(bool showWhenNoDevices)
    {
        if (!showWhenNoDevices && (sourceDevices.Count == 0 || renderDevices.Count == 0))
        {
            return false;
        }

        var dialog = new DeviceSelectionWindow(
            sourceDevices,
            renderDevices,
            sourceDevice,
            outputDevice,
            device =>
            {
                var mixFormat = GetOutputDeviceMixFormat(device);
                return $"{GetSpeakerConfigLabel(mixFormat.Channels)} | {DescribeWaveFormat(mixFormat)}";
            })
        {
            Owner = this
        };

        if (dialog.ShowDialog() != true)
        {
            return false;
        }

        var devicesChanged = dialog.SelectedSourceDevice != sourceDevice || dialog.SelectedOutputDevice?.ID != outputDevice?.ID;
        sourceDevice = dialog.SelectedSourceDevice;
        outputDevice = dialog.SelectedOutputDevice;
        SelectedSourceText.Text = sourceDevice?.DisplayName ?? "No source selected";
        ApplyOutputDeviceProfile(outputDevice);
        ApplyDeviceVolumeFromSelection();
        RefreshEndpointVolumeNotifications();
        RefreshSelectableDeviceCombos();
        UpdateSpeakerTestButtons();
        // Reloading the chain resets the rear balance, so devices confirmed unchanged keep the chain.
        if (devicesChanged)
        {
            ReloadSessionMappings(checkByProcessName: true);
            SelectMatchingNamedPreset();
        }

        SaveSettings();
        return true;
    }

    private void CaptureDeviceComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isLoadingControls || CaptureDeviceComboBox.SelectedItem is not DisplayDeviceItem item)
        {
            return;
        }

        var option = sourceDevices.FirstOrDefault(source => string.Equals(source.Device.ID, item.Id, StringComparison.OrdinalIgnoreCase));
        if (option == null)
        {
            return;
        }

        sourceDevice = option;
        SelectedSourceText.Text = option.DisplayName;
        RefreshEndpointVolumeNotifications();
        ReloadSessionMappings(checkByProcessName: true);
        UpdateTransportDiagnostics();
        SelectMatchingNamedPreset();
        RestartMappingIfRunning();
    }

    /// <summary>
    /// Fills the capture and output combos from the device lists and selects the current devices,
    /// without their selection handlers acting.
    /// </summary>
    private void RefreshSelectableDeviceCombos()
    {
        var wasLoading = _isLoadingControls;
        _isLoadingControls = true;
        try
        {
            var captureItems = sourceDevices.Select(source => new DisplayDeviceItem(source.Device.ID, source.DisplayName)).ToList();
            var outputItems = renderDevices.Select(device => new DisplayDeviceItem(device.ID, device.FriendlyName)).ToList();
            CaptureDeviceComboBox.ItemsSource = captureItems;
            CaptureDeviceComboBox.SelectedItem = captureItems.FirstOrDefault(item => item.Id == sourceDevice?.Device.ID);
            OutputDeviceComboBox.ItemsSource = outputItems;
            OutputDeviceComboBox.SelectedItem = outputItems.FirstOrDefault(item => item.Id == outputDevice?.ID);
        }
        finally
        {
            _isLoadingControls = wasLoading;
        }
    }

    private MMDevice? GetCurrentInputDevice() => sourceDevice?.Device;

    private MMDevice? GetCurrentOutputDevice() => outputDevice;

    private void AccordionExpander_Expanded(object sender, RoutedEventArgs e)
    {
        CollapseAllAccordionsExcept(sender as Expander);
    }
}
