/*
 * Lets the user pick a source and an output device, preselecting the given choices or else the
 * first listed ones. The caller supplies both lists and a function that describes an output
 * device, and that text is refreshed whenever the output selection changes. Confirm sets
 * DialogResult to true only when both selections exist, after which the caller reads the two
 * selected properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using NAudio.CoreAudioApi;

namespace AudioMapper;

/// <summary>
/// Interaction logic for DeviceSelectionWindow.xaml
/// </summary>
public partial class DeviceSelectionWindow : Window
{
    private readonly Func<MMDevice, string> describeOutputDevice;

    public DeviceSelectionWindow(
        IEnumerable<SourceDeviceOption> sourceDevices,
        IEnumerable<MMDevice> outputDevices,
        SourceDeviceOption? selectedSource,
        MMDevice? selectedOutput,
        Func<MMDevice, string> describeOutputDevice)
    {
        InitializeComponent();

        // Assigned before the combo boxes are filled, because a selection change calls it through
        // RefreshOutputProfile.
        this.describeOutputDevice = describeOutputDevice;
        SourceComboBox.ItemsSource = sourceDevices.ToList();
        OutputComboBox.ItemsSource = outputDevices.ToList();
        // With no preselection and an empty list, FirstOrDefault yields null and nothing is
        // selected.
        SourceComboBox.SelectedItem = selectedSource ?? SourceComboBox.Items.Cast<SourceDeviceOption>().FirstOrDefault();
        OutputComboBox.SelectedItem = selectedOutput ?? OutputComboBox.Items.Cast<MMDevice>().FirstOrDefault();
        // Fills the profile text for the initial selection, including the null case when no output
        // device exists.
        RefreshOutputProfile();
    }

    public SourceDeviceOption? SelectedSourceDevice => SourceComboBox.SelectedItem as SourceDeviceOption;

    public MMDevice? SelectedOutputDevice => OutputComboBox.SelectedItem as MMDevice;

    private void OutputComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        RefreshOutputProfile();
    }

    private void RefreshOutputProfile()
    {
        if (SelectedOutputDevice is null)
        {
            OutputProfileText.Text = "No output device selected.";
            return;
        }

        OutputProfileText.Text = describeOutputDevice(SelectedOutputDevice);
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedSourceDevice is null || SelectedOutputDevice is null)
        {
            MessageBox.Show(this, "Choose both a source and an output device before continuing.", "Device Selection", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
