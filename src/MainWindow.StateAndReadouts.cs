/*
 * Keeps the main window's controls, readouts and running mixer in step with the window's own state
 * fields. At startup, a local JSON trial record is read or created, and the expiry flag and days
 * left are derived from it. A preset writes channel levels, routes, pair sliders and EQ bands.
 * SyncRuntimeControls then pushes the EQ, pair, mid/side and pan sliders and the pair EQ toggles
 * into the mixer when one exists, and hands the mixer to the engine. The activeSpeakers array
 * drives speaker controls, pair cards and test buttons; its eight slots run front left, front
 * right, center, LFE, rear left/right, side left/right.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AudioMapper;

public partial class MainWindow : Window
{
    /// <summary>
    /// Reads the record at TrialStatePath, or creates one stamped with the current UTC time when
    /// none exists. From that record it sets trialExpired and trialDaysRemaining using a seven-day
    /// window. A failure in directory creation, reading, parsing or writing lands in the catch.
    /// </summary>
    private void InitializeTrialState()
    {
        try
        {
            // CreateDirectory does nothing when the folder already exists, so running this every
            // launch is harmless.
            Directory.CreateDirectory(Path.GetDirectoryName(TrialStatePath)!);

            TrialState state;
            if (File.Exists(TrialStatePath))
            {
                // A file holding JSON null yields a new TrialState here, and that object is not
                // written back. Malformed JSON throws and goes to the catch.
                state = System.Text.Json.JsonSerializer.Deserialize<TrialState>(File.ReadAllText(TrialStatePath)) ?? new TrialState();
            }
            else
            {
                state = new TrialState
                {
                    FirstLaunchedUtc = DateTime.UtcNow
                };
                // The record is written only when the file was absent, so the first launch time
                // stays fixed afterwards.
                File.WriteAllText(TrialStatePath, System.Text.Json.JsonSerializer.Serialize(state, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            }

            // A deserialized time may carry Kind Local or Unspecified. SpecifyKind only relabels
            // it as UTC without shifting the clock value, so the stored value is always read as
            // UTC.
            var firstLaunchedUtc = state.FirstLaunchedUtc.Kind == DateTimeKind.Utc
                ? state.FirstLaunchedUtc
                : DateTime.SpecifyKind(state.FirstLaunchedUtc, DateTimeKind.Utc);
            var expiresUtc = firstLaunchedUtc.AddDays(7);
            var remaining = expiresUtc - DateTime.UtcNow;
            trialExpired = remaining <= TimeSpan.Zero;
            // Partial days round up. For example, 2.3 days left gives 3, and 0.2 days left gives
            // 1. Once remaining reaches zero or below, trialExpired is true and Max clamps the
            // count to 0.
            trialDaysRemaining = Math.Max(0, (int)Math.Ceiling(remaining.TotalDays));
        }
        catch
        {
            // If the local state file cannot be read, favor usability over hard expiry.
            trialExpired = false;
            trialDaysRemaining = 7;
        }
    }

    /// <summary>
    /// Returns text meant to be appended after other status text, hence the leading space. For
    /// example, 3 days gives " Trial: 3 day(s) remaining."; once expired it returns an empty
    /// string.
    /// </summary>
    private string GetTrialStatusSuffix()
    {
        if (trialExpired)
        {
            return string.Empty;
        }

        return $" Trial: {trialDaysRemaining} day(s) remaining.";
    }

    /// <summary>
    /// Also rebuilds the DSP chain line, so each status change reflects the current capture and EQ
    /// mode.
    /// </summary>
    private void SetStatus(string status, string detail)
    {
        StatusText.Text = status;
        DetailText.Text = detail;
        UpdateDspChainText();
    }

    /// <summary>
    /// Passing autoOpened true makes OpenWalkthrough save settings after any accepted dialog, even
    /// one where the checkbox was left unchanged.
    /// </summary>
    private void MaybeShowWalkthroughOnStartup()
    {
        if (suppressWalkthroughAutoOpen)
        {
            return;
        }

        OpenWalkthrough(autoOpened: true);
    }

    private void UpdateTransportDiagnostics()
    {
        // If any of the four readouts is still null, nothing is written, so the fields never show
        // a partial update.
        if (TransportProfileText == null ||
            TransportEqModeText == null ||
            TransportSourceFormatText == null ||
            TransportOutputFormatText == null)
        {
            return;
        }

        var profile = GetLatencyProfile(GetSelectedLatencyProfileTag());
        // Picks the most concrete description available: first the live capture's actual format,
        // then the loopback flag of the chosen device, then any chosen source, and finally a
        // waiting message.
        var sourceFormat = sourceCapture?.WaveFormat != null
            ? DescribeWaveFormat(sourceCapture.WaveFormat)
            : sourceDevice?.UseLoopback == true
            ? "Virtual loopback source selected"
            : sourceDevice != null
                ? "Capture source selected"
                : "Waiting for source";
        var outputFormat = outputDevice != null
            ? DescribeWaveFormat(GetOutputDeviceMixFormat(outputDevice))
            : "Waiting for output";

        TransportProfileText.Text = $"{GetSelectedLatencyProfileTag().ToUpperInvariant()} | {profile.Label}";
        TransportEqModeText.Text = UsePerChannelEqMode ? "Per-Channel EQ" : "Pre-Mix EQ";
        TransportSourceFormatText.Text = sourceFormat;
        TransportOutputFormatText.Text = outputFormat;
        UpdateDspChainText();
        InvalidateLatencyMonitorLayout();
    }

    /// <summary>
    /// Returns the highest active slot index plus one, so gaps still count. For example, with only
    /// slots 0, 1 and 3 active the result is 4. With no slot active it falls back to 2.
    /// </summary>
    private int GetSelectedOutputChannels()
    {
        for (var i = activeSpeakers.Length - 1; i >= 0; i--)
        {
            if (activeSpeakers[i])
            {
                return i + 1;
            }
        }

        return 2;
    }

    /// <summary>
    /// Each level slider and its meter follow their own slot. The balance/fade pairs and pair cards
    /// are on when either speaker of the pair is active.
    /// </summary>
    private void ApplyConfigurationVisibility(int outputChannels)
    {
        SetChannelState(sliderFrontLeft, FrontLeftLevelMeter, activeSpeakers[0]);
        SetChannelState(sliderFrontRight, FrontRightLevelMeter, activeSpeakers[1]);
        SetChannelState(sliderCenter, CenterLevelMeter, activeSpeakers[2]);
        SetChannelState(sliderLFE, LfeLevelMeter, activeSpeakers[3]);
        SetChannelState(sliderRearLeft, RearLeftLevelMeter, activeSpeakers[4]);
        SetChannelState(sliderRearRight, RearRightLevelMeter, activeSpeakers[5]);
        SetChannelState(sliderSideLeft, SideLeftLevelMeter, activeSpeakers[6]);
        SetChannelState(sliderSideRight, SideRightLevelMeter, activeSpeakers[7]);

        SetPairState(sliderCenterLfeBalance, sliderCenterLfeFade, activeSpeakers[2] || activeSpeakers[3]);
        SetPairState(sliderRearPairBalance, sliderRearPairFade, activeSpeakers[4] || activeSpeakers[5]);
        SetPairState(sliderSidePairBalance, sliderSidePairFade, activeSpeakers[6] || activeSpeakers[7]);

        SetPairCardState(FrontPairCard, activeSpeakers[0] || activeSpeakers[1]);
        SetPairCardState(CenterLfePairCard, activeSpeakers[2] || activeSpeakers[3]);
        SetPairCardState(RearPairCard, activeSpeakers[4] || activeSpeakers[5]);
        SetPairCardState(SidePairCard, activeSpeakers[6] || activeSpeakers[7]);
        // Must run after the four card visibilities above are set, because it counts the visible
        // cards.
        UpdateSpeakerPairCardColumns();
        UpdateSpeakerTestButtons();
    }

    /// <summary>
    /// Disabled channels stay in the layout but are dimmed to 35% opacity, unlike pair cards, which
    /// collapse.
    /// </summary>
    private static void SetChannelState(Control slider, ProgressBar meter, bool enabled)
    {
        var opacity = enabled ? 1.0 : 0.35;
        slider.IsEnabled = enabled;
        meter.IsEnabled = enabled;
        slider.Opacity = opacity;
        meter.Opacity = opacity;
    }

    private static void SetPairState(Control balance, Control fade, bool enabled)
    {
        var opacity = enabled ? 1.0 : 0.35;
        balance.IsEnabled = enabled;
        fade.IsEnabled = enabled;
        balance.Opacity = opacity;
        fade.Opacity = opacity;
    }

    /// <summary>
    /// Collapsing removes the card from layout, so the column count below can shrink. A null card
    /// is ignored.
    /// </summary>
    private static void SetPairCardState(GroupBox? card, bool enabled)
    {
        if (card == null)
        {
            return;
        }

        card.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Sizes the card grid to the number of visible cards; for example, front and rear visible
    /// gives 2 columns. Math.Max keeps at least 1 column when every card is collapsed.
    /// </summary>
    private void UpdateSpeakerPairCardColumns()
    {
        if (SpeakerPairCardsGrid == null)
        {
            return;
        }

        var visibleCards = 0;
        if (FrontPairCard?.Visibility == Visibility.Visible)
        {
            visibleCards++;
        }
        if (CenterLfePairCard?.Visibility == Visibility.Visible)
        {
            visibleCards++;
        }
        if (RearPairCard?.Visibility == Visibility.Visible)
        {
            visibleCards++;
        }
        if (SidePairCard?.Visibility == Visibility.Visible)
        {
            visibleCards++;
        }

        SpeakerPairCardsGrid.Columns = Math.Max(1, visibleCards);
    }

    private void UpdateSpeakerTestButtons()
    {
        // Only the front-left button is checked; the other seven are assumed to exist whenever it
        // does.
        if (SpeakerTestFrontLeftButton == null)
        {
            return;
        }

        // The device's mix format channel count is capped at the eight buttons, and no device
        // gives 0. For example, a 6-channel format leaves the side buttons (slots 6 and 7)
        // disabled even when those speakers are active.
        var supportedChannels = outputDevice == null
            ? 0
            : Math.Min(8, GetOutputDeviceMixFormat(outputDevice).Channels);

        SetSpeakerTestButtonState(SpeakerTestFrontLeftButton, 0, supportedChannels);
        SetSpeakerTestButtonState(SpeakerTestFrontRightButton, 1, supportedChannels);
        SetSpeakerTestButtonState(SpeakerTestCenterButton, 2, supportedChannels);
        SetSpeakerTestButtonState(SpeakerTestLfeButton, 3, supportedChannels);
        SetSpeakerTestButtonState(SpeakerTestRearLeftButton, 4, supportedChannels);
        SetSpeakerTestButtonState(SpeakerTestRearRightButton, 5, supportedChannels);
        SetSpeakerTestButtonState(SpeakerTestSideLeftButton, 6, supportedChannels);
        SetSpeakerTestButtonState(SpeakerTestSideRightButton, 7, supportedChannels);
    }

    private void SetSpeakerTestButtonState(Button button, int channelIndex, int supportedChannels)
    {
        // A button is enabled only when a device exists, its speaker is active and the device
        // format actually has that channel.
        var enabled = outputDevice != null && activeSpeakers[channelIndex] && channelIndex < supportedChannels;
        button.IsEnabled = enabled;
        button.Opacity = enabled ? 1.0 : 0.4;
    }

    /// <summary>
    /// Unknown tags return before anything changes, so state, status and mixer stay as they were.
    /// Each known tag fills channelLevels, rebuilds routes from an empty set, sets the pair,
    /// mid/side and pan sliders and the ten EQ bands, and then falls through to the shared sync
    /// below.
    /// </summary>
    private void ApplyPreset(string presetTag)
    {
        switch (presetTag)
        {
            case "stereo-focus":
                SpeakerConfigComboBox.SelectedIndex = 0;
                SetChannelLevels(1.20f, 1.20f, 0.15f, 0f, 0f, 0f, 0f, 0f);
                // Clearing first ensures no route from an earlier preset or manual edit survives
                // alongside the new ones.
                ClearRoutes();
                SetRoute(0, 0, true);
                SetRoute(1, 1, true);
                sliderFrontPairBalance.Value = 0;
                sliderFrontPairFade.Value = 1.25;
                sliderCenterLfeBalance.Value = 0;
                sliderCenterLfeFade.Value = 0.30;
                sliderRearPairBalance.Value = 0;
                sliderRearPairFade.Value = 0.0;
                sliderSidePairBalance.Value = 0;
                sliderSidePairFade.Value = 0.0;
                sliderMidGain.Value = 1.05;
                sliderSideGain.Value = 0.85;
                sliderStereoPan.Value = 0;
                // The ten values map in order to the 31 Hz through 16 kHz band sliders.
                SetEqBands(2d, 1d, 0.5d, 0d, 0d, 0.5d, 1d, 1d, 1d, 0.5d);
                break;

            case "cinema-51":
                SpeakerConfigComboBox.SelectedIndex = 1;
                SetChannelLevels(1.00f, 1.00f, 1.10f, 0.80f, 0.85f, 0.85f, 0f, 0f);
                ClearRoutes();
                SetRoute(0, 0, true);
                SetRoute(1, 1, true);
                SetRoute(0, 2, true);
                SetRoute(1, 2, true);
                SetRoute(0, 3, true);
                SetRoute(1, 3, true);
                SetRoute(0, 4, true);
                SetRoute(1, 5, true);
                sliderFrontPairBalance.Value = 0;
                sliderFrontPairFade.Value = 1.0;
                sliderCenterLfeBalance.Value = -0.10;
                sliderCenterLfeFade.Value = 1.10;
                sliderRearPairBalance.Value = 0;
                sliderRearPairFade.Value = 1.0;
                sliderSidePairBalance.Value = 0;
                sliderSidePairFade.Value = 0.0;
                sliderMidGain.Value = 1.10;
                sliderSideGain.Value = 0.80;
                sliderStereoPan.Value = 0;
                SetEqBands(4d, 3d, 2d, 1d, 0.5d, 0d, -0.5d, -1d, -1.5d, -2d);
                break;

            case "wide-71":
                SpeakerConfigComboBox.SelectedIndex = 2;
                SetChannelLevels(1.00f, 1.00f, 0.85f, 0.60f, 0.90f, 0.90f, 1.00f, 1.00f);
                ClearRoutes();
                SetRoute(0, 0, true);
                SetRoute(1, 1, true);
                SetRoute(0, 2, true);
                SetRoute(1, 2, true);
                SetRoute(0, 3, true);
                SetRoute(1, 3, true);
                SetRoute(0, 4, true);
                SetRoute(1, 5, true);
                SetRoute(0, 6, true);
                SetRoute(1, 7, true);
                sliderFrontPairBalance.Value = 0;
                sliderFrontPairFade.Value = 1.0;
                sliderCenterLfeBalance.Value = 0;
                sliderCenterLfeFade.Value = 0.90;
                sliderRearPairBalance.Value = 0;
                sliderRearPairFade.Value = 1.10;
                sliderSidePairBalance.Value = 0;
                sliderSidePairFade.Value = 1.15;
                sliderMidGain.Value = 1.00;
                sliderSideGain.Value = 1.25;
                sliderStereoPan.Value = 0;
                SetEqBands(3d, 2d, 1d, 0d, 0d, 0d, 1d, 2d, 2d, 2d);
                break;

            case "vocal-center":
                // Uses the same speaker configuration index as cinema-51, but with lower front and
                // surround levels and a raised center.
                SpeakerConfigComboBox.SelectedIndex = 1;
                SetChannelLevels(0.75f, 0.75f, 1.40f, 0.30f, 0.35f, 0.35f, 0f, 0f);
                ClearRoutes();
                SetRoute(0, 2, true);
                SetRoute(1, 2, true);
                SetRoute(0, 0, true);
                SetRoute(1, 1, true);
                sliderFrontPairBalance.Value = 0;
                sliderFrontPairFade.Value = 0.85;
                sliderCenterLfeBalance.Value = 0.35;
                sliderCenterLfeFade.Value = 1.20;
                sliderRearPairBalance.Value = 0;
                sliderRearPairFade.Value = 0.35;
                sliderSidePairBalance.Value = 0;
                sliderSidePairFade.Value = 0.0;
                sliderMidGain.Value = 1.20;
                sliderSideGain.Value = 0.55;
                sliderStereoPan.Value = 0;
                SetEqBands(-3d, -2d, -1d, 0d, 2d, 4d, 3d, 2d, 1d, 0d);
                break;

            default:
                return;
        }

        // channelLevels and the route state were changed directly above. These calls copy them
        // back into the route buttons and level sliders before the mixer is synced. The status
        // line reads the name from PresetComboBox, so its selected item must already be the
        // AudioMapperPreset being applied.
        SyncRouteButtonsFromState();
        SetLevelSliders(channelLevels);
        SetStatus("Preset Loaded", $"Applied {((AudioMapperPreset)PresetComboBox.SelectedItem).Name}.");
        SyncRuntimeControls();
    }

    /// <summary>
    /// Writes into the existing channelLevels array in slot order 0–7. The level sliders are not
    /// touched here; ApplyPreset updates them afterwards through SetLevelSliders.
    /// </summary>
    private void SetChannelLevels(
        float frontLeft,
        float frontRight,
        float center,
        float lfe,
        float rearLeft,
        float rearRight,
        float sideLeft,
        float sideRight)
    {
        channelLevels[0] = frontLeft;
        channelLevels[1] = frontRight;
        channelLevels[2] = center;
        channelLevels[3] = lfe;
        channelLevels[4] = rearLeft;
        channelLevels[5] = rearRight;
        channelLevels[6] = sideLeft;
        channelLevels[7] = sideRight;
    }

    /// <summary>
    /// Does nothing before uiReady, or while the flag is already raised. The flag stays set while
    /// selecting index 0, so code that checks it can tell this selection came from here.
    /// </summary>
    private void MarkPresetCustom()
    {
        if (suppressPresetSelection || !uiReady)
        {
            return;
        }

        suppressPresetSelection = true;
        PresetComboBox.SelectedIndex = 0;
        suppressPresetSelection = false;
    }

    /// <summary>
    /// Mixer settings are pushed only when a mixer exists. Speaker EQ sections, the engine attach
    /// and the readouts run either way, and AttachMixer receives null when there is no mixer.
    /// _runtime must be set before this is called.
    /// </summary>
    private void SyncRuntimeControls()
    {
        if (mixedWaveProvider != null)
        {
            mixedWaveProvider.UsePerChannelEqMode = UsePerChannelEqMode;
            // Band indices 0–9 follow the slider order from 31 Hz up to 16 kHz.
            mixedWaveProvider.SetEqBandGain(0, (float)sliderEq31.Value);
            mixedWaveProvider.SetEqBandGain(1, (float)sliderEq62.Value);
            mixedWaveProvider.SetEqBandGain(2, (float)sliderEq125.Value);
            mixedWaveProvider.SetEqBandGain(3, (float)sliderEq250.Value);
            mixedWaveProvider.SetEqBandGain(4, (float)sliderEq500.Value);
            mixedWaveProvider.SetEqBandGain(5, (float)sliderEq1K.Value);
            mixedWaveProvider.SetEqBandGain(6, (float)sliderEq2K.Value);
            mixedWaveProvider.SetEqBandGain(7, (float)sliderEq4K.Value);
            mixedWaveProvider.SetEqBandGain(8, (float)sliderEq8K.Value);
            mixedWaveProvider.SetEqBandGain(9, (float)sliderEq16K.Value);
            // Pair indices are 0 front, 1 center/LFE, 2 rear, 3 side. A toggle whose IsChecked is
            // null counts as off.
            mixedWaveProvider.SetPairEqEnabled(0, FrontPairEqToggle.IsChecked == true);
            mixedWaveProvider.SetPairEqEnabled(1, CenterPairEqToggle.IsChecked == true);
            mixedWaveProvider.SetPairEqEnabled(2, RearPairEqToggle.IsChecked == true);
            mixedWaveProvider.SetPairEqEnabled(3, SidePairEqToggle.IsChecked == true);
            mixedWaveProvider.FrontPairBalance = (float)sliderFrontPairBalance.Value;
            mixedWaveProvider.FrontPairFade = (float)sliderFrontPairFade.Value;
            mixedWaveProvider.CenterLfeBalance = (float)sliderCenterLfeBalance.Value;
            mixedWaveProvider.CenterLfeFade = (float)sliderCenterLfeFade.Value;
            mixedWaveProvider.RearPairBalance = (float)sliderRearPairBalance.Value;
            mixedWaveProvider.RearPairFade = (float)sliderRearPairFade.Value;
            mixedWaveProvider.SidePairBalance = (float)sliderSidePairBalance.Value;
            mixedWaveProvider.SidePairFade = (float)sliderSidePairFade.Value;
            mixedWaveProvider.MidGain = (float)sliderMidGain.Value;
            mixedWaveProvider.SideGain = (float)sliderSideGain.Value;
            mixedWaveProvider.StereoPan = (float)sliderStereoPan.Value;
            mixedWaveProvider.ActiveSpeakers = activeSpeakers;
            mixedWaveProvider.DcFilterEnabled = _runtime!.Diagnostics.DcFilterEnabled;
            ApplyProtectionGainsToMixer();
            // resetStats false keeps the dynamic mix statistics already gathered, so a settings
            // change does not clear them.
            ApplyDynamicMixRuntimeState(resetStats: false);
        }

        // The engine hands the safety state and the speaker EQ to the mixer.
        ApplySpeakerEqSections();
        _runtime!.Engine.AttachMixer(mixedWaveProvider);
        UpdateSliderReadouts();
        UpdatePairEqIndicators();
        UpdateDspChainText();
    }

    private void UpdateSliderReadouts()
    {
        // All 30 readouts must exist; if any is null the method returns before writing, so
        // readouts never disagree with one another.
        if (FrontLeftValueText == null ||
            FrontRightValueText == null ||
            CenterValueText == null ||
            LfeValueText == null ||
            RearLeftValueText == null ||
            RearRightValueText == null ||
            SideLeftValueText == null ||
            SideRightValueText == null ||
            FrontPairBalanceValueText == null ||
            CenterLfeBalanceValueText == null ||
            RearPairBalanceValueText == null ||
            SidePairBalanceValueText == null ||
            FrontPairFadeValueText == null ||
            CenterLfeFadeValueText == null ||
            RearPairFadeValueText == null ||
            SidePairFadeValueText == null ||
            MidGainValueText == null ||
            SideGainValueText == null ||
            StereoPanValueText == null ||
            MasterVolumeValueText == null ||
            Eq31ValueText == null ||
            Eq62ValueText == null ||
            Eq125ValueText == null ||
            Eq250ValueText == null ||
            Eq500ValueText == null ||
            Eq1KValueText == null ||
            Eq2KValueText == null ||
            Eq4KValueText == null ||
            Eq8KValueText == null ||
            Eq16KValueText == null)
        {
            return;
        }

        FrontLeftValueText.Text = FormatLevelValue(sliderFrontLeft.Value);
        FrontRightValueText.Text = FormatLevelValue(sliderFrontRight.Value);
        CenterValueText.Text = FormatLevelValue(sliderCenter.Value);
        LfeValueText.Text = FormatLevelValue(sliderLFE.Value);
        RearLeftValueText.Text = FormatLevelValue(sliderRearLeft.Value);
        RearRightValueText.Text = FormatLevelValue(sliderRearRight.Value);
        SideLeftValueText.Text = FormatLevelValue(sliderSideLeft.Value);
        SideRightValueText.Text = FormatLevelValue(sliderSideRight.Value);
        FrontPairBalanceValueText.Text = FormatBalanceValue(sliderFrontPairBalance.Value);
        CenterLfeBalanceValueText.Text = FormatBalanceValue(sliderCenterLfeBalance.Value);
        RearPairBalanceValueText.Text = FormatBalanceValue(sliderRearPairBalance.Value);
        SidePairBalanceValueText.Text = FormatBalanceValue(sliderSidePairBalance.Value);
        FrontPairFadeValueText.Text = FormatLevelValue(sliderFrontPairFade.Value);
        CenterLfeFadeValueText.Text = FormatLevelValue(sliderCenterLfeFade.Value);
        RearPairFadeValueText.Text = FormatLevelValue(sliderRearPairFade.Value);
        SidePairFadeValueText.Text = FormatLevelValue(sliderSidePairFade.Value);
        MidGainValueText.Text = FormatLevelValue(sliderMidGain.Value);
        SideGainValueText.Text = FormatLevelValue(sliderSideGain.Value);
        StereoPanValueText.Text = FormatBalanceValue(sliderStereoPan.Value);
        // Master volume is shown as a percentage, and its value is used as-is without scaling.
        MasterVolumeValueText.Text = FormatPercentValue(sliderMasterVolume.Value);
        Eq31ValueText.Text = FormatEqValue(sliderEq31.Value);
        Eq62ValueText.Text = FormatEqValue(sliderEq62.Value);
        Eq125ValueText.Text = FormatEqValue(sliderEq125.Value);
        Eq250ValueText.Text = FormatEqValue(sliderEq250.Value);
        Eq500ValueText.Text = FormatEqValue(sliderEq500.Value);
        Eq1KValueText.Text = FormatEqValue(sliderEq1K.Value);
        Eq2KValueText.Text = FormatEqValue(sliderEq2K.Value);
        Eq4KValueText.Text = FormatEqValue(sliderEq4K.Value);
        Eq8KValueText.Text = FormatEqValue(sliderEq8K.Value);
        Eq16KValueText.Text = FormatEqValue(sliderEq16K.Value);
        UpdatePairEqIndicators();
    }

    /// <summary>
    /// Each pair shows its in/out labels as the mirror image of its toggle state.
    /// </summary>
    private void UpdatePairEqIndicators()
    {
        SetPairEqIndicator(FrontPairEqInText, FrontPairEqOutText, FrontPairEqToggle.IsChecked == true);
        SetPairEqIndicator(CenterPairEqInText, CenterPairEqOutText, CenterPairEqToggle.IsChecked == true);
        SetPairEqIndicator(RearPairEqInText, RearPairEqOutText, RearPairEqToggle.IsChecked == true);
        SetPairEqIndicator(SidePairEqInText, SidePairEqOutText, SidePairEqToggle.IsChecked == true);
    }

    /// <summary>
    /// The active label is drawn at full opacity in opaque RGB(176, 28, 255). The inactive one is
    /// drawn at 35% opacity with a semi-transparent (alpha 170) tan brush.
    /// </summary>
    private static void SetPairEqIndicator(TextBlock inText, TextBlock outText, bool enabled)
    {
        inText.Opacity = enabled ? 1.0 : 0.35;
        outText.Opacity = enabled ? 0.35 : 1.0;
        inText.Foreground = enabled
            ? new SolidColorBrush(Color.FromRgb(176, 28, 255))
            : new SolidColorBrush(Color.FromArgb(170, 200, 161, 75));
        outText.Foreground = enabled
            ? new SolidColorBrush(Color.FromArgb(170, 200, 161, 75))
            : new SolidColorBrush(Color.FromRgb(176, 28, 255));
    }

    /// <summary>
    /// Only the toggle is null-checked. The four pair EQ control groups must exist when this runs.
    /// </summary>
    private void UpdateEqModeUi()
    {
        if (PerChannelEqModeToggle != null)
        {
            PerChannelEqModeToggle.Content = UsePerChannelEqMode ? "ON" : "OFF";
        }

        var visibility = UsePerChannelEqMode ? Visibility.Visible : Visibility.Collapsed;
        FrontPairEqControls.Visibility = visibility;
        CenterPairEqControls.Visibility = visibility;
        RearPairEqControls.Visibility = visibility;
        SidePairEqControls.Visibility = visibility;
        UpdateDspChainText();
    }

    /// <summary>
    /// For example, with per-channel EQ off, detailed monitors off and no capture, it reads "Input
    /// &gt; Pre-Mix EQ &gt; Mix &gt; Shape &gt; Protect &gt; Route Ready &gt; Output Idle".
    /// </summary>
    private void UpdateDspChainText()
    {
        if (DspChainText == null)
        {
            return;
        }

        var eqStage = UsePerChannelEqMode ? "Per-Channel EQ" : "Pre-Mix EQ";
        var protectStage = AreDetailedMonitorsEnabled ? "Detailed Protect" : "Protect";
        var routeStage = sourceCapture != null ? "Live Route" : "Route Ready";
        var outputStage = sourceCapture != null ? "Output" : "Output Idle";
        DspChainText.Text = $"Input > {eqStage} > Mix > Shape > {protectStage} > {routeStage} > {outputStage}";
    }

    private void OpenWalkthrough(bool autoOpened)
    {
        // The checkbox starts from the current suppress flag, so reopening the dialog shows the
        // saved choice.
        var walkthroughWindow = new WalkthroughWindow
        {
            DontShowAgainCheckBox = { IsChecked = suppressWalkthroughAutoOpen },
            Owner = this
        };

        // Closing or cancelling without a true result keeps the flag and saves nothing.
        if (walkthroughWindow.ShowDialog() != true)
        {
            return;
        }

        var previousSuppress = suppressWalkthroughAutoOpen;
        suppressWalkthroughAutoOpen = walkthroughWindow.SuppressAutoOpen;
        // Settings are saved when the choice changed, or whenever the dialog was auto-opened and
        // accepted.
        if (previousSuppress != suppressWalkthroughAutoOpen || autoOpened)
        {
            SaveSettings();
        }
    }

    private void OpenWalkthroughButton_Click(object sender, RoutedEventArgs e)
    {
        OpenWalkthrough(autoOpened: false);
    }

    /// <summary>
    /// Needs at least ten values, indexed 0–9. Fewer throws IndexOutOfRangeException, and extra
    /// values are ignored.
    /// </summary>
    private void SetEqBands(params double[] values)
    {
        sliderEq31.Value = values[0];
        sliderEq62.Value = values[1];
        sliderEq125.Value = values[2];
        sliderEq250.Value = values[3];
        sliderEq500.Value = values[4];
        sliderEq1K.Value = values[5];
        sliderEq2K.Value = values[6];
        sliderEq4K.Value = values[7];
        sliderEq8K.Value = values[8];
        sliderEq16K.Value = values[9];
    }

    /// <summary>
    /// Two decimals with an "x" suffix; for example, 1.2 becomes "1.20x".
    /// </summary>
    private static string FormatLevelValue(double value)
    {
        return $"{value:0.00}x";
    }

    private static string FormatPercentValue(double value)
    {
        return $"{value:0}%";
    }

    /// <summary>
    /// Magnitudes under 0.005 are shown as center rather than as a zero-sized left or right.
    /// Otherwise the sign picks the side; for example, -0.35 becomes "Left 0.35".
    /// </summary>
    private static string FormatBalanceValue(double value)
    {
        if (Math.Abs(value) < 0.005)
        {
            return "Center 0.00";
        }

        var side = value < 0 ? "Left" : "Right";
        return $"{side} {Math.Abs(value):0.00}";
    }

    private static string FormatEqValue(double value)
    {
        // The three sections format positive, negative and zero values, rounded to whole dB. For
        // example, 3.4 gives "+3 dB" and -1 gives "-1 dB". A value such as 0.3 that rounds to zero
        // uses the third section and gives "0 dB".
        return $"{value:+0;-0;0} dB";
    }

    /// <summary>
    /// Takes a fraction and scales it to percent; for example, 0.25 becomes "25%".
    /// </summary>
    private static string FormatReductionValue(double value)
    {
        return $"{value * 100:0}%";
    }

    /// <summary>
    /// Each call scales the meter by the factor and rewrites the text as a percentage of the new
    /// value. For example, 0.5 with factor 0.8 gives 0.4, shown as "40%". Repeated calls with a
    /// factor between 0 and 1 shrink it toward zero.
    /// </summary>
    private static void DecayMeterAndText(ProgressBar meter, TextBlock textBlock, double decayFactor)
    {
        var decayed = meter.Value * decayFactor;
        meter.Value = decayed;
        textBlock.Text = FormatReductionValue(decayed);
    }
}
