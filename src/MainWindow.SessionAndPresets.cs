/*
 * Keeps the session list and the engine's session routing in step, applies presets to the controls
 * and the device chain, and resets the rear balance after each chain reload.
 * SyncSessionEntrySelection pushes entries to the engine, and RefreshSessionTargetsFromEngine
 * reads them back. The field _isLoadingControls guards these paths: while it is set, entry changes
 * and rear balance clicks are ignored, so writes made during loading do not echo back into the
 * engine.
 */
using System.Buffers;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using AudioCapture;
using NAudio.CoreAudioApi;
using System.IO.Pipes;
using System.Collections.Concurrent;
using static AudioMapper.PresetStore;
using static AudioCapture.OutputChannelOption;

namespace AudioMapper;

public partial class MainWindow
{
    /// <summary>
    /// A new entry takes its enabled state and targets from an existing engine binding with the
    /// same PairId; an entry without one gets front left and front right for any target still
    /// unset. Every new entry is subscribed and pushed to the engine; removed entries are only
    /// unsubscribed.
    /// </summary>
    private void OnSessionEntriesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.NewItems != null)
        {
            foreach (SessionMappingEntry entry in e.NewItems)
            {
                // Built on first use and reused for all later entries.
                _outputChannelOptions ??= GetOutputChannelOptions();
                if (_runtime!.Engine.SessionRouting.Bindings.TryGetValue(entry.PairId, out var b))
                {
                    entry.Source.IsSelected = b.Enabled;
                    // A binding channel that matches no option leaves the target null;
                    // SyncSessionEntrySelection then sends front left or front right in its place.
                    entry.LeftTarget = _outputChannelOptions.FirstOrDefault(x => (int)x.Channel == b.Left);
                    entry.RightTarget = _outputChannelOptions.FirstOrDefault(x => (int)x.Channel == b.Right);
                }
                else
                {
                    if (entry.LeftTarget == null)
                    {
                        entry.LeftTarget = _outputChannelOptions
                            .FirstOrDefault(x => RouteSourceSuggestsChannel(entry, x));
                    }
                    if (entry.RightTarget == null)
                    {
                        entry.RightTarget = _outputChannelOptions
                            .FirstOrDefault(x => RouteSourceSuggestsChannel(entry, x, right: true));
                    }
                }
                entry.PropertyChanged += SessionEntry_PropertyChanged;
                SyncSessionEntrySelection(entry);
            }
        }

        if (e.OldItems != null)
        {
            foreach (SessionMappingEntry entry in e.OldItems)
            {
                entry.PropertyChanged -= SessionEntry_PropertyChanged;
            }
        }
    }

    /// <summary>
    /// The entry is not consulted: every entry gets front left as its left suggestion and front
    /// right as its right one.
    /// </summary>
    private static bool RouteSourceSuggestsChannel(SessionMappingEntry entry, OutputChannelOption o, bool right = false)
    {
        return o.Channel == (right ? TargetOutChannel.FrontRight : TargetOutChannel.FrontLeft);
    }

    private void SessionEntry_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_isLoadingControls || sender is not SessionMappingEntry entry)
        {
            return;
        }

        // nameof of a member access yields only the last name, so the first case matches a change
        // named IsSelected.
        if (e.PropertyName is nameof(SessionMappingEntry.Source.IsSelected) or
            nameof(SessionMappingEntry.LeftTarget) or
            nameof(SessionMappingEntry.RightTarget))
        {
            SyncSessionEntrySelection(entry);
        }
    }

    /// <summary>
    /// Skipped while loading or when there is no engine. Otherwise the whole binding is replaced,
    /// and it records the engine's current input device.
    /// </summary>
    private void SyncSessionEntrySelection(SessionMappingEntry entry)
    {
        if (_isLoadingControls || _runtime!.Engine == null)
        {
            return;
        }

        _runtime!.Engine.SetSessionBinding(entry.PairId, new AudioRouting.SessionSourceBinding
        {
            PairId = entry.PairId,
            ProcessId = entry.Source.SessionProcessId,
            ExecutableName = entry.Source.SessionName,
            DisplayName = entry.Source.Description,
            Enabled = entry.Source.IsSelected,
            RecordingDeviceId = _runtime!.Engine.CurrentInputId,
            Left = (int)(entry.LeftTarget?.Channel ?? TargetOutChannel.FrontLeft),
            Right = (int)(entry.RightTarget?.Channel ?? TargetOutChannel.FrontRight)
        });
    }

    /// <summary>
    /// Reads each entry's binding back from the engine. Entries without a binding keep their
    /// current values, and an empty list returns at once.
    /// </summary>
    private void RefreshSessionTargetsFromEngine()
    {
        if (SessionMappings.Count == 0)
        {
            return;
        }

        // The flag suppresses SessionEntry_PropertyChanged while the three properties are set.
        // Finally restores it even if an update throws, so a caller's loading state is kept.
        var wasLoading = _isLoadingControls;
        _isLoadingControls = true;
        try
        {
            foreach (var entry in SessionMappings)
            {
                if (_runtime!.Engine.SessionRouting.Bindings.TryGetValue(entry.PairId, out var binding))
                {
                    entry.Source.IsSelected = binding.Enabled;
                    entry.LeftTarget = _outputChannelOptions?.FirstOrDefault(option => (int)option.Channel == binding.Left);
                    entry.RightTarget = _outputChannelOptions?.FirstOrDefault(option => (int)option.Channel == binding.Right);
                    SyncSessionEntrySelection(entry);
                }
            }
        }
        finally
        {
            _isLoadingControls = wasLoading;
        }
    }

    /// <summary>
    /// The order matters: the front left EQ gains are saved, the chain is reloaded with the
    /// preset's devices, and then the preset is applied on top with the saved gains. In finally the
    /// loading flag is set to false, whatever it was before the call.
    /// </summary>
    private void ApplyPresetToUi(AudioMapperPreset preset, bool leaveTextBoxUntouched = false, bool leaveSelectionAfterName = false)
    {
        _isLoadingControls = true;
        try
        {
            // The front left EQ gains are captured and the layout's speaker EQs made flat before
            // the device chain is reloaded; a copy of the captured gains goes to ApplyPresetCore.
            var frontLeftEqGains = _runtime!.Engine.Channel1Eq<double>();
            var preservedFrontLeftGains = _runtime!.Engine.ResetSpeakerEq(frontLeftEqGains, TargetOutChannel.CurrentSpeakerConfiguration);

            ApplyCurrentChainState(
                preset.RecordingDeviceName,
                preset.PlaybackDeviceName,
                layoutId: null);

            _activeNamedPresetSnapshot = ApplyPresetCore(preset, preservedFrontLeftGains);

            // A preset without a name selects the first catalog entry by name. With an empty
            // catalog the selection stays as it is, and the name box is cleared unless the caller
            // asked to keep it.
            var targetName = string.IsNullOrWhiteSpace(preset.Name) ? _presetCatalog.FirstOrDefault()?.Name : preset.Name;
            if (!string.IsNullOrWhiteSpace(targetName))
            {
                PresetComboBox.SelectedItem = _presetCatalog.FirstOrDefault(p => string.Equals(p.Name, targetName, StringComparison.OrdinalIgnoreCase));
                // Either flag leaves the name box as the caller left it.
                if (!leaveTextBoxUntouched && !leaveSelectionAfterName)
                {
                    PresetNameTextBox.Text = targetName;
                }
            }
            else if (!leaveTextBoxUntouched && !leaveSelectionAfterName)
            {
                PresetNameTextBox.Text = string.Empty;
            }

            _hasNamedPresetForDevicePair = TryFindPresetForCurrentDeviceState(CaptureCurrentPresetFingerprintState(), out _);
            _currentNamedPresetFingerprint = GetPresetFingerprintState(preset);
            _isCurrentNamedPresetModified = false;
            _hasExplicitPresetConfigurationBeforeCurrent = TryFindPresetForCurrentDeviceState(CaptureCurrentPresetFingerprintState(), out _);
            SetLoudnessMetadataFingerprint(preset.MetadataFingerprint);
            UpdateLoudnessCorrection();
        }
        finally
        {
            _isLoadingControls = false;
        }
    }

    private void LoadControlsFromPreset(AudioMapperPreset preset)
    {
        ApplyPresetToUi(preset);
    }

    /// <summary>
    /// A null layoutId keeps the current output layout; any other id is looked up in
    /// SpeakerConfigFactory. The finally block refreshes rear balance, loudness, transport, session
    /// targets and labels even when loading fails, and the exception still reaches the caller.
    /// </summary>
    private void ApplyCurrentChainState(string captureId, string? outputId, string? layoutId = null)
    {
        try
        {
            _runtime!.Engine.LoadDeviceChain(captureId, outputId, layoutId == null ? SpeakerConfigFactory.CurrentOutputLayout : SpeakerConfigFactory.GetLayout(layoutId));
            // Every listed session's source is passed, selected or not, and the rear-only toggle
            // becomes -1 when checked and 0 otherwise.
            _runtime!.Engine.ApplySessionRoutingAssist(
                Enumerable.Select(SessionMappings, entry => entry.Source),
                MasterBalanceRearOnlyToggle.IsChecked == true ? -1 : 0,
                GetSelectedLatencyProfile(),
                MasterBalance);
            UpdatePresetJsonOnly();
        }
        finally
        {
            LoadRearBalanceForCurrentBinding();
            UpdateLoudnessCorrection();
            UpdateTransportDiagnostics();
            RefreshSessionTargetsFromEngine();
            RefreshControlLabels();
        }
    }

    /// <summary>
    /// Refreshes only the preview text, from a fresh snapshot of the current settings.
    /// </summary>
    private void UpdatePresetJsonOnly()
    {
        PresetJsonPreview.Text = SerializePreset(GetCurrentPresetSnapshot());
    }

    /// <summary>
    /// Devices fall back to the engine's current ids. Either way the rear balance slider ends at 0
    /// and the rear-only toggle unchecked; a caller's loading state is kept.
    /// </summary>
    private void LoadRearBalanceForCurrentBinding()
    {
        var wasLoading = _isLoadingControls;
        RearBalanceRearOnlyToggle.IsChecked = false;
        // Without a selected device, the active endpoint whose id matches the engine's current id
        // is used, compared without case.
        var outputDevice = GetCurrentOutputDevice()
            ?? enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)
                .FirstOrDefault(device => string.Equals(device.ID, _runtime!.Engine.CurrentOutputId, StringComparison.OrdinalIgnoreCase));
        var inputDevice = GetCurrentInputDevice()
            ?? enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
                .FirstOrDefault(device => string.Equals(device.ID, _runtime!.Engine.CurrentInputId, StringComparison.OrdinalIgnoreCase));
        if (outputDevice == null || inputDevice == null)
        {
            sliderRearPairBalance.Value = 0;
            _isLoadingControls = true;
            SyncRearBalanceControls();
            _isLoadingControls = wasLoading;
            return;
        }

        _isLoadingControls = true;
        try
        {
            sliderRearPairBalance.Value = 0;
            SyncRearBalanceControls();
        }
        finally
        {
            _isLoadingControls = wasLoading;
        }
    }

    /// <summary>
    /// Ignored while loading; otherwise only the rear-only toggle resyncs the balance text. The
    /// guard means the flag was false on entry, so setting it to false afterwards restores it, and
    /// then the loudness controller is marked pending.
    /// </summary>
    private void RearBalanceControl_Changed(object sender, RoutedEventArgs e)
    {
        if (_isLoadingControls)
        {
            return;
        }

        _isLoadingControls = true;
        try
        {
            if (sender == RearBalanceRearOnlyToggle)
            {
                SyncRearBalanceControls();
            }
        }
        finally
        {
            _isLoadingControls = false;
        }

        _loudnessController.MarkPending();
    }

    /// <summary>
    /// Writes only the rear balance value text, formatted with no decimals; the slider itself is
    /// not changed.
    /// </summary>
    private void SyncRearBalanceControls()
    {
        UpdateSummaryValues(
            new TextBlock[] { RearPairBalanceValueText },
            percentFormat: "0",
            balances: new[]
            {
                (pointToBoth, sliderRearPairBalance.Value)
            });
    }

    private void ApplyMasterBalanceToUi(AudioMapperPreset preset)
    {
        MasterBalanceRearOnlyToggle.IsChecked = preset.MasterBalanceRearOnly;
        UpdateSelectionSummary();
    }

    /// <summary>
    /// Setting Value raises ProtectionSlider_ValueChanged for each slider that changes. A gain
    /// outside 0..1 is coerced by the slider, so 1.5 shows as 1.
    /// </summary>
    private void ApplyProtectionToUi(AudioMapperPreset preset)
    {
        sliderFinalGuardMasterProtection.Value = preset.MasterProtectionMaxGain;
        sliderFinalGuardFrontLeft.Value = preset.FrontLeftChannelProtectionMaxGain;
        sliderFinalGuardFrontRight.Value = preset.FrontRightChannelProtectionMaxGain;
        sliderFinalGuardCenter.Value = preset.CenterChannelProtectionMaxGain;
        sliderFinalGuardLfe.Value = preset.LfeChannelProtectionMaxGain;
        sliderFinalGuardRearLeft.Value = preset.RearLeftChannelProtectionMaxGain;
        sliderFinalGuardRearRight.Value = preset.RearRightChannelProtectionMaxGain;
        sliderFinalGuardSideLeft.Value = preset.SideLeftChannelProtectionMaxGain;
        sliderFinalGuardSideRight.Value = preset.SideRightChannelProtectionMaxGain;
        RefreshProtectionLabels();
    }

    /// <summary>
    /// Each click flips the grid between shown and collapsed and then refreshes the device summary.
    /// </summary>
    private void OpenDeviceSelection_Click(object sender, RoutedEventArgs e)
    {
        DeviceSelectionGrid.Visibility = DeviceSelectionGrid.Visibility == Visibility.Visible
            ? Visibility.Collapsed
            : Visibility.Visible;
        UpdateSummaryWithDeviceDetails();
    }
}
