/*
 * Small handlers for the transport panel, latency profiles, the DC filter, session search, Escape,
 * the window header and the latency monitor. Most of them change a runtime flag or a visibility
 * and then refresh one or more displays, such as transport diagnostics or the preset preview.
 */
using System.Buffers;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using AudioCapture;
using NAudio.CoreAudioApi;
using System.IO.Pipes;
using System.Collections.Concurrent;

namespace AudioMapper;

public partial class MainWindow
{
    /// <summary>
    /// Copies the four display strings of the engine's transport profile into the sidebar.
    /// </summary>
    private void UpdateTransportDeviceInfo()
    {
        var transportProfile = _runtime!.Engine.TransportDeviceProfile;
        TransportProfileText.Text = transportProfile.DisplayText;
        TransportOutputFormatText.Text = transportProfile.OutputFormatText;
        TransportEqModeText.Text = transportProfile.EqRateText;
        TransportSourceFormatText.Text = transportProfile.SourceFormatText;
    }

    /// <summary>
    /// Attached to the same SelectionChanged as the handler below but without a loading guard, so
    /// the profile reaches the engine even while controls are loading.
    /// </summary>
    private void LatencyProfileComboBox_ApplyToEngine(object sender, SelectionChangedEventArgs e)
    {
        _runtime!.Engine.SetLatencyProfile(GetSelectedLatencyProfile());
        UpdateLatencyProfileDetail();
        UpdateTransportDiagnostics();
    }

