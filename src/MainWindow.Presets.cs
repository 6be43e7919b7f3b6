using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using AudioCapture;
using static AudioMapper.PresetStore;

namespace AudioMapper;

public partial class MainWindow
{
    /// <summary>
    /// The preset combo's items: Custom, the four built-ins, then the stored presets (PresetStore).
    /// </summary>
    private List<AudioMapperPreset> _presetCatalog = new();

    private readonly string _presetStorePath = AppSettings.PresetDirectory;

    /// <summary>
    /// Set while code writes values into the controls, so their handlers do not act on them.
    /// </summary>
    private bool _isLoadingControls;

    /// <summary>
    /// What the controls held right after a named preset was applied; null when the selection came
    /// from the list or the catalog was rebuilt.
    /// </summary>
    private AudioMapperPreset? _activeNamedPresetSnapshot;

    private bool _hasNamedPresetForDevicePair;
    private bool _hasExplicitPresetConfigurationBeforeCurrent;
    private bool _isCurrentNamedPresetModified;
    private PresetFingerprint? _currentNamedPresetFingerprint;

    private Slider[] FrontLeftSpeakerEqSliders => new[]
    {
        sliderFrontLeftEq31, sliderFrontLeftEq62, sliderFrontLeftEq125, sliderFrontLeftEq250, sliderFrontLeftEq500,
        sliderFrontLeftEq1K, sliderFrontLeftEq2K, sliderFrontLeftEq4K, sliderFrontLeftEq8K, sliderFrontLeftEq16K
    };

    private Slider[] FrontRightSpeakerEqSliders => new[]
    {
        sliderFrontRightEq31, sliderFrontRightEq62, sliderFrontRightEq125, sliderFrontRightEq250, sliderFrontRightEq500,
        sliderFrontRightEq1K, sliderFrontRightEq2K, sliderFrontRightEq4K, sliderFrontRightEq8K, sliderFrontRightEq16K
    };

    /// <summary>
    /// Fills the preset combo from the store and keeps the stored presets by tag for the mixer side.
    /// </summary>
    private void LoadCustomPresets()
    {
        _presetCatalog = BuildPresetCollection(_presetStorePath);
        customPresets.Clear();
        foreach (var preset in _presetCatalog.Where(IsStoredPreset))
        {
            customPresets[preset.Tag] = new PresetFile { Name = preset.Name, Settings = preset };
        }

        PresetComboBox.DisplayMemberPath = nameof(AudioMapperPreset.Name);
        PresetComboBox.ItemsSource = _presetCatalog;
    }

    /// <summary>
    /// Reads every control the preset snapshot covers. Devices are the current endpoint ids.
    /// </summary>
    private AudioMapperPreset GetCurrentPresetSnapshot()
    {
        return new AudioMapperPreset
        {
            Name = SanitizePresetName(PresetNameTextBox.Text),
            Tag = GetSelectedPresetTag(),
            RecordingDeviceName = GetCurrentInputDevice()?.ID ?? string.Empty,
            PlaybackDeviceName = GetCurrentOutputDevice()?.ID ?? string.Empty,
            ChannelLevels = (float[])channelLevels.Clone(),
            Routes = FlattenRoutes(),
            FrontPairBalance = sliderFrontPairBalance.Value,
            FrontPairFade = sliderFrontPairFade.Value,
            CenterLfeBalance = sliderCenterLfeBalance.Value,
            CenterLfeFade = sliderCenterLfeFade.Value,
            RearPairBalance = sliderRearPairBalance.Value,
            RearPairFade = sliderRearPairFade.Value,
            SidePairBalance = sliderSidePairBalance.Value,
            SidePairFade = sliderSidePairFade.Value,
            MidGain = sliderMidGain.Value,
            SideGain = sliderSideGain.Value,
            StereoPan = sliderStereoPan.Value,
            EqBands = new[]
            {
                sliderEq31.Value, sliderEq62.Value, sliderEq125.Value, sliderEq250.Value, sliderEq500.Value,
                sliderEq1K.Value, sliderEq2K.Value, sliderEq4K.Value, sliderEq8K.Value, sliderEq16K.Value
            },
            PairEq = new[]
            {
                FrontPairEqToggle.IsChecked == true, CenterPairEqToggle.IsChecked == true,
                RearPairEqToggle.IsChecked == true, SidePairEqToggle.IsChecked == true
            },
            PerChannelEqMode = UsePerChannelEqMode,
            SpeakerConfigId = GetSelectedSpeakerConfig()?.Id ?? SpeakerConfigDefs.StereoId,
            ActiveSpeakers = (bool[])activeSpeakers.Clone(),
            LatencyProfile = GetSelectedLatencyProfileTag(),
            MasterProtectionMaxGain = sliderFinalGuardMasterProtection.Value,
            FrontLeftChannelProtectionMaxGain = sliderFinalGuardFrontLeft.Value,
            FrontRightChannelProtectionMaxGain = sliderFinalGuardFrontRight.Value,
            CenterChannelProtectionMaxGain = sliderFinalGuardCenter.Value,
            LfeChannelProtectionMaxGain = sliderFinalGuardLfe.Value,
            RearLeftChannelProtectionMaxGain = sliderFinalGuardRearLeft.Value,
            RearRightChannelProtectionMaxGain = sliderFinalGuardRearRight.Value,
            SideLeftChannelProtectionMaxGain = sliderFinalGuardSideLeft.Value,
            SideRightChannelProtectionMaxGain = sliderFinalGuardSideRight.Value,
            MasterBalanceRearOnly = MasterBalanceRearOnlyToggle.IsChecked == true,
            SpeakerEqualizer = CaptureSpeakerEqualizerState(),
            MetadataFingerprint = _loudnessController.MetadataFingerprint
        };
    }

