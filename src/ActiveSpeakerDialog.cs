using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AudioCapture;
using NAudio.CoreAudioApi;
using static AudioCapture.SpeakerTargetMapper;

namespace AudioMapper;

/// <summary>
/// Lets the user pick the active speakers of a speaker configuration: one check box per speaker, built
/// in code like the main window. Speakers beyond the device's channel count cannot be chosen.
/// </summary>
public sealed class ActiveSpeakerDialog : Window
{
    private readonly CheckBox[] speakerCheckBoxes = new CheckBox[8];

    public ActiveSpeakerDialog(MMDevice? device, IEnumerable<TargetOutChannel> targets)
    {
        SelectedTargets = targets.ToHashSet();
        var deviceChannels = device == null ? speakerCheckBoxes.Length : GetDeviceChannels(device);

        Title = "Select Active Speakers";
        Width = 320;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Background = (Brush)FindResource("WindowBackgroundBrush");

        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(new TextBlock
        {
            Text = device == null ? "Speakers" : $"Speakers of {device.FriendlyName}",
            Foreground = (Brush)FindResource("AccentBrush"),
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10)
        });

        for (var channel = 0; channel < speakerCheckBoxes.Length; channel++)
        {
            var target = (TargetOutChannel)channel;
            speakerCheckBoxes[channel] = new CheckBox
            {
                Content = $"{SpeakerLabel(target)} ({TargetToSpeakerId(target)})",
                IsChecked = SelectedTargets.Contains(target),
                IsEnabled = channel < deviceChannels,
                Foreground = (Brush)FindResource("MutedTextBrush"),
                Margin = new Thickness(0, 2, 0, 2)
            };
            panel.Children.Add(speakerCheckBoxes[channel]);
        }

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0)
        };
        var cancelButton = new Button { Content = "Cancel", Padding = new Thickness(16, 8, 16, 8), Margin = new Thickness(0, 0, 8, 0), IsCancel = true };
        var okButton = new Button { Content = "OK", Padding = new Thickness(16, 8, 16, 8), IsDefault = true };
        cancelButton.Click += (_, _) => DialogResult = false;
        okButton.Click += (_, _) =>
        {
            // Only speakers the device can carry are taken over.
            SelectedTargets = Enumerable.Range(0, speakerCheckBoxes.Length)
                .Where(channel => speakerCheckBoxes[channel].IsEnabled && speakerCheckBoxes[channel].IsChecked == true)
                .Select(channel => (TargetOutChannel)channel)
                .ToHashSet();
            DialogResult = true;
        };
        buttonRow.Children.Add(cancelButton);
        buttonRow.Children.Add(okButton);
        panel.Children.Add(buttonRow);
        Content = panel;
    }

    /// <summary>
    /// The chosen speakers; until OK is pressed, the speakers the dialog was opened with.
    /// </summary>
    public HashSet<TargetOutChannel> SelectedTargets { get; private set; }

    private static int GetDeviceChannels(MMDevice device)
    {
        // AudioClient makes a new client on every access, so it is disposed here.
        using var audioClient = device.AudioClient;
        return audioClient.MixFormat.Channels;
    }
}
