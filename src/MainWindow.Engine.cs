using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using AudioCapture;
using static AudioCapture.OutputChannelOption;

namespace AudioMapper;

public partial class MainWindow
{
    /// <summary>
    /// Width from which the two detailed reports sit side by side.
    /// </summary>
    private const double WideLayoutWidth = 1200;

    private AudioRuntime? _runtime = new();
    private readonly LoudnessController _loudnessController = new();

    /// <summary>
    /// Up while a loudness contour is written into the EQ sliders.
    /// </summary>
    private bool _loudnessContourEqSyncGuard;

    private readonly SpeakerEqEditBuffer _frontLeftEqEditBuffer = new();
    private readonly SpeakerEqEditBuffer _frontRightEqEditBuffer = new();
    private List<OutputChannelOption>? _outputChannelOptions;
    private ICollectionView? _sessionsView;

    /// <summary>
    /// A balance point (-1 left … 1 right) as the gains of both speakers of the pair, the way the
    /// mixer applies it: 0.2 gives left 0.8, right 1.
    /// </summary>
    private static readonly Func<double, (double Left, double Right)> pointToBoth = balance =>
        (Math.Clamp(1 - balance, 0, 1), Math.Clamp(1 + balance, 0, 1));

    /// <summary>
    /// The audio sessions playing into the source, one entry each.
    /// </summary>
    public ObservableCollection<SessionMappingEntry> SessionMappings { get; } = new();

    /// <summary>
    /// The balance the master balance mode acts on: the rear pair's in rear-only mode, the front
    /// pair's otherwise.
    /// </summary>
    private double MasterBalance => MasterBalanceRearOnlyToggle.IsChecked == true
        ? sliderRearPairBalance.Value
        : sliderFrontPairBalance.Value;

    private Slider[] ProtectionSliders => new[]
    {
        sliderFinalGuardMasterProtection, sliderFinalGuardFrontLeft, sliderFinalGuardFrontRight, sliderFinalGuardCenter,
        sliderFinalGuardLfe, sliderFinalGuardRearLeft, sliderFinalGuardRearRight, sliderFinalGuardSideLeft, sliderFinalGuardSideRight
    };

    private TextBlock[] ProtectionValueTexts => new[]
    {
        ProtectionMasterValueText, ProtectionFrontLeftValueText, ProtectionFrontRightValueText, ProtectionCenterValueText,
        ProtectionLfeValueText, ProtectionRearLeftValueText, ProtectionRearRightValueText, ProtectionSideLeftValueText, ProtectionSideRightValueText
    };

