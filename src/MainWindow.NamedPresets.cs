/*
 * Handles named presets in the window: a small popup for typing a value, a loop of dialogs that
 * finds an unused name for an import, and the loading, clearing, listing and deleting of presets.
 * These share the catalog in _presetCatalog, the combo box that shows it, and flags such as
 * _hasNamedPresetForDevicePair, which several paths recompute after a change. The popup keeps its
 * own state in the _activeTextInput fields, which one open popup uses at a time.
 */
using System.Buffers;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using AudioCapture;
using NAudio.CoreAudioApi;
using System.IO.Pipes;
using System.Collections.Concurrent;
using static AudioMapper.PresetStore;

namespace AudioMapper;

public partial class MainWindow
{
    /// <summary>
    /// Opens a popup under sourceButton, or under the window when sourceButton is null, with a box
    /// holding currentValue. Enter commits through setValue; Escape or a click outside closes the
    /// popup without committing.
    /// </summary>
    private void ShowTextInputPopup(Button sourceButton, string currentValue, Action<string> setValue)
    {
        var valueText = ValidateTextInputValue(currentValue);
        // Only a value longer than 256 characters stops here; a blank value opens the popup empty.
        if (valueText == null)
        {
            DetailText.Text = "Only text can be entered here, numbers, spaces, and special characters are allowed. Maximum highest is 256.";
            return;
        }

        // A second call first closes the popup that is open, so only one popup is tracked in the
        // shared fields.
        if (_activeTextInputPopup != null)
        {
            _activeTextInputPopup.IsOpen = false;
        }

        // Kept so that CancelActiveTextInputPopup can write the old text back when the window
        // handles Escape.
        _activeTextInputOriginalValue = currentValue;

        var newInputBox = new TextBox
        {
            Text = valueText,
            CaretIndex = valueText.Length,
            Width = 320,
            MinWidth = 320,
            Padding = new Thickness(16, 8, 16, 8),
            Foreground = new SolidColorBrush(Color.FromArgb(0xFF, 0x0F, 0x1C, 0x23)),
            Background = new SolidColorBrush(Color.FromArgb(0xE6, 0xFF, 0xFF, 0xFF)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0xD9, 0xE7, 0xF3, 0xFB)),
            BorderThickness = new Thickness(1),
            ToolTip = "Press Enter to commit or Escape to cancel."
        };

        var popup = new Popup
        {
            PlacementTarget = sourceButton ?? (UIElement)this,
            Placement = PlacementMode.Bottom,
            VerticalOffset = 8,
            StaysOpen = false,
            AllowsTransparency = true,
            Child = newInputBox
        };

        newInputBox.KeyDown += (_, keyEvent) =>
        {
            switch (keyEvent.Key)
            {
                case Key.Enter:
                    // The box text is checked again on Enter: more than 256 characters keeps the
                    // popup open with a message, and blank text commits as an empty string.
                    // Marking the key handled keeps it from going on to later handlers.
                    var validatedText = ValidateTextInputValue(newInputBox.Text);
                    if (validatedText == null)
                    {
                        DetailText.Text = "Invalid text. Only letters, numbers, spaces, and special characters are allowed. Maximum 256 characters.";
                        keyEvent.Handled = true;
                        return;
                    }

                    setValue(validatedText);
                    popup.IsOpen = false;
                    keyEvent.Handled = true;
                    break;
                case Key.Escape:
                    popup.IsOpen = false;
                    keyEvent.Handled = true;
                    break;
            }
        };

        popup.Opened += (_, _) =>
        {
            // Focus and select-all let typing replace the old value straight away.
            newInputBox.Focus();
            newInputBox.SelectAll();
            _activeTextInputButton = sourceButton;
        };

        popup.Closed += (_, _) =>
        {
            // Runs for every way the popup closes, so the shared fields do not keep pointing at a
            // closed popup.
            _activeTextInputPopup = null;
            _activeTextInputBox = null;
            _activeTextInputButton = null;
        };