    /// <summary>
    /// The per-speaker EQ sliders of the front pair.
    /// </summary>
    private SpeakerEqualizerState CaptureSpeakerEqualizerState()
    {
        return new SpeakerEqualizerState
        {
            FrontLeft = FrontLeftSpeakerEqSliders.Select(slider => slider.Value).ToArray(),
            FrontRight = FrontRightSpeakerEqSliders.Select(slider => slider.Value).ToArray()
        };
    }

    /// <summary>
    /// Writes a preset into the controls and the level and route arrays. The speaker configuration goes
    /// first, because selecting it reloads the chain and resets the rear balance; the preset's own active
    /// speakers and values follow. A preset without a speaker equalizer leaves those sliders alone.
    /// </summary>
    private void ApplySettings(AudioMapperPreset preset)
    {
        var previousSuppressPresetSelection = suppressPresetSelection;
        var previousLoadingControls = _isLoadingControls;
        suppressPresetSelection = true;
        try
        {
            if (SpeakerConfigDefs.GetDefinition(preset.SpeakerConfigId) != null)
            {
                SpeakerConfigComboBox.SelectedValue = preset.SpeakerConfigId;
            }

            _isLoadingControls = true;
            ApplyActiveSpeakerSelection((bool[])preset.ActiveSpeakers.Clone(), true);

            // Sliders stop at their range, so the arrays take the exact values afterwards.
            SetLevelSliders(preset.ChannelLevels);
            Array.Copy(preset.ChannelLevels, channelLevels, channelLevels.Length);

            ClearRoutes();
            for (var input = 0; input < 2; input++)
            {
                for (var output = 0; output < 8; output++)
                {
                    SetRoute(input, output, preset.Routes[(input * 8) + output]);
                }
            }

            SyncRouteButtonsFromState();

            sliderFrontPairBalance.Value = preset.FrontPairBalance;
            sliderFrontPairFade.Value = preset.FrontPairFade;
            sliderCenterLfeBalance.Value = preset.CenterLfeBalance;
            sliderCenterLfeFade.Value = preset.CenterLfeFade;
            sliderRearPairBalance.Value = preset.RearPairBalance;
            sliderRearPairFade.Value = preset.RearPairFade;
            sliderSidePairBalance.Value = preset.SidePairBalance;
            sliderSidePairFade.Value = preset.SidePairFade;
            sliderMidGain.Value = preset.MidGain;
            sliderSideGain.Value = preset.SideGain;
            sliderStereoPan.Value = preset.StereoPan;
            SetEqBands(preset.EqBands);
            FrontPairEqToggle.IsChecked = preset.PairEq[0];
            CenterPairEqToggle.IsChecked = preset.PairEq[1];
            RearPairEqToggle.IsChecked = preset.PairEq[2];
            SidePairEqToggle.IsChecked = preset.PairEq[3];

            ApplyPerChannelEqMode(preset.PerChannelEqMode, clearOverrides: false);
            UpdateEqModeUi();
            if (preset.SpeakerEqualizer != null)
            {
                SetSliderValues(FrontLeftSpeakerEqSliders, preset.SpeakerEqualizer.FrontLeft);
                SetSliderValues(FrontRightSpeakerEqSliders, preset.SpeakerEqualizer.FrontRight);
            }

            SelectLatencyProfile(preset.LatencyProfile);
            ApplyProtectionToUi(preset);
            ApplyMasterBalanceToUi(preset);
        }
        finally
        {
            suppressPresetSelection = previousSuppressPresetSelection;
            _isLoadingControls = previousLoadingControls;
        }

        SyncRuntimeControls();
    }

