/*
 * Manages speaker layouts: the layout combo, the dialogs that edit or rename a layout definition,
 * the eight activation check boxes and the output device combo. SpeakerConfigFactory holds the
 * selected layout and the registered definitions; the handlers both select the layout there and
 * reload the device chain through ApplyCurrentChainState. Definitions are edited in place, and the
 * dialogs change them only when the user saves valid input.
 */
using System.Buffers;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using AudioCapture;
using NAudio.CoreAudioApi;
using System.IO.Pipes;
using System.Collections.Concurrent;
using static AudioCapture.SpeakerTargetMapper;

namespace AudioMapper;

public partial class MainWindow
{
    /// <summary>
    /// Starts on the stereo layout in both the combo and the factory, fills the device combos and
    /// check boxes from it, and last applies the output speaker option held in the diagnostics.
    /// </summary>
    private void InitializeSpeakerLayoutControls()
    {
        SpeakerConfigComboBox.ItemsSource = GetSpeakerConfigs();
        SpeakerConfigComboBox.DisplayMemberPath = "Label";
        SpeakerConfigComboBox.SelectedValuePath = "Value";
        SpeakerConfigComboBox.SelectedValue = SpeakerConfigDefs.StereoId;
        SpeakerConfigFactory.SelectLayout(SpeakerConfigDefs.StereoId);
        RefreshSelectableDeviceCombos();
        SetSpeakerActivationTargets(SpeakerConfigFactory.GetActiveTargets());
        UpdateSpeakerLayoutSummary(SpeakerConfigDefs.StereoId, GetCurrentOutputDevice());
        ApplyOutputSpeakerConfigOption(_runtime!.Diagnostics.OutputSpeakerConfigOption);
    }

    private static IReadOnlyList<SpeakerConfigDefinition> GetSpeakerConfigs() => SpeakerConfigDefs.GetDefinitions();

    private SpeakerConfigDefinition? GetSelectedSpeakerConfig()
    {
        // A selected value that is not a string passes null to GetDefinition.
        var selectedId = SpeakerConfigComboBox.SelectedValue as string;
        return SpeakerConfigDefs.GetDefinition(selectedId);
    }

    /// <summary>
    /// The dictionary maps each button, by reference, to its action, and a sender not in it does
    /// nothing. Because the handler is async void, an exception from an action is raised on the
    /// dispatcher rather than returned.
    /// </summary>
    private async void SpeakerLayoutAction_Click(object sender, RoutedEventArgs e)
    {
        var actionMap = new Dictionary<object, Func<Task>>
        {
            { AddSpeakerLayoutButton, AddSpeakerConfigAsync },
            { RenameSpeakerLayoutButton, RenameSpeakerConfigAsync },
            { ModifySpeakerLayoutButton, ModifySpeakerConfigAsync },
            { DeleteSpeakerLayoutButton, DeleteSpeakerConfigAsync },
            { ExportSpeakerLayoutButton, ExportSpeakerConfigAsync },
            { ImportSpeakerLayoutButton, ImportSpeakerConfigAsync },
        };

        if (actionMap.TryGetValue(sender, out var action))
            await action();
    }

