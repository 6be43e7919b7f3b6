/*
 * Keeps the window's master volume slider, mixing sliders, equalizer sliders and preset picker in
 * step with the audio endpoints and the running mixer. The master slider and the output device's
 * endpoint volume are synced both ways, and the shared suppressEndpointVolumeSync flag stops each
 * write from echoing back through the other side's change event.
 * RefreshEndpointVolumeNotifications subscribes handlers that pass endpoint changes to the UI
 * thread. It can also mirror the volume and mute of a resolved source endpoint onto the output
 * device. Each mixing or equalizer slider handler pushes its value into channelLevels or
 * mixedWaveProvider, refreshes the readouts and marks the preset as custom.
 */
using System.Windows;
using System.Windows.Controls;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace AudioMapper
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Copies the output endpoint's scalar volume (0 to 1) onto the 0 to 100 slider, for
        /// example 0.456 becomes 45.6, which rounds to 46. It returns quietly when no device or
        /// slider exists yet.
        /// </summary>
        private void ApplyDeviceVolumeFromSelection()
        {
            if (outputDevice == null || sliderMasterVolume == null)
            {
                return;
            }

            // Setting Value raises Slider_MasterVolume_ValueChanged if the value changes. With the
            // flag set, that handler skips writing back to the device and leaves the preset
            // selected. The finally clears the flag even if reading the endpoint throws.
            suppressEndpointVolumeSync = true;
            try
            {
                sliderMasterVolume.Value = Math.Round(outputDevice.AudioEndpointVolume.MasterVolumeLevelScalar * 100);
            }
            finally
            {
                suppressEndpointVolumeSync = false;
            }
        }

        /// <summary>
        /// The reverse direction: slider 46 becomes scalar 0.46, and anything outside 0 to 100 is
        /// clamped, so 150 gives 1.0. It does nothing while the flag shows that a sync is already
        /// under way, which breaks the device to slider to device loop.
        /// </summary>
        private void ApplyDeviceVolumeToSelection()
        {
            if (outputDevice == null || suppressEndpointVolumeSync)
            {
                return;
            }

            suppressEndpointVolumeSync = true;
            try
            {
                outputDevice.AudioEndpointVolume.MasterVolumeLevelScalar = (float)Math.Clamp(sliderMasterVolume.Value / 100.0, 0.0, 1.0);
            }
            finally
            {
                suppressEndpointVolumeSync = false;
            }
        }

        /// <summary>
        /// Detaching first means repeated calls, such as after a device change, leave at most one
        /// handler on each endpoint. The handlers are kept in fields because a lambda can only be
        /// removed with the same delegate instance.
        /// </summary>
        private void RefreshEndpointVolumeNotifications()
        {
            DetachEndpointVolumeNotifications();

            if (outputDevice != null)
            {
                // BeginInvoke queues the work on the window's dispatcher, so the slider is only
                // touched on the UI thread whatever thread raised the notification.
                outputVolumeNotificationHandler = data => Dispatcher.BeginInvoke(() =>
                {
                    if (suppressEndpointVolumeSync || sliderMasterVolume == null)
                    {
                        return;
                    }

                    // Holding the flag while setting the slider makes the slider handler skip
                    // ApplyDeviceVolumeToSelection and MarkPresetCustom, so an outside volume
                    // change is not written back and does not count as a preset edit.
                    suppressEndpointVolumeSync = true;
                    try
                    {
                        sliderMasterVolume.Value = Math.Round(data.MasterVolume * 100);
                    }
                    finally
                    {
                        suppressEndpointVolumeSync = false;
                    }
                });

                outputDevice.AudioEndpointVolume.OnVolumeNotification += outputVolumeNotificationHandler;
                subscribedOutputVolumeDevice = outputDevice;
            }

            // Source mirroring is only set up when an output device exists and the source endpoint
            // is a different device, so a device is never mirrored onto itself.
            var sourceVolumeDevice = ResolveSourceVolumeEndpoint();
            if (sourceVolumeDevice != null && outputDevice != null && sourceVolumeDevice.ID != outputDevice.ID)
            {
                sourceVolumeNotificationHandler = data => Dispatcher.BeginInvoke(() =>
                {
                    // Applies the source endpoint's volume and mute directly to the output
                    // endpoint, then shows the volume on the slider. The flag keeps the output
                    // handler and the slider handler from reacting to these writes.
                    if (outputDevice == null || suppressEndpointVolumeSync)
                    {
                        return;
                    }

                    suppressEndpointVolumeSync = true;
                    try
                    {
                        outputDevice.AudioEndpointVolume.MasterVolumeLevelScalar = data.MasterVolume;
                        outputDevice.AudioEndpointVolume.Mute = data.Muted;

                        if (sliderMasterVolume != null)
                        {
                            sliderMasterVolume.Value = Math.Round(data.MasterVolume * 100);
                        }
                    }
                    finally
                    {
                        suppressEndpointVolumeSync = false;
                    }
                });

                sourceVolumeDevice.AudioEndpointVolume.OnVolumeNotification += sourceVolumeNotificationHandler;
                subscribedSourceVolumeDevice = sourceVolumeDevice;
            }
        }

        /// <summary>
        /// Picks the endpoint whose volume the user controls for the current source. A loopback
        /// source already is a render device, so its own volume is used. A capture device whose
        /// name contains the cable output pattern maps to its paired render endpoint. Any other
        /// source, or no device at all, gives null, and no source mirroring happens.
        /// </summary>
        private MMDevice? ResolveSourceVolumeEndpoint()
        {
            if (sourceDevice?.Device == null)
            {
                return null;
            }

            if (sourceDevice.UseLoopback)
            {
                return sourceDevice.Device;
            }

            if (sourceDevice.Device.FriendlyName.Contains("CABLE Output", StringComparison.OrdinalIgnoreCase))
            {
                return FindLinkedVirtualRenderEndpoint();
            }

            return null;
        }

        /// <summary>
        /// Searches renderDevices in three passes of falling priority and returns the first device,
        /// in list order, that matches in each pass. By the third pass the earlier patterns have
        /// already failed, so only names that pass IsSoundBossDevice can still match. It gives null
        /// when nothing matches.
        /// </summary>
        private MMDevice? FindLinkedVirtualRenderEndpoint()
        {
            var linkedExact = renderDevices.FirstOrDefault(device =>
                device.FriendlyName.Contains("CABLE In", StringComparison.OrdinalIgnoreCase));
            if (linkedExact != null)
            {
                return linkedExact;
            }

            var linkedFallback = renderDevices.FirstOrDefault(device =>
                device.FriendlyName.Contains("VB-Audio Virtual Cable", StringComparison.OrdinalIgnoreCase) ||
                device.FriendlyName.Contains("Speakers (VB-Audio Virtual Cable)", StringComparison.OrdinalIgnoreCase));
            if (linkedFallback != null)
            {
                return linkedFallback;
            }

            return renderDevices.FirstOrDefault(IsPreferredVirtualRenderDevice);
        }

        /// <summary>
        /// Unsubscribes from the devices recorded at subscription time rather than the current
        /// outputDevice, which may have changed since then. Clearing all four fields afterwards
        /// makes a second call a no-op.
        /// </summary>
        private void DetachEndpointVolumeNotifications()
        {
            if (subscribedSourceVolumeDevice != null && sourceVolumeNotificationHandler != null)
            {
                subscribedSourceVolumeDevice.AudioEndpointVolume.OnVolumeNotification -= sourceVolumeNotificationHandler;
            }

            if (subscribedOutputVolumeDevice != null && outputVolumeNotificationHandler != null)
            {
                subscribedOutputVolumeDevice.AudioEndpointVolume.OnVolumeNotification -= outputVolumeNotificationHandler;
            }

            subscribedSourceVolumeDevice = null;
            subscribedOutputVolumeDevice = null;
            sourceVolumeNotificationHandler = null;
            outputVolumeNotificationHandler = null;
        }

        /// <summary>
        /// Case-insensitive substring tests on FriendlyName. Any one pattern match is enough.
        /// </summary>
        private static bool IsSoundBossDevice(MMDevice device) =>
            device.FriendlyName.Contains("SoundBoss", StringComparison.OrdinalIgnoreCase) ||
            device.FriendlyName.Contains("VelraNia", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A capture device counts as preferred if its name contains the cable output pattern or
        /// passes IsSoundBossDevice.
        /// </summary>
        private static bool IsPreferredVirtualCaptureDevice(MMDevice device) =>
            device.FriendlyName.Contains("CABLE Output", StringComparison.OrdinalIgnoreCase) ||
            IsSoundBossDevice(device);

        /// <summary>
        /// Render-side counterpart, matching the cable input and speaker name patterns or
        /// IsSoundBossDevice.
        /// </summary>
        private static bool IsPreferredVirtualRenderDevice(MMDevice device) =>
            device.FriendlyName.Contains("VB-Audio Virtual Cable", StringComparison.OrdinalIgnoreCase) ||
            device.FriendlyName.Contains("CABLE In", StringComparison.OrdinalIgnoreCase) ||
            device.FriendlyName.Contains("Speakers (VB-Audio Virtual Cable)", StringComparison.OrdinalIgnoreCase) ||
            IsSoundBossDevice(device);

        /// <summary>
        /// It is ignored before the UI is ready and while a preset is being applied, so selection
        /// changes raised by loading a preset do not start a second load.
        /// </summary>
        private void PresetComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!uiReady || suppressPresetSelection)
            {
                return;
            }

            if (PresetComboBox.SelectedItem is not AudioMapperPreset item)
            {
                return;
            }

            var tag = item.Tag;
            // The custom entry stands for the current slider values, so choosing it applies
            // nothing and does not restart mapping.
            if (string.Equals(tag, PresetStore.CustomPresetTag, StringComparison.Ordinal))
            {
                return;
            }

            suppressPresetSelection = true;
            // Tags that start with the user prefix (ignoring case) load a saved named preset.
            // Every other tag goes to ApplyPreset, and a null tag is treated as the custom tag.
            if (tag != null && tag.StartsWith(PresetStore.UserPresetTagPrefix, StringComparison.OrdinalIgnoreCase))
            {
                LoadSelectedNamedPreset();
            }
            else
            {
                ApplyPreset(tag ?? PresetStore.CustomPresetTag);
            }
            // The flag is cleared before RestartMappingIfRunning, so only the preset load itself
            // is shielded.
            suppressPresetSelection = false;
            RestartMappingIfRunning();
        }

        /// <summary>
        /// It runs only once the UI is ready. It reports the configuration that matches the
        /// selected output channels in the status line, then calls RestartMappingIfRunning.
        /// </summary>
        private void ApplySelectedSpeakerChannels()
        {
            if (!uiReady)
            {
                return;
            }

            var selectedOutputChannels = GetSelectedOutputChannels();
            // The selected definition has already set its active speakers, which give the channel
            // count.
            SetStatus("Idle", $"Configured for {GetSpeakerConfigLabel(selectedOutputChannels)}.");
            RestartMappingIfRunning();
        }

        /// <summary>
        /// The eight channel sliders write to channelLevels indices 0 to 7 in the order front left,
        /// front right, center, LFE, rear left, rear right, side left and side right. The level is
        /// stored whether or not mapping is running.
        /// </summary>
        private void Slider_FrontLeft_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            channelLevels[0] = (float)e.NewValue;
            UpdateSliderReadouts();
            MarkPresetCustom();
        }

        private void Slider_FrontRight_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            channelLevels[1] = (float)e.NewValue;
            UpdateSliderReadouts();
            MarkPresetCustom();
        }

        private void Slider_Center_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            channelLevels[2] = (float)e.NewValue;
            UpdateSliderReadouts();
            MarkPresetCustom();
        }

        private void Slider_LFE_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            channelLevels[3] = (float)e.NewValue;
            UpdateSliderReadouts();
            MarkPresetCustom();
        }

        private void Slider_RearLeft_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            channelLevels[4] = (float)e.NewValue;
            UpdateSliderReadouts();
            MarkPresetCustom();
        }

        private void Slider_RearRight_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            channelLevels[5] = (float)e.NewValue;
            UpdateSliderReadouts();
            MarkPresetCustom();
        }

        private void Slider_SideLeft_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            channelLevels[6] = (float)e.NewValue;
            UpdateSliderReadouts();
            MarkPresetCustom();
        }

        private void Slider_SideRight_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            channelLevels[7] = (float)e.NewValue;
            UpdateSliderReadouts();
            MarkPresetCustom();
        }

        /// <summary>
        /// Balance, fade, mid/side gain and pan values reach the mixer only while mixedWaveProvider
        /// exists. Otherwise the handler only updates the readouts and marks the preset custom.
        /// </summary>
        private void Slider_FrontPairBalance_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (mixedWaveProvider != null)
            {
                mixedWaveProvider.FrontPairBalance = (float)e.NewValue;
            }

            UpdateSliderReadouts();
            MarkPresetCustom();
        }

        private void Slider_FrontPairFade_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (mixedWaveProvider != null)
            {
                mixedWaveProvider.FrontPairFade = (float)e.NewValue;
            }

            UpdateSliderReadouts();
            MarkPresetCustom();
        }

        private void Slider_CenterLfeBalance_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (mixedWaveProvider != null)
            {
                mixedWaveProvider.CenterLfeBalance = (float)e.NewValue;
            }

            UpdateSliderReadouts();
            MarkPresetCustom();
        }

        private void Slider_CenterLfeFade_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (mixedWaveProvider != null)
            {
                mixedWaveProvider.CenterLfeFade = (float)e.NewValue;
            }

            UpdateSliderReadouts();
            MarkPresetCustom();
        }

        private void Slider_RearPairBalance_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (mixedWaveProvider != null)
            {
                mixedWaveProvider.RearPairBalance = (float)e.NewValue;
            }

            UpdateSliderReadouts();
            MarkPresetCustom();
        }

        private void Slider_RearPairFade_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (mixedWaveProvider != null)
            {
                mixedWaveProvider.RearPairFade = (float)e.NewValue;
            }

            UpdateSliderReadouts();
            MarkPresetCustom();
        }

        private void Slider_SidePairBalance_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (mixedWaveProvider != null)
            {
                mixedWaveProvider.SidePairBalance = (float)e.NewValue;
            }

            UpdateSliderReadouts();
            MarkPresetCustom();
        }

        private void Slider_SidePairFade_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (mixedWaveProvider != null)
            {
                mixedWaveProvider.SidePairFade = (float)e.NewValue;
            }

            UpdateSliderReadouts();
            MarkPresetCustom();
        }

        private void Slider_MidGain_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (mixedWaveProvider != null)
            {
                mixedWaveProvider.MidGain = (float)e.NewValue;
            }

            UpdateSliderReadouts();
            MarkPresetCustom();
        }

        private void Slider_SideGain_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (mixedWaveProvider != null)
            {
                mixedWaveProvider.SideGain = (float)e.NewValue;
            }

            UpdateSliderReadouts();
            MarkPresetCustom();
        }

        private void Slider_StereoPan_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (mixedWaveProvider != null)
            {
                mixedWaveProvider.StereoPan = (float)e.NewValue;
            }

            UpdateSliderReadouts();
            MarkPresetCustom();
        }

        /// <summary>
        /// The device write comes first and is a no-op while an endpoint-driven sync holds the
        /// flag. The engine still receives every change, for example 46 becomes 0.46. The
        /// null-forgiving operator assumes _runtime has been created before this slider can change.
        /// </summary>
        private void Slider_MasterVolume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            ApplyDeviceVolumeToSelection();
            _runtime!.Engine.MasterVolume = sliderMasterVolume.Value / 100.0;
            UpdateSliderReadouts();
            // A value read from the endpoint is no edit of the mapping, so the preset stays selected.
            if (!suppressEndpointVolumeSync)
            {
                MarkPresetCustom();
            }
        }

        /// <summary>
        /// Equalizer sliders map to band indices 0 to 9, from the 31 slider up to the 16K slider.
        /// The null-conditional call skips the update when no provider exists.
        /// </summary>
        private void Slider_Eq31_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            mixedWaveProvider?.SetEqBandGain(0, (float)e.NewValue);
            UpdateSliderReadouts();
            MarkPresetCustom();
        }

        private void Slider_Eq62_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            mixedWaveProvider?.SetEqBandGain(1, (float)e.NewValue);
            UpdateSliderReadouts();
            MarkPresetCustom();
        }

        private void Slider_Eq125_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            mixedWaveProvider?.SetEqBandGain(2, (float)e.NewValue);
            UpdateSliderReadouts();
            MarkPresetCustom();
        }

        private void Slider_Eq250_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            mixedWaveProvider?.SetEqBandGain(3, (float)e.NewValue);
            UpdateSliderReadouts();
            MarkPresetCustom();
        }

        private void Slider_Eq500_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            mixedWaveProvider?.SetEqBandGain(4, (float)e.NewValue);
            UpdateSliderReadouts();
            MarkPresetCustom();
        }

        private void Slider_Eq1K_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            mixedWaveProvider?.SetEqBandGain(5, (float)e.NewValue);
            UpdateSliderReadouts();
            MarkPresetCustom();
        }

        private void Slider_Eq2K_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            mixedWaveProvider?.SetEqBandGain(6, (float)e.NewValue);
            UpdateSliderReadouts();
            MarkPresetCustom();
        }

        private void Slider_Eq4K_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            mixedWaveProvider?.SetEqBandGain(7, (float)e.NewValue);
            UpdateSliderReadouts();
            MarkPresetCustom();
        }

        private void Slider_Eq8K_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            mixedWaveProvider?.SetEqBandGain(8, (float)e.NewValue);
            UpdateSliderReadouts();
            MarkPresetCustom();
        }

        private void Slider_Eq16K_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            mixedWaveProvider?.SetEqBandGain(9, (float)e.NewValue);
            UpdateSliderReadouts();
            MarkPresetCustom();
        }

        /// <summary>
        /// After the toggle, SyncRuntimeControls runs first and the preset is then marked custom.
        /// </summary>
        private void PairEqToggle_Click(object sender, RoutedEventArgs e)
        {
            SyncRuntimeControls();
            MarkPresetCustom();
        }
    }
}