    private static void SetSliderValues(Slider[] sliders, double[] values)
    {
        for (var i = 0; i < Math.Min(sliders.Length, values.Length); i++)
        {
            sliders[i].Value = values[i];
        }
    }

    /// <summary>
    /// Applies a named preset with its devices. When the preset carries no speaker equalizer, the front
    /// left one takes the preserved gains, set before ApplySettings hands all speaker EQ to the engine.
    /// Returns what the controls hold afterwards, under the preset's name and tag.
    /// </summary>
    private AudioMapperPreset ApplyPresetCore(AudioMapperPreset preset, double[] preserved)
    {
        SelectPresetDevices(preset);
        if (preset.SpeakerEqualizer == null)
        {
            SetSliderValues(FrontLeftSpeakerEqSliders, preserved);
        }

        ApplySettings(preset);
        var snapshot = GetCurrentPresetSnapshot();
        snapshot.Name = preset.Name;
        snapshot.Tag = preset.Tag;
        snapshot.MetadataFingerprint = preset.MetadataFingerprint;
        return snapshot;
    }

    /// <summary>
    /// Makes the preset's source and output the current devices when they are present; a device that is
    /// missing keeps the current one.
    /// </summary>
    private void SelectPresetDevices(AudioMapperPreset preset)
    {
        var presetSource = sourceDevices.FirstOrDefault(option =>
            string.Equals(option.Device.ID, preset.RecordingDeviceName, StringComparison.OrdinalIgnoreCase));
        var presetOutput = renderDevices.FirstOrDefault(device =>
            string.Equals(device.ID, preset.PlaybackDeviceName, StringComparison.OrdinalIgnoreCase));
        var sourceChanges = presetSource != null && !ReferenceEquals(presetSource, sourceDevice);
        var outputChanges = presetOutput != null && presetOutput.ID != outputDevice?.ID;
        if (!sourceChanges && !outputChanges)
        {
            return;
        }

        if (sourceChanges)
        {
            sourceDevice = presetSource;
            SelectedSourceText.Text = presetSource!.DisplayName;
        }

        if (outputChanges)
        {
            outputDevice = presetOutput;
            ApplyOutputDeviceProfile(outputDevice);
            ApplyDeviceVolumeFromSelection();
        }

        RefreshEndpointVolumeNotifications();
        RefreshSelectableDeviceCombos();
    }

    private bool TryFindPresetForDevicePair(string? recordingDeviceName, string? playbackDeviceName, [NotNullWhen(true)] out AudioMapperPreset? preset)
    {
        preset = FindPresetForDevicePair(_presetCatalog, recordingDeviceName, playbackDeviceName);
        return preset != null;
    }

    private bool TryFindPresetForCurrentDeviceState(PresetFingerprint state, [NotNullWhen(true)] out AudioMapperPreset? preset) =>
        TryFindPresetForDevicePair(state.RecordingDeviceName, state.PlaybackDeviceName, out preset);

    private bool HasNamedPresetForDevicePair() =>
        TryFindPresetForDevicePair(GetCurrentInputDevice()?.ID, GetCurrentOutputDevice()?.ID, out _);