        _activeTextInputPopup = popup;
        _activeTextInputBox = newInputBox;
        popup.IsOpen = true;
    }

    /// <summary>
    /// Three outcomes: null, empty or whitespace gives an empty string; more than 256 characters
    /// gives null, so a 257-character name returns null; anything else is returned unchanged. No
    /// characters are filtered.
    /// </summary>
    private static string? ValidateTextInputValue(string? newValue)
    {
        if (string.IsNullOrWhiteSpace(newValue)) return string.Empty;
        if (newValue.Length > 256) return null;
        return newValue;
    }

    /// <summary>
    /// Returns a sanitized name that no catalog entry holds, compared without case, or an empty
    /// string when the user gives up. A suggested name that is free returns at once without a
    /// dialog, and a blank one first becomes "Imported Preset".
    /// </summary>
    private string PromptForUnusedPresetName(string suggestedName)
    {
        // Built once. The dialogs below check the live catalog instead and use this set only to
        // suggest a free name.
        var reservedNames = _presetCatalog.Select(preset => preset.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var currentName = CleanImportedPresetBaseName(SanitizePresetName(suggestedName));
        if (string.IsNullOrWhiteSpace(currentName))
        {
            currentName = "Imported Preset";
        }

        if (!reservedNames.Contains(currentName))
        {
            return currentName;
        }

        // Each round shows a fresh dialog. The loop ends on a free name, on Cancel or closing the
        // dialog, or on a blank entry.
        while (true)
        {
            var dialog = new Window
            {
                Title = "Choose a preset name",
                Width = 360,
                Height = 180,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                Background = (Brush)FindResource("WindowBackgroundBrush")
            };

            var panel = new StackPanel
            {
                Margin = new Thickness(18)
            };

            panel.Children.Add(new TextBlock
            {
                Text = "A preset with the name \"" + currentName + "\" already exists. Please enter a new name.",
                Foreground = (Brush)FindResource("AccentBrush"),
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10)
            });

            var textBox = new TextBox
            {
                Text = CreateUniquePresetName(currentName, reservedNames),
                Margin = new Thickness(0, 0, 0, 14)
            };
            panel.Children.Add(textBox);

            var buttonRow = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };

            var cancelButton = new Button
            {
                Content = "Cancel",
                Padding = new Thickness(16, 8, 16, 8),
                Margin = new Thickness(0, 0, 8, 0)
            };
            var confirmButton = new Button
            {
                Content = "Save",
                Padding = new Thickness(16, 8, 16, 8)
            };

            string result = string.Empty;
            var retry = false;
            cancelButton.Click += (_, _) => dialog.DialogResult = false;
            confirmButton.Click += (_, _) =>
            {
                result = SanitizePresetName(textBox.Text);
                if (string.IsNullOrWhiteSpace(result))
                {
                    dialog.DialogResult = false;
                    return;
                }

                // A taken name becomes currentName, so the next round's message names it and its
                // suggestion builds on it; retry tells the code after ShowDialog to loop instead
                // of giving up.
                if (_presetCatalog.Any(preset => string.Equals(preset.Name, result, StringComparison.OrdinalIgnoreCase)))
                {
                    currentName = result;
                    retry = true;
                    dialog.DialogResult = false;
                    return;
                }

                dialog.DialogResult = true;
            };

            buttonRow.Children.Add(cancelButton);
            buttonRow.Children.Add(confirmButton);
            panel.Children.Add(buttonRow);
            dialog.Content = panel;

            var accepted = dialog.ShowDialog();
            if (accepted != true)
            {
                // retry is declared inside the round, so a plain Cancel in a later round still
                // ends the loop.
                if (retry)
                {
                    continue;
                }

                return string.Empty;
            }

            return result;
        }
    }

    private void LoadSelectedNamedPreset()
    {
        // While controls are loading, or when no preset is selected, only the delete button
        // changes.
        if (_isLoadingControls || PresetComboBox.SelectedItem is not AudioMapperPreset preset)
        {
            DeletePresetButton.IsEnabled = false;
            return;
        }

        DeletePresetButton.IsEnabled = true;
        LoadControlsFromPreset(preset);
        _activeNamedPresetSnapshot = null;
        // Checks the preset's own recording and playback names rather than the devices in use now;
        // the preset it finds is discarded.
        _hasNamedPresetForDevicePair = TryFindPresetForDevicePair(preset.RecordingDeviceName, preset.PlaybackDeviceName, out _);
        SetLoudnessMetadataFingerprint(preset.MetadataFingerprint?.Trim());
        UpdateLoudnessCorrection();
        StatusText.Text = preset.Name;
    }

    private void ClearPresetIdentity()
    {
        _activeNamedPresetSnapshot = null;
        PresetComboBox.SelectedItem = null;
        PresetNameTextBox.Text = string.Empty;
        SetLoudnessMetadataFingerprint(null);
        UpdateDeleteButtonState();
    }

    /// <summary>
    /// Passes the controller's current switches back unchanged, so only the metadata fingerprint
    /// changes, and null clears it. Does nothing before the controller exists.
    /// </summary>
    private void SetLoudnessMetadataFingerprint(string? metadataFingerprint)
    {
        if (_loudnessController == null)
            return;

        _loudnessController.ApplyUiState(
            autoEnabled: _loudnessController.AutoEnabled,
            switchPrewarmEnabled: _loudnessController.SwitchPrewarmEnabled,
            benefitsFromConvolution: _loudnessController.BenefitsFromConvolution,
            convolutionPending: _loudnessController.ConvolutionPending,
            metadataFingerprint: metadataFingerprint);
    }

    /// <summary>
    /// Reloads the catalog from the preset store, rebinds the combo and reselects selectedName
    /// without regard to case. A null, blank or missing name leaves nothing selected, the name box
    /// empty and the delete button disabled.
    /// </summary>
    private void RefreshPresetCollection(string? selectedName)
    {
        _activeNamedPresetSnapshot = null;
        _presetCatalog = BuildPresetCollection(_presetStorePath);
        PresetComboBox.ItemsSource = _presetCatalog;

        AudioMapperPreset? selectedPreset = null;
        if (!string.IsNullOrWhiteSpace(selectedName))
        {
            selectedPreset = _presetCatalog.FirstOrDefault(p => string.Equals(p.Name, selectedName, StringComparison.OrdinalIgnoreCase));
        }

        PresetComboBox.SelectedItem = selectedPreset;
        // Both flags are computed from the devices in use now, after the selection has been set.
        var currentState = CaptureCurrentPresetFingerprintState();
        var hasExplicitConfiguration = HasExplicitPresetConfiguration(currentState);
        _hasNamedPresetForDevicePair = TryFindPresetForCurrentDeviceState(currentState, out _);
        _hasExplicitPresetConfigurationBeforeCurrent = hasExplicitConfiguration;
        _isCurrentNamedPresetModified = false;
        PresetNameTextBox.Text = selectedPreset?.Name ?? string.Empty;
        DeletePresetButton.IsEnabled = selectedPreset != null;
        UpdateSelectionSummary();
    }

    /// <summary>
    /// Deletes only after a Yes and only when the preset's file exists; for an entry without a file
    /// nothing changes and no message appears.
    /// </summary>
    private void DeleteNamedPreset_Click(object sender, RoutedEventArgs e)
    {
        if (PresetComboBox.SelectedItem is not AudioMapperPreset preset)
        {
            return;
        }

        if (PromptDelete("preset", preset.Name))
        {
            var filePath = GetPresetFilePath(_presetStorePath, preset.Name);
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
                // Refreshing with null clears the selection instead of moving it to another
                // preset.
                RefreshPresetCollection(null);
                StatusText.Text = "Preset deleted";
                DetailText.Text = $"Local preset '{preset.Name}' was removed.";
            }
        }
    }

    private bool PromptDelete(string noun, string name)
    {
        // Only Yes returns true; No, or closing the box, keeps the preset.
        var result = MessageBox.Show(
            $"Delete {noun} '{name}' permanently?",
            Title,
            MessageBoxButton.YesNo,
            MessageBoxImage.Information);
        return result == MessageBoxResult.Yes;
    }
}