    /// <summary>
    /// Lists the audio sessions playing into the source's endpoint (ResolveSourceVolumeEndpoint),
    /// leaving out this program's own; a source without such an endpoint lists none. This is a bulk
    /// update: entries write no binding until they are changed.
    /// </summary>
    private void PopulateSessionMappings(string ownProcessName)
    {
        var wasLoading = _isLoadingControls;
        _isLoadingControls = true;
        try
        {
            // Removed one by one, so the collection handler unsubscribes each entry.
            while (SessionMappings.Count > 0)
            {
                SessionMappings.RemoveAt(SessionMappings.Count - 1);
            }

            var endpoint = ResolveSourceVolumeEndpoint();
            if (endpoint == null)
            {
                return;
            }

            var manager = endpoint.AudioSessionManager;
            manager.RefreshSessions();
            var sessions = manager.Sessions;
            for (var index = 0; index < sessions.Count; index++)
            {
                var session = sessions[index];
                var processId = session.GetProcessID;
                var processName = session.IsSystemSoundsSession ? "System Sounds" : GetProcessName(processId);
                if (processName == null || string.Equals(processName, ownProcessName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var source = new SessionSource(processId, processName, string.IsNullOrWhiteSpace(session.DisplayName) ? processName : session.DisplayName);
                // A process with several sessions on the endpoint is listed once.
                if (SessionMappings.Any(entry => entry.PairId == source.PairId))
                {
                    continue;
                }

                SessionMappings.Add(new SessionMappingEntry(source));
            }
        }
        finally
        {
            _isLoadingControls = wasLoading;
        }
    }

    /// <summary>
    /// Null when the process has ended since its session was listed.
    /// </summary>
    private static string? GetProcessName(uint processId)
    {
        try
        {
            using var process = Process.GetProcessById((int)processId);
            return process.ProcessName;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Sets every session back to unrouted on the suggested speakers (front left and right).
    /// </summary>
    private void SetAllMappings()
    {
        _outputChannelOptions ??= GetOutputChannelOptions();
        foreach (var entry in SessionMappings)
        {
            entry.Source.IsSelected = false;
            entry.LeftTarget = _outputChannelOptions.FirstOrDefault(option => RouteSourceSuggestsChannel(entry, option));
            entry.RightTarget = _outputChannelOptions.FirstOrDefault(option => RouteSourceSuggestsChannel(entry, option, right: true));
        }
    }

    /// <summary>
    /// The session list, filtered through _sessionsView: per entry its enable box and the two
    /// speakers it goes to.
    /// </summary>
    private ItemsControl CreateSessionList()
    {
        _outputChannelOptions ??= GetOutputChannelOptions();
        _sessionsView = CollectionViewSource.GetDefaultView(SessionMappings);

        var enable = new FrameworkElementFactory(typeof(CheckBox));
        enable.SetBinding(ToggleButton.IsCheckedProperty, new Binding("Source.IsSelected") { Mode = BindingMode.TwoWay });
        enable.SetBinding(ContentControl.ContentProperty, new Binding("Source.Description"));
        enable.SetValue(FrameworkElement.WidthProperty, 150.0);

        var row = new FrameworkElementFactory(typeof(StackPanel));
        row.SetValue(StackPanel.OrientationProperty, System.Windows.Controls.Orientation.Horizontal);
        row.AppendChild(enable);
        foreach (var path in new[] { nameof(SessionMappingEntry.LeftTarget), nameof(SessionMappingEntry.RightTarget) })
        {
            var target = new FrameworkElementFactory(typeof(ComboBox));
            target.SetValue(ItemsControl.ItemsSourceProperty, _outputChannelOptions);
            target.SetBinding(Selector.SelectedItemProperty, new Binding(path) { Mode = BindingMode.TwoWay });
            target.SetValue(FrameworkElement.WidthProperty, 90.0);
            row.AppendChild(target);
        }

        return new ItemsControl
        {
            ItemsSource = _sessionsView,
            ItemTemplate = new DataTemplate(typeof(SessionMappingEntry)) { VisualTree = row }
        };
    }

    /// <summary>
    /// Density score and reduction are percents, the band losses too. The bars, on the 0..1 scale of
    /// the reduction meters, and the density gauges of all four pair cards show them.
    /// </summary>
    private void UpdateDensityMeter(double densityScore, double densityReduction, double lowLoss, double midLoss, double highLoss)
    {
        DensityScoreMeter.Value = densityScore / 100;
        DensityReductionMeter.Value = densityReduction / 100;
        LowBandDensityMeter.Value = lowLoss / 100;
        MidBandDensityMeter.Value = midLoss / 100;
        HighBandDensityMeter.Value = highLoss / 100;
        DensityCardMeter.Value = densityReduction / 100;
        LowBandCardMeter.Value = lowLoss / 100;
        MidBandCardMeter.Value = midLoss / 100;
        HighBandCardMeter.Value = highLoss / 100;
        DensityScoreValueText.Text = $"{densityScore:0}%";
        DensityReductionValueText.Text = $"{densityReduction:0}%";
        DensityCardValueText.Text = $"{densityReduction:0}%";

        var gauges = new[]
        {
            (FrontDensityRadialArc, FrontDensityLowArc, FrontDensityMidArc, FrontDensityHighArc, FrontDensityRadialValueText),
            (CenterDensityRadialArc, CenterDensityLowArc, CenterDensityMidArc, CenterDensityHighArc, CenterDensityRadialValueText),
            (RearDensityRadialArc, RearDensityLowArc, RearDensityMidArc, RearDensityHighArc, RearDensityRadialValueText),
            (SideDensityRadialArc, SideDensityLowArc, SideDensityMidArc, SideDensityHighArc, SideDensityRadialValueText)
        };
        // Smaller slices are drawn over larger ones, so all four stay visible.
        foreach (var (total, low, mid, high, valueText) in gauges)
        {
            UpdateRadialMeter(total, densityReduction, 135, 405, 44);
            UpdateRadialMeter(low, lowLoss, 135, 405, 36);
            UpdateRadialMeter(mid, midLoss, 135, 405, 28);
            UpdateRadialMeter(high, highLoss, 135, 405, 20);
            valueText.Text = $"{densityReduction:0}%";
        }
    }

    private void UpdateSafetyButtonsState()
    {
        var on = _runtime!.Diagnostics.SafetyEnabled;
        SafetyModeToggle.IsChecked = on;
        SafetyModeToggle.Content = on ? "Safety ON" : "Safety OFF";
        SafetyModeToggle.Background = on ? Brushes.SeaGreen : Brushes.IndianRed;
        // The gains are ceilings of the Protect stage, so they only act while safety is on.
        foreach (var slider in ProtectionSliders)
        {
            slider.IsEnabled = on;
        }

        UpdateProtectionControlsStatusText();
    }

    private void UpdateProtectionControlsStatusText()
    {
        var diagnostics = _runtime!.Diagnostics;
        ProtectionStatusText.Text = diagnostics.SafetyEnabled
            ? $"Protection on: output ceiling {sliderFinalGuardMasterProtection.Value:0.00} × each channel's, DC filter {(diagnostics.DcFilterEnabled ? "on" : "off")}."
            : $"Protection off: limiter and normalisers are bypassed, DC filter {(diagnostics.DcFilterEnabled ? "on" : "off")}.";
    }

    private void RefreshProtectionLabels()
    {
        var sliders = ProtectionSliders;
        var texts = ProtectionValueTexts;
        for (var index = 0; index < sliders.Length; index++)
        {
            texts[index].Text = $"{sliders[index].Value:0.00}";
        }

        UpdateProtectionControlsStatusText();
    }

    private void ProtectionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        ApplyProtectionGainsToMixer();
        RefreshProtectionLabels();
        MarkPresetCustom();
    }

    /// <summary>
    /// The master slider is the output ceiling; each channel's ceiling is master × its own slider.
    /// </summary>
    private void ApplyProtectionGainsToMixer()
    {
        if (mixedWaveProvider == null)
        {
            return;
        }

        var sliders = ProtectionSliders;
        mixedWaveProvider.MasterProtectionMaxGain = (float)sliders[0].Value;
        for (var channel = 0; channel < mixedWaveProvider.ChannelProtectionMaxGain.Length; channel++)
        {
            mixedWaveProvider.ChannelProtectionMaxGain[channel] = (float)sliders[channel + 1].Value;
        }
    }

    private void PerChannelEqSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        var leftSliders = FrontLeftSpeakerEqSliders;
        var band = Array.IndexOf(leftSliders, sender);
        if (band >= 0)
        {
            ApplySpeakerEqBand(TargetOutChannel.FrontLeft, _frontLeftEqEditBuffer, leftSliders, band, FrontLeftGainLabel);
        }
        else
        {
            var rightSliders = FrontRightSpeakerEqSliders;
            ApplySpeakerEqBand(TargetOutChannel.FrontRight, _frontRightEqEditBuffer, rightSliders, Array.IndexOf(rightSliders, sender), FrontRightGainLabel);
        }

        MarkPresetCustom();
    }

    /// <summary>
    /// Sets one band of a speaker's EQ through the engine. Bands not edited since the buffer was
    /// cleared follow their sliders.
    /// </summary>
    private void ApplySpeakerEqBand(TargetOutChannel channel, SpeakerEqEditBuffer buffer, Slider[] sliders, int band, TextBlock gainLabel)
    {
        var bands = buffer.Set(band, sliders[band].Value);
        _runtime!.Engine.SetSpeakerEq(channel, bands, 0, sliders.Select(slider => slider.Value).ToArray());
        gainLabel.Text = $"{sliders[band].Value:0.0} dB";
    }

    /// <summary>
    /// Puts both front speakers' sliders into the engine, also where a slider kept its value and
    /// raised no change.
    /// </summary>
    private void ApplySpeakerEqSections()
    {
        var followSliders = Enumerable.Repeat(new SpeakerFilterState { Bypassed = true }, SpeakerEq.NumBands).ToArray();
        _runtime!.Engine.SetSpeakerEq(TargetOutChannel.FrontLeft, followSliders, 0, FrontLeftSpeakerEqSliders.Select(slider => slider.Value).ToArray());
        _runtime.Engine.SetSpeakerEq(TargetOutChannel.FrontRight, followSliders, 0, FrontRightSpeakerEqSliders.Select(slider => slider.Value).ToArray());
    }

    /// <summary>
    /// Writes a loudness contour into the ten EQ sliders; a band the contour lacks keeps its value.
    /// </summary>
    private void HandleContourImportIntoUi(IReadOnlyDictionary<int, double> bands)
    {
        var gains = new[]
        {
            sliderEq31.Value, sliderEq62.Value, sliderEq125.Value, sliderEq250.Value, sliderEq500.Value,
            sliderEq1K.Value, sliderEq2K.Value, sliderEq4K.Value, sliderEq8K.Value, sliderEq16K.Value
        };
        foreach (var (band, gain) in bands)
        {
            gains[band] = gain;
        }

        SetEqBands(gains);
    }

    /// <summary>
    /// Settles a correction marked pending once the preset or chain it depends on is applied.
    /// Nothing is settled while a contour is being written into the EQ.
    /// </summary>
    private void UpdateLoudnessCorrection()
    {
        if (_loudnessContourEqSyncGuard || !_loudnessController.ConvolutionPending)
        {
            return;
        }

        _loudnessController.ApplyUiState(
            autoEnabled: _loudnessController.AutoEnabled,
            switchPrewarmEnabled: _loudnessController.SwitchPrewarmEnabled,
            benefitsFromConvolution: _loudnessController.BenefitsFromConvolution,
            convolutionPending: false,
            metadataFingerprint: _loudnessController.MetadataFingerprint);
    }

    /// <summary>
    /// Writes each balance into its text as the levels of both speakers, e.g. "L 80% | R 100%".
    /// </summary>
    private static void UpdateSummaryValues(TextBlock[] targets, string percentFormat, (Func<double, (double Left, double Right)> Split, double Value)[] balances)
    {
        for (var index = 0; index < targets.Length; index++)
        {
            var (left, right) = balances[index].Split(balances[index].Value);
            targets[index].Text = $"L {(left * 100).ToString(percentFormat, CultureInfo.CurrentCulture)}% | R {(right * 100).ToString(percentFormat, CultureInfo.CurrentCulture)}%";
        }
    }

    /// <summary>
    /// The detailed monitors read the speaker pairs' meters, which only update while that section
    /// is open, so it opens with them.
    /// </summary>
    private void ShowDetailedMonitors()
    {
        DetailedMonitorsContent.Visibility = Visibility.Visible;
        SpeakerPairsExpander.IsExpanded = true;
        ArrangeDetailedMonitors(ActualWidth);
    }

    private void RefreshStatus()
    {
        RefreshPreflightReport();
        RefreshCalibrationReport();
    }

    /// <summary>
    /// Compact leaves the detailed-monitor panel out; otherwise it shows while the detailed
    /// monitors are on, and follows the window's width.
    /// </summary>
    private void ApplyCompactMode(bool compact)
    {
        var showDetails = !compact && AreDetailedMonitorsEnabled;
        DetailedMonitorsContent.Visibility = showDetails ? Visibility.Visible : Visibility.Collapsed;
        SizeChanged -= MainWindow_SizeChangedForDetailedMonitors;
        if (showDetails)
        {
            SizeChanged += MainWindow_SizeChangedForDetailedMonitors;
        }
    }

    private void CompactModeToggle_Click(object sender, RoutedEventArgs e)
    {
        ApplyCompactMode(CompactModeToggle.IsChecked == true);
    }

    private void MainWindow_SizeChangedForDetailedMonitors(object sender, SizeChangedEventArgs e)
    {
        ArrangeDetailedMonitors(e.NewSize.Width);
    }

    /// <summary>
    /// The two reports sit side by side on a wide window and stacked on a narrow one.
    /// </summary>
    private void ArrangeDetailedMonitors(double windowWidth)
    {
        DetailedMonitorsContent.Orientation = windowWidth >= WideLayoutWidth
            ? System.Windows.Controls.Orientation.Horizontal
            : System.Windows.Controls.Orientation.Vertical;
    }

    /// <summary>
    /// Rewrites the latency monitor's figures and has the overlay and the dock measured again.
    /// </summary>
    private void InvalidateLatencyMonitorLayout()
    {
        var profile = GetSelectedLatencyProfile();
        var buffered = bufferedWaveProvider?.BufferedDuration.TotalMilliseconds;
        var text = $"{profile.Label}{Environment.NewLine}Capture buffer up to {profile.BufferedMilliseconds} ms, output {profile.RequestedLatencyMs} ms{Environment.NewLine}"
            + (buffered is { } milliseconds ? $"Buffered now: {milliseconds:0} ms" : "Not mapping");
        foreach (var panel in new[] { GlobalLatencyMonitorOverlay, LatencyMonitorCard })
        {
            if (panel.Child is TextBlock textBlock)
            {
                textBlock.Text = text;
            }

            panel.InvalidateMeasure();
        }

        LatencyMonitorDock.InvalidateMeasure();
    }

    /// <summary>
    /// The sidebar's device lines; with the device panel open they also give the endpoint ids.
    /// </summary>
    private void UpdateSummaryWithDeviceDetails()
    {
        var withIds = DeviceSelectionGrid.Visibility == Visibility.Visible;
        SelectedSourceText.Text = sourceDevice == null
            ? "No source selected"
            : withIds ? $"{sourceDevice.DisplayName} ({sourceDevice.Device.ID})" : sourceDevice.DisplayName;
        SelectedOutputText.Text = outputDevice == null
            ? "No output selected"
            : withIds ? $"{outputDevice.FriendlyName} ({outputDevice.ID})" : outputDevice.FriendlyName;
        DeviceProfileText.Text = outputDevice == null ? "Waiting for output" : DescribeWaveFormat(GetOutputDeviceMixFormat(outputDevice));
    }

    private void UpdateLatencyProfileDetail()
    {
        var profile = GetSelectedLatencyProfile();
        LatencyProfileDetailText.Text = $"{profile.Label}: capture buffer up to {profile.BufferedMilliseconds} ms, output buffer {profile.RequestedLatencyMs} ms.";
        InvalidateLatencyMonitorLayout();
    }

    private LatencyProfile GetSelectedLatencyProfile() => DiagRuntimeState.GetLatencyProfile(GetSelectedLatencyProfileTag());

    /// <summary>
    /// The Shape stage follows the dynamic-mix switch. resetStats also clears the detailed meters.
    /// </summary>
    private void ApplyDynamicMixRuntimeState(bool resetStats)
    {
        mixedWaveProvider?.DensityEnabled = _runtime!.Diagnostics.UseDynamicMix;
        if (resetStats)
        {
            ResetDetailedMeters();
        }
    }

    /// <summary>
    /// Selects the speaker configuration the option names and records it; a null option records
    /// the current selection. An unknown id changes nothing.
    /// </summary>
    private void ApplyOutputSpeakerConfigOption(string? option)
    {
        var definition = SpeakerConfigDefs.GetDefinition(option ?? SpeakerConfigComboBox.SelectedValue as string);
        if (definition == null)
        {
            return;
        }

        _runtime!.Diagnostics.OutputSpeakerConfigOption = definition.Id;
        if (!Equals(SpeakerConfigComboBox.SelectedValue, definition.Id))
        {
            SpeakerConfigComboBox.SelectedValue = definition.Id;
        }
    }

    /// <summary>
    /// Every readout that shows a control's value.
    /// </summary>
    private void RefreshControlLabels()
    {
        UpdateSliderReadouts();
        RefreshProtectionLabels();
        UpdateSafetyButtonsState();
        UpdateLatencyProfileDetail();
        UpdateTextInputPlaceholders();
    }

    private void UpdateTextInputPlaceholders()
    {
        SessionSearchPlaceholder.Visibility = string.IsNullOrWhiteSpace(SessionSearchBox.Text)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }
}