    /// <summary>
    /// True when a stored preset holds exactly these devices and values.
    /// </summary>
    private bool HasExplicitPresetConfiguration(PresetFingerprint state) =>
        _presetCatalog.Any(preset => IsStoredPreset(preset) && GetFingerprint(preset) == state);

    private PresetFingerprint CaptureCurrentPresetFingerprintState() => GetFingerprint(GetCurrentPresetSnapshot());

    private static PresetFingerprint GetPresetFingerprintState(AudioMapperPreset preset) => GetFingerprint(preset);

    /// <summary>
    /// Selects the stored preset of the current source and output, which applies it. Nothing changes when
    /// there is none or it is already selected.
    /// </summary>
    private void SelectMatchingNamedPreset()
    {
        if (TryFindPresetForDevicePair(GetCurrentInputDevice()?.ID, GetCurrentOutputDevice()?.ID, out var preset))
        {
            PresetComboBox.SelectedItem = preset;
        }
    }

    /// <summary>
    /// Delete acts on stored presets only, since the others have no file.
    /// </summary>
    private void UpdateDeleteButtonState()
    {
        DeletePresetButton.IsEnabled = PresetComboBox.SelectedItem is AudioMapperPreset preset && IsStoredPreset(preset);
    }

    /// <summary>
    /// After a save or import the controls equal the stored preset, so they count as unmodified.
    /// </summary>
    private void MarkNamedPresetUnmodified()
    {
        _currentNamedPresetFingerprint = CaptureCurrentPresetFingerprintState();
        _isCurrentNamedPresetModified = false;
        UpdateSelectionSummary();
    }

    /// <summary>
    /// Shows the selection and device-pair state on the preset combo's tooltip.
    /// </summary>
    private void UpdateSelectionSummary()
    {
        var selected = PresetComboBox.SelectedItem as AudioMapperPreset;
        var lines = new List<string>
        {
            selected == null
                ? "No preset selected."
                : $"Preset: {selected.Name}{(_isCurrentNamedPresetModified ? " (modified)" : string.Empty)}"
        };
        if (_hasNamedPresetForDevicePair)
        {
            lines.Add("A named preset is stored for this source and output.");
        }

        if (_hasExplicitPresetConfigurationBeforeCurrent)
        {
            lines.Add("These settings are stored as a preset.");
        }

        PresetComboBox.ToolTip = string.Join(Environment.NewLine, lines);
        UpdateDeleteButtonState();
    }

    /// <summary>
    /// Shows the portable form of the current settings, as Export would write it.
    /// </summary>
    private void UpdatePortableSummary()
    {
        UpdatePresetJsonOnly();
    }

    /// <summary>
    /// Makes these speakers the active set, through the same selection the channel count uses.
    /// </summary>
    private void SetSpeakerActivationTargets(IEnumerable<TargetOutChannel> targets)
    {
        var map = new bool[activeSpeakers.Length];
        foreach (var target in targets)
        {
            if ((int)target < map.Length)
            {
                map[(int)target] = true;
            }
        }

        ApplyActiveSpeakerSelection(map, true);
    }

    private HashSet<TargetOutChannel> GetSelectedSpeakerActivationTargets()
    {
        var checkBoxes = SpeakerCheckBoxes;
        return Enumerable.Range(0, checkBoxes.Length)
            .Where(channel => checkBoxes[channel].IsChecked == true)
            .Select(channel => (TargetOutChannel)channel)
            .ToHashSet();
    }

    /// <summary>
    /// Selects a definition and applies it, also when it was already selected (after an edit).
    /// </summary>
    private void SelectSpeakerConfigDefinition(string id)
    {
        SpeakerConfigComboBox.Items.Refresh();
        SpeakerConfigComboBox.SelectedItem = null;
        SpeakerConfigComboBox.SelectedValue = id;
    }

    /// <summary>
    /// Built-in configurations stay as they are; the user's own can be renamed, edited and deleted.
    /// </summary>
    private SpeakerConfigDefinition? GetSelectedUserSpeakerConfig()
    {
        var definition = GetSelectedSpeakerConfig();
        if (definition != null && SpeakerConfigDefs.IsBuiltIn(definition))
        {
            StatusText.Text = "Built-in layout";
            DetailText.Text = $"'{definition.Label}' is built in. Add a configuration to change it.";
            return null;
        }

        return definition;
    }