    /// <summary>
    /// Returns true only when Save ran with a non-empty name and a known layout; Cancel or closing
    /// leaves the definition untouched.
    /// </summary>
    private bool PromptForSpeakerConfig(SpeakerConfigDefinition definition)
    {
        var nameBox = new TextBox { Text = definition.Label, Width = 280 };
        var layoutBox = new TextBox { Text = definition.LayoutId, Width = 280 };
        // Kept locally until Save, so speakers chosen in the speaker dialog are dropped on Cancel.
        var activeTargets = definition.GetOutChannels();
        var activeButton = new Button
        {
            Content = "Select Speakers...",
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(0, 12, 0, 0)
        };
        var activeSummary = new TextBlock
        {
            Foreground = (Brush)FindResource("MutedTextBrush"),
            Margin = new Thickness(0,6,0,0)
        };
        var includeLfeCheckBox = new CheckBox
        {
            Content = "Include LFE / subwoofer (set false for 7.1 analog emulation)",
            IsChecked = definition.IncludeLfe,
            Margin = new Thickness(0,6,0,0)
        };

        // Tag holds a copy of the current targets. After an accepted ActiveSpeakerDialog, the
        // list, the tag and the summary are replaced together.
        void configureActiveButton()
        {
            activeButton.Tag = activeTargets.ToList();
            activeButton.Click += (_, _) =>
            {
                var dlg = new ActiveSpeakerDialog(GetCurrentOutputDevice(), activeTargets) { Owner = this };
                if (dlg.ShowDialog() == true)
                {
                    activeTargets = dlg.SelectedTargets;
                    activeButton.Tag = activeTargets.ToList();
                    activeSummary.Text = BuildActiveSpeakerSummary(activeTargets);
                }
            };
            activeSummary.Text = BuildActiveSpeakerSummary(activeTargets);
        }
        configureActiveButton();

        var dialog = new Window
        {
            Title = "Modify Speaker Configuration",
            Width = 420,
            Height = 360,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            Background = (Brush)FindResource("WindowBackgroundBrush")
        };

        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(new TextBlock
        {
            Text = "Edit name, layout graph, and active speakers",
            Foreground = (Brush)FindResource("AccentBrush"),
            FontSize = 14,
            Margin = new Thickness(0, 0, 0, 10)
        });
        panel.Children.Add(new TextBlock
        {
            Text = "Configuration Name",
            Foreground = (Brush)FindResource("MutedTextBrush")
        });
        panel.Children.Add(nameBox);
        panel.Children.Add(new TextBlock
        {
            Text = "Layout Graph (selects channel routing model)",
            Foreground = (Brush)FindResource("MutedTextBrush"),
            Margin = new Thickness(0,10,0,0)
        });
        panel.Children.Add(layoutBox);
        panel.Children.Add(activeButton);
        panel.Children.Add(activeSummary);
        panel.Children.Add(includeLfeCheckBox);

        var buttonRow = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0)
        };
        var cancelButton = new Button { Content = "Cancel", Padding = new Thickness(16, 8, 16, 8), Margin = new Thickness(0, 0, 8, 0) };
        var confirmButton = new Button { Content = "Save", Padding = new Thickness(16, 8, 16, 8) };

        bool accepted = false;
        cancelButton.Click += (_, _) => dialog.DialogResult = false;
        confirmButton.Click += (_, _) =>
        {
            // Invalid input shows a warning and returns without setting DialogResult, so the
            // dialog stays open for correction.
            var trimmedName = nameBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(trimmedName))
            {
                MessageBox.Show("Name must not be empty.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var layout = SpeakerConfigFactory.GetLayout(layoutBox.Text.Trim());
            if (layout == null)
            {
                MessageBox.Show($"Unknown layout '{layoutBox.Text.Trim()}'. Available: {string.Join(", ", SpeakerConfigFactory.GetLayouts().Select(l => l.Id))}.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            definition.Label = trimmedName;
            // Stores the id that the factory returns for the trimmed text.
            definition.LayoutId = layout.Id;
            definition.ActiveSpeakers = SpeakerTargetMapper.SpeakerIdsFor(activeTargets);
            // An indeterminate box counts as no LFE.
            definition.IncludeLfe = includeLfeCheckBox.IsChecked ?? false;
            accepted = true;
            dialog.DialogResult = true;
        };

        buttonRow.Children.Add(cancelButton);
        buttonRow.Children.Add(confirmButton);
        panel.Children.Add(buttonRow);
        dialog.Content = panel;

        var result = dialog.ShowDialog();
        // Requiring accepted as well as a true result makes any other way of closing the dialog
        // count as not saved.
        return accepted && result == true;
    }

    /// <summary>
    /// Each target becomes "label: id", and the parts are joined with a bar between two spaces on
    /// each side; no targets give an empty string.
    /// </summary>
    private static string BuildActiveSpeakerSummary(IEnumerable<TargetOutChannel> targets)
    {
        return string.Join("  |  ", targets.Select(t => $"{SpeakerLabel(t)}: {TargetToSpeakerId(t)}"));
    }

    /// <summary>
    /// Changes the label only on Save with a non-blank trimmed name; blank input returns false,
    /// like Cancel.
    /// </summary>
    private bool PromptForRename(SpeakerConfigDefinition definition)
    {
        var dialog = new Window
        {
            Title = "Rename Speaker Configuration",
            Width = 320,
            Height = 180,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            Background = (Brush)FindResource("WindowBackgroundBrush")
        };

        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(new TextBlock
        {
            Text = "Enter new name for this configuration",
            Foreground = (Brush)FindResource("AccentBrush"),
            FontSize = 14,
            Margin = new Thickness(0, 0, 0, 10)
        });
        var textBox = new TextBox { Text = definition.Label, Margin = new Thickness(0, 0, 0, 14) };
        panel.Children.Add(textBox);

        var buttonRow = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        var cancelButton = new Button { Content = "Cancel", Padding = new Thickness(16, 8, 16, 8), Margin = new Thickness(0, 0, 8, 0) };
        var confirmButton = new Button { Content = "Save", Padding = new Thickness(16, 8, 16, 8) };

        cancelButton.Click += (_, _) => dialog.DialogResult = false;
        confirmButton.Click += (_, _) => dialog.DialogResult = true;

        buttonRow.Children.Add(cancelButton);
        buttonRow.Children.Add(confirmButton);
        panel.Children.Add(buttonRow);
        dialog.Content = panel;

        var result = dialog.ShowDialog();
        if (result == true)
        {
            var trimmed = textBox.Text.Trim();
            if (!string.IsNullOrWhiteSpace(trimmed))
            {
                definition.Label = trimmed;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Gibt das ausgewaehlte Ausgabegeraet zurueck (per Geraete-ID).
    /// </summary>
    private MMDevice? GetSelectedOutputDevice()
    {
        // Looks the selected id up among active render endpoints without regard to case. No
        // selection, a device that is no longer active, or an enumeration error all give null.
        var selectedOutput = OutputDeviceComboBox.SelectedItem as DisplayDeviceItem;
        if (selectedOutput == null)
            return null;

        try
        {
            return enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)
                .FirstOrDefault(d => string.Equals(d.ID, selectedOutput.Id, StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The factory's layout is selected first, before the device combos and check boxes are
    /// refreshed and the chain is reloaded with the definition's id.
    /// </summary>
    private void SpeakerConfigComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SpeakerConfigComboBox.SelectedItem is not SpeakerConfigDefinition definition)
        {
            return;
        }

        SpeakerConfigFactory.SelectLayout(definition.LayoutId);
        ApplyOutputSpeakerConfigOption(definition.Id);
        RefreshSelectableDeviceCombos();
        SetSpeakerActivationTargets(definition.GetOutChannels());
        UpdateSpeakerLayoutSummary(definition.Id, GetCurrentOutputDevice());
        // The input falls back to the engine's current id, while the output may stay null.
        ApplyCurrentChainState(GetCurrentInputDevice()?.ID ?? _runtime!.Engine.CurrentInputId, GetCurrentOutputDevice()?.ID, definition.Id);
        RefreshControlLabels();
        ApplySelectedSpeakerChannels();
    }

    private void SpeakerActivationCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // Ignored while controls are loading, while suppressSpeakerActivationEvents is set, or
        // when no definition is selected.
        if (_isLoadingControls || suppressSpeakerActivationEvents || SpeakerConfigComboBox.SelectedItem is not SpeakerConfigDefinition definition)
        {
            return;
        }

        // The state of the boxes is written back through SetSpeakerActivationTargets, stored in
        // the definition and registered, so the factory keeps the change.
        var targets = GetSelectedSpeakerActivationTargets();
        SetSpeakerActivationTargets(targets);
        definition.ActiveSpeakers = SpeakerTargetMapper.SpeakerIdsFor(targets);
        SpeakerConfigFactory.RegisterOrUpdate(definition);
        ApplyCurrentChainState(GetCurrentInputDevice()?.ID ?? _runtime!.Engine.CurrentInputId, GetCurrentOutputDevice()?.ID, definition.Id);
        SpeakerConfigFactory.SelectLayout(definition.LayoutId);
        UpdateSpeakerLayoutSummary(definition.Id, GetCurrentOutputDevice());
    }

    private void OutputDeviceComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Changes made while controls are loading are ignored, and so is a selection that is not a
        // device item.
        if (_isLoadingControls || OutputDeviceComboBox.SelectedItem is not DisplayDeviceItem outputDeviceItem)
        {
            return;
        }

        outputDevice = GetSelectedOutputDevice();
        ApplyOutputDeviceProfile(outputDevice);
        ApplyDeviceVolumeFromSelection();
        RefreshEndpointVolumeNotifications();
        UpdateSpeakerTestButtons();
        // The engine loads the chain with the new output, as on any device change.
        ReloadSessionMappings(checkByProcessName: true);

        // Without a selected layout the handler stops after reloading the sessions, and the preset
        // flags and summaries stay as they were.
        var definition = GetSelectedSpeakerConfig();
        if (definition == null)
        {
            return;
        }

        SpeakerConfigFactory.SelectLayout(definition.LayoutId);
        RestartMappingIfRunning();
        // The device pair has changed, so the named preset state is reset and the matching preset
        // is looked up again.
        _activeNamedPresetSnapshot = null;
        _isCurrentNamedPresetModified = false;
        _hasExplicitPresetConfigurationBeforeCurrent = TryFindPresetForCurrentDeviceState(CaptureCurrentPresetFingerprintState(), out _);
        _hasNamedPresetForDevicePair = TryFindPresetForCurrentDeviceState(CaptureCurrentPresetFingerprintState(), out _);
        SelectMatchingNamedPreset();
        UpdateSelectionSummary();
        UpdatePortableSummary();

        // The engine's active targets are used when dynamic mix is off and the engine has a
        // mapping; otherwise the factory's targets are used.
        var routingSummary = SpeakerConfigFactory.HasEquivalentSpeakerSetAcrossLayouts(
            !_runtime!.Diagnostics.UseDynamicMix && _runtime!.Engine.SpeakerMapping != null
                ? _runtime.Engine.SpeakerMapping.ActiveTargets
                : SpeakerConfigFactory.GetActiveTargets());

        // A non-null altName names another layout with the same set of speakers.
        DetailText.Text = routingSummary.altName != null
            ? $"Same speaker set also appears as: {routingSummary.altName}. The input mapping was kept."
            : "Input mapping kept.";
        UpdateSpeakerLayoutSummary(definition.Id, GetCurrentOutputDevice());
    }
}
