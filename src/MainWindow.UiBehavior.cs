/*
 * Saves, exports and imports named presets. Saving and importing both write a file into the preset
 * store, reload the controls from the written preset, refresh the catalog to select it, and save
 * the settings. Exporting only writes a file to a place the user chooses. The fields hold the one
 * text popup that may be open, for Escape handling.
 */
using System.Buffers;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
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
    /// Set by ShowTextInputPopup and cleared when its popup closes.
    /// </summary>
    private Popup? _activeTextInputPopup;
    private TextBox? _activeTextInputBox;
    private Button? _activeTextInputButton;
    /// <summary>
    /// Escape restores this value through CancelActiveTextInputPopup.
    /// </summary>
    private string _activeTextInputOriginalValue = string.Empty;
    
    /// <summary>
    /// A blank sanitized name opens the text popup instead of saving. Committing the popup only
    /// fills the name box, so the user saves with a second click.
    /// </summary>
    private void SaveNamedPreset_Click(object sender, RoutedEventArgs e)
    {
        var presetName = SanitizePresetName(PresetNameTextBox.Text);
        if (string.IsNullOrEmpty(presetName))
        {
            ShowTextInputPopup((Button)sender, PresetNameTextBox.Text, value => PresetNameTextBox.Text = value);
            return;
        }

        // Custom and the built-ins are found by name before the stored presets, so a name of theirs
        // takes its next form that no preset holds, e.g. "Cinema 5.1 (2)".
        if (_presetCatalog.Any(entry => !IsStoredPreset(entry) && string.Equals(entry.Name, presetName, StringComparison.OrdinalIgnoreCase)))
        {
            presetName = CreateUniquePresetName(presetName, _presetCatalog.Select(entry => entry.Name));
        }
        // The speaker EQ is captured separately and added to the snapshot before the file is
        // written.
        var preset = GetCurrentPresetSnapshot();
        preset.SpeakerEqualizer = CaptureSpeakerEqualizerState();
        SavePresetToFile(_presetStorePath, presetName, preset);
        // Reloading from the saved preset makes the controls match what was written.
        LoadControlsFromPreset(preset);
        _hasNamedPresetForDevicePair = HasNamedPresetForDevicePair();
        RefreshPresetCollection(presetName);
        SaveSettings();
        UpdateLoudnessCorrection();
        MarkNamedPresetUnmodified();
        StatusText.Text = $"Preset '{presetName}' saved";
        DetailText.Text = $"The values for '{presetName}' were saved locally.";
    }

    /// <summary>
    /// The file name defaults to the trimmed preset name, or to "preset" when the box is blank;
    /// Cancel writes nothing.
    /// </summary>
    private void ExportPreset_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            DefaultExt = ".spreset",
            Filter = "SoundBoss preset|*.spreset",
            AddExtension = true,
            FileName = string.IsNullOrWhiteSpace(PresetNameTextBox.Text) ? "preset" : PresetNameTextBox.Text.Trim()
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        var preset = GetCurrentPresetSnapshot();
        preset.SpeakerEqualizer = CaptureSpeakerEqualizerState();
        File.WriteAllText(dialog.FileName, SerializePreset(preset));
        StatusText.Text = $"Preset exported: {System.IO.Path.GetFileNameWithoutExtension(dialog.FileName)}";
        DetailText.Text = $"Shared file created: {System.IO.Path.GetFileName(dialog.FileName)}";
    }

    private void ImportPreset_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            DefaultExt = ".spreset",
            Filter = "SoundBoss preset|*.spreset|JSON file|*.json",
            Multiselect = false
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // A file that does not deserialize leaves the current settings untouched.
        var preset = DeserializePreset(File.ReadAllText(dialog.FileName));
        if (preset == null)
        {
            StatusText.Text = "Import failed";
            DetailText.Text = "The selected file is not a valid mapping file.";
            return;
        }

        // The name stored in the file comes first. If sanitizing empties it, the file name without
        // its extension is used, and then PromptForUnusedPresetName makes the name unique.
        preset.Name = SanitizePresetName(preset.Name);
        if (string.IsNullOrWhiteSpace(preset.Name))
        {
            preset.Name = System.IO.Path.GetFileNameWithoutExtension(dialog.FileName);
        }

        preset.Name = PromptForUnusedPresetName(preset.Name);
        // An empty name means the user cancelled the prompt, and nothing is saved or loaded.
        if (string.IsNullOrWhiteSpace(preset.Name))
        {
            StatusText.Text = "Import canceled";
            DetailText.Text = "The file was imported without saving it because no new name was provided.";
            return;
        }

        SavePresetToFile(_presetStorePath, preset.Name, preset);
        LoadControlsFromPreset(preset);
        RefreshPresetCollection(preset.Name);
        SaveSettings();
        _hasNamedPresetForDevicePair = HasNamedPresetForDevicePair();
        // The contour goes into the equalizer only after the imported preset has been loaded; with
        // no bands it leaves the preset's EQ as it is.
        ApplyEmptyContourOnPresetImport();
        UpdateLoudnessCorrection();
        MarkNamedPresetUnmodified();
        StatusText.Text = $"Preset imported: {preset.Name}";
        DetailText.Text = $"{System.IO.Path.GetFileName(dialog.FileName)} was imported and saved.";
    }
}