    private Task AddSpeakerConfigAsync()
    {
        var current = GetSelectedSpeakerConfig();
        var definition = new SpeakerConfigDefinition
        {
            Id = SpeakerConfigDefs.CreateUserDefinitionId(),
            Label = "My Speakers",
            LayoutId = current?.LayoutId ?? SpeakerConfigDefs.StereoId,
            IncludeLfe = current?.IncludeLfe ?? true
        };
        if (PromptForSpeakerConfig(definition))
        {
            SpeakerConfigFactory.RegisterOrUpdate(definition);
            SelectSpeakerConfigDefinition(definition.Id);
            SaveSettings();
            StatusText.Text = "Speaker configuration added";
            DetailText.Text = $"'{definition.Label}' was added.";
        }

        return Task.CompletedTask;
    }

    private Task RenameSpeakerConfigAsync()
    {
        var definition = GetSelectedUserSpeakerConfig();
        if (definition != null && PromptForRename(definition))
        {
            SpeakerConfigFactory.RegisterOrUpdate(definition);
            SpeakerConfigComboBox.Items.Refresh();
            SaveSettings();
            StatusText.Text = "Speaker configuration renamed";
            DetailText.Text = $"The configuration is now called '{definition.Label}'.";
        }

        return Task.CompletedTask;
    }

    private Task ModifySpeakerConfigAsync()
    {
        var definition = GetSelectedUserSpeakerConfig();
        if (definition != null && PromptForSpeakerConfig(definition))
        {
            SpeakerConfigFactory.RegisterOrUpdate(definition);
            SelectSpeakerConfigDefinition(definition.Id);
            SaveSettings();
            StatusText.Text = "Speaker configuration saved";
            DetailText.Text = $"'{definition.Label}' was updated.";
        }

        return Task.CompletedTask;
    }

    private Task DeleteSpeakerConfigAsync()
    {
        var definition = GetSelectedUserSpeakerConfig();
        if (definition != null && PromptDelete("speaker configuration", definition.Label) &&
            SpeakerConfigDefs.RemoveUserDefinition(definition.Id))
        {
            SelectSpeakerConfigDefinition(SpeakerConfigDefs.StereoId);
            SaveSettings();
            StatusText.Text = "Speaker configuration deleted";
            DetailText.Text = $"'{definition.Label}' was removed.";
        }

        return Task.CompletedTask;
    }

    private async Task ExportSpeakerConfigAsync()
    {
        var definition = GetSelectedSpeakerConfig();
        if (definition == null)
        {
            return;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            DefaultExt = ".json",
            Filter = "Speaker configuration|*.json",
            AddExtension = true,
            FileName = SanitizePresetName(definition.Label)
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        await File.WriteAllTextAsync(dialog.FileName, SpeakerConfigDefs.SerializeDefinition(definition));
        StatusText.Text = $"Speaker configuration exported: {definition.Label}";
        DetailText.Text = $"Shared file created: {Path.GetFileName(dialog.FileName)}";
    }

    /// <summary>
    /// An imported configuration whose id is taken gets a new one, so it never replaces an existing one.
    /// </summary>
    private async Task ImportSpeakerConfigAsync()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            DefaultExt = ".json",
            Filter = "Speaker configuration|*.json",
            Multiselect = false
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        var definition = SpeakerConfigDefs.DeserializeDefinition(await File.ReadAllTextAsync(dialog.FileName));
        if (definition == null)
        {
            StatusText.Text = "Import failed";
            DetailText.Text = "The selected file is not a valid speaker configuration.";
            return;
        }

        if (string.IsNullOrWhiteSpace(definition.Id) ||
            SpeakerConfigDefs.GetDefinition(definition.Id) != null ||
            SpeakerConfigFactory.GetBuiltInLayout(definition.Id) != null)
        {
            definition.Id = SpeakerConfigDefs.CreateUserDefinitionId();
        }

        SpeakerConfigFactory.RegisterOrUpdate(definition);
        SelectSpeakerConfigDefinition(definition.Id);
        SaveSettings();
        StatusText.Text = $"Speaker configuration imported: {definition.Label}";
        DetailText.Text = $"{Path.GetFileName(dialog.FileName)} was imported and saved.";
    }
}