    /// <summary>
    /// Skipped while loading; otherwise it reapplies the dynamic mix state without resetting stats
    /// and calls RestartMappingIfRunning.
    /// </summary>
    private void LatencyProfileComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isLoadingControls)
        {
            return;
        }

        ApplyDynamicMixRuntimeState(resetStats: false);
        RestartMappingIfRunning();
    }

    private void DcFilterToggle_Click(object sender, RoutedEventArgs e)
    {
        var enabled = DcFilterToggle.IsChecked == true;
        _runtime!.Diagnostics.DcFilterEnabled = enabled;
        // The mixed wave provider is updated only when one exists; the diagnostics flag is set
        // either way.
        if (mixedWaveProvider != null)
        {
            mixedWaveProvider.DcFilterEnabled = enabled;
        }

        UpdateProtectionPostGainStateVisuals();
        UpdateTransportDiagnostics();
        UpdatePresetJsonOnly();
    }

    /// <summary>
    /// The input falls back to the engine's current id and then to an empty string, while the
    /// output may stay null.
    /// </summary>
    private void ReloadSessionMappings(bool checkByProcessName)
    {
        _runtime!.Diagnostics.SessionRoutingAssistEnabled = checkByProcessName;
        PopulateSessionMappings("AudioMapper");
        ApplyCurrentChainState(
            GetCurrentInputDevice()?.ID ?? _runtime!.Engine?.CurrentInputId ?? string.Empty,
            GetCurrentOutputDevice()?.ID ?? _runtime!.Engine?.CurrentOutputId,
            null);
    }

    /// <summary>
    /// The status texts change only when HasUltraLowLatencyProfile returns true; otherwise they
    /// keep their values.
    /// </summary>
    private void UpdateProtectionPostGainStateVisuals()
    {
        UpdateProtectionControlsStatusText();
        StatusText.Text = HasUltraLowLatencyProfile()
            ? "Done."
            : StatusText.Text;
        DetailText.Text = HasUltraLowLatencyProfile()
            ? "The latency profile has been applied."
            : DetailText.Text;
    }

    private bool HasUltraLowLatencyProfile()
    {
        return DiagRuntimeState.LatencyProfiles.Any(profile => profile.Id is "ultralow");
    }

    private string? GetCurrentInputId() => GetCurrentInputDevice()?.ID;

    private string? GetCurrentOutputId() => GetCurrentOutputDevice()?.ID;

    private void ClearSession_Click(object sender, RoutedEventArgs e)
    {
        SetAllMappings();
    }

    /// <summary>
    /// The placeholder shows for empty or whitespace text. The filter keeps sessions whose name
    /// contains the trimmed term, ignoring case, so "play" matches "Player", and an empty term
    /// shows every session. Without a view, only the placeholder changes.
    /// </summary>
    private void SessionSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        SessionSearchPlaceholder.Visibility = string.IsNullOrWhiteSpace(SessionSearchBox.Text)
            ? Visibility.Visible
            : Visibility.Collapsed;

        var term = SessionSearchBox?.Text.Trim();
        if (_sessionsView != null)
            _sessionsView.Filter = o => string.IsNullOrEmpty(term) || o is SessionMappingEntry se
                && se.Source.SessionName.Contains(term!, StringComparison.OrdinalIgnoreCase);
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Overlays are closed first. The text popup is only cancelled when no overlay was
            // closed. The key is marked handled only if something closed.
            e.Handled = TryCloseTopmostOverlay()
                        || CancelActiveTextInputPopup();
        }
    }

    /// <summary>
    /// Puts the saved original text back into the preset name box before closing, so Escape
    /// discards the edit. Returns false when no popup is open.
    /// </summary>
    private bool CancelActiveTextInputPopup()
    {
        if (_activeTextInputPopup == null)
        {
            return false;
        }

        PresetNameTextBox.Text = _activeTextInputOriginalValue;
        UpdateTextInputPlaceholders();
        _activeTextInputPopup.IsOpen = false;
        return true;
    }

    /// <summary>
    /// Closes one layer per call: the overlay if it is shown, otherwise the docked monitor. Returns
    /// false when neither is visible.
    /// </summary>
    private bool TryCloseTopmostOverlay()
    {
        if (GlobalLatencyMonitorOverlay != null && GlobalLatencyMonitorOverlay.Visibility == Visibility.Visible)
        {
            GlobalLatencyMonitorOverlay.Visibility = Visibility.Collapsed;
            InvalidateLatencyMonitorLayout();
            return true;
        }

        if (LatencyMonitorDock != null && (LatencyMonitorDock.Visibility == Visibility.Visible || LatencyMonitorCard?.Visibility == Visibility.Visible))
        {
            LatencyMonitorDock.Visibility = Visibility.Collapsed;
            LatencyMonitorCard?.Visibility = Visibility.Collapsed;
            InvalidateLatencyMonitorLayout();
            return true;
        }

        return false;
    }

    /// <summary>
    /// A double click toggles between maximized and normal and then reapplies compact mode for the
    /// new size; a single press drags the window.
    /// </summary>
    private void StatusHeader_LeftMouseButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2)
        {
            // Handle maximize/restore on double-click
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            ApplyCompactMode(CompactModeToggle?.IsChecked == true);
        }
        else
        {
            DragMove();
        }
    }

    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        ApplyCompactMode(CompactModeToggle?.IsChecked == true);
    }

    /// <summary>
    /// The overlay and the docked card always take opposite states. With the overlay hidden, a
    /// click shows it and hides the dock and the card; the next click reverses that.
    /// </summary>
    private void ToggleLatencyMonitor_Click(object sender, RoutedEventArgs e)
    {
        if (LatencyMonitorDock == null || LatencyMonitorCard == null || GlobalLatencyMonitorOverlay == null)
        {
            return;
        }

        var isCollapsed = GlobalLatencyMonitorOverlay.Visibility != Visibility.Visible;
        GlobalLatencyMonitorOverlay.Visibility = isCollapsed ? Visibility.Visible : Visibility.Collapsed;
        LatencyMonitorDock.Visibility = isCollapsed ? Visibility.Collapsed : Visibility.Visible;
        LatencyMonitorCard.Visibility = isCollapsed ? Visibility.Collapsed : Visibility.Visible;

        if (isCollapsed)
        {
            InvalidateLatencyMonitorLayout();
        }
    }
}
