using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;

namespace AudioMapper;

public partial class MainWindow
{
    // Schließt alle aufklappbaren Sektionen außer der angegebenen
    private void CollapseAllAccordionsExcept(Expander? keep)
    {
        // Only these four expanders form the accordion. Any other expander keeps its state.
        foreach (var exp in new[]{ SpeakerPairsExpander, EqualizerExpander, SourceSendsExpander, SessionExpander })
        {
            // When keep is null, all four close. Only open expanders are written, so closed ones
            // are left untouched.
            if (exp != null && !ReferenceEquals(exp, keep) && exp.IsExpanded)
                exp.IsExpanded = false;
        }
    }

    /// <summary>
    /// Returns early while the text block is absent. Otherwise _runtime must already be set,
    /// because it is dereferenced with the null-forgiving operator.
    /// </summary>
    private void RefreshPreflightReport()
    {
        if (PreflightMetricsText == null) return;
        PreflightMetricsText.Text = _runtime!.Diagnostics.PreflightReport;
    }

    /// <summary>
    /// Same rule as the preflight report: no text block means no read of the diagnostics.
    /// </summary>
    private void RefreshCalibrationReport()
    {
        if (CalibrationMetricsText == null) return;
        CalibrationMetricsText.Text = _runtime!.Diagnostics.CalibrationReport;
    }

    private void SafetyModeToggle_Click(object sender, RoutedEventArgs e)
    {
        // Only IsChecked == true counts as enabled, so an unchecked or indeterminate toggle
        // disables the limiter and watchdog.
        var enabled = SafetyModeToggle?.IsChecked == true;
        _runtime!.Diagnostics.SetSafetyEnabled(enabled, GetCurrentPresetSnapshot());
        UpdateSafetyButtonsState();
        UpdateTransportDiagnostics();
        if (!enabled)
        {
            DetailText.Text = "Safety limiter & watchdog disabled. Use with caution; a watchdog can trigger normalization/EQ-Off on risk.";
        }
    }

    // EQ Mode Toggle (per-channel vs simple)
    private void PerChannelEqModeToggle_Click(object sender, RoutedEventArgs e)
    {
        ApplyPerChannelEqMode(PerChannelEqModeToggle?.IsChecked == true);
        UpdateEqModeUi();
        SyncRuntimeControls();
        UpdateTransportDiagnostics();
    }

    /// <summary>
    /// Sets the runtime flag and forces the toggle to match, so calls from code leave the button,
    /// its colour and the engine in step. With clearOverrides false, the per-channel sliders and
    /// engine state are kept, but the edit buffers are still cleared.
    /// </summary>
    private void ApplyPerChannelEqMode(bool isEnabled, bool clearOverrides = true)
    {
        if (isEnabled)
        {
            _runtime!.Diagnostics.UsePerChannelEq = true;
            PerChannelEqModeToggle.IsChecked = true; // stelle Zustand sicher
            PerChannelEqModeToggle.Background = System.Windows.Media.Brushes.DodgerBlue;
            
            // Disable unified EQ controls (FrontPairCard)
            FrontPairEqControls?.SetValue(IsEnabledProperty, false);
            
            // Enable individual per-channel sections
            FrontLeftEqSection?.SetValue(IsEnabledProperty, true);
            FrontRightEqSection?.SetValue(IsEnabledProperty, true);
        }
        else
        {
            _runtime!.Diagnostics.UsePerChannelEq = false;
            PerChannelEqModeToggle.IsChecked = false; // stelle Zustand sicher
            PerChannelEqModeToggle.Background = System.Windows.Media.Brushes.LightGray;
            
            // Enable unified EQ controls (FrontPairCard)
            FrontPairEqControls?.SetValue(IsEnabledProperty, true);
            
            // Clear per-channel overrides so unified settings take effect
            if (clearOverrides && _runtime?.Engine != null)
            {
                // ch 1 and 2 become FrontLeft + 0 and FrontLeft + 1. This relies on FrontRight
                // directly following FrontLeft in TargetOutChannel.
                for (int ch = 1; ch <= 2; ch++)
                {
                    // Each front channel gets a fresh array of NumBands default filter states, so
                    // no per-band override survives.
                    _runtime.Engine.SetSpeakerEq(
                        AudioCapture.TargetOutChannel.FrontLeft + ch - 1,
                        new AudioCapture.SpeakerFilterState[AudioCapture.SpeakerEq.NumBands],
                        0,
                        _runtime.Engine.Channel1Eq<double>()
                    );
                }
                
                // Reset Channel-1 (FL) per-channel EQ controls to 0.0 dB
                sliderFrontLeftEq31.Value = 0.0;
                sliderFrontLeftEq62.Value = 0.0;
                sliderFrontLeftEq125.Value = 0.0;
                sliderFrontLeftEq250.Value = 0.0;
                sliderFrontLeftEq500.Value = 0.0;
                sliderFrontLeftEq1K.Value = 0.0;
                sliderFrontLeftEq2K.Value = 0.0;
                sliderFrontLeftEq4K.Value = 0.0;
                sliderFrontLeftEq8K.Value = 0.0;
                sliderFrontLeftEq16K.Value = 0.0;
                
                // Reset Channel-2 (FR) per-channel EQ controls to 0.0 dB
                sliderFrontRightEq31.Value = 0.0;
                sliderFrontRightEq62.Value = 0.0;
                sliderFrontRightEq125.Value = 0.0;
                sliderFrontRightEq250.Value = 0.0;
                sliderFrontRightEq500.Value = 0.0;
                sliderFrontRightEq1K.Value = 0.0;
                sliderFrontRightEq2K.Value = 0.0;
                sliderFrontRightEq4K.Value = 0.0;
                sliderFrontRightEq8K.Value = 0.0;
                sliderFrontRightEq16K.Value = 0.0;
                
                FrontLeftGainLabel.Text = "0.0 dB";
                FrontRightGainLabel.Text = "0.0 dB";
            }
            
            // Disable individual per-channel sections
            FrontLeftEqSection?.SetValue(IsEnabledProperty, false);
            FrontRightEqSection?.SetValue(IsEnabledProperty, false);
            
            // Clear per-channel EQ edit buffers
            _frontLeftEqEditBuffer.Clear();
            _frontRightEqEditBuffer.Clear();
        }
    }

    /// <summary>
    /// Moves the offset by steps × 0.32 × ScrollWheelLines. If ScrollWheelLines were 3, one step
    /// would be 0.96 units. Zero steps leaves the viewer untouched.
    /// </summary>
    private void ScrollSessionBy(int steps)
    {
        if (steps == 0) return;

        SessionScrollViewer.ScrollToVerticalOffset(
            SessionScrollViewer.VerticalOffset - (steps * 0.32 * ScrollWheelLines));
    }

    private void ScrollMainContentBy(int steps)
    {
        if (steps == 0) return;

        MainContentScrollViewer.ScrollToVerticalOffset(
            MainContentScrollViewer.VerticalOffset - (steps * 0.32 * ScrollWheelLines));
    }

    // Toggle: detaillierte Monitore ein-/ausblenden
    private void DetailedMonitorsToggle_Click(object sender, RoutedEventArgs e)
    {
        var expand = DetailedMonitorsToggle?.IsChecked == true;
        UpdateDiagnosticsMode();
        if (DetailedMonitorsContent != null)
            DetailedMonitorsContent.Visibility = expand ? Visibility.Visible : Visibility.Collapsed;
        if (expand)
        {
            // Bei Erweiterung sicherstellen, dass Session-Layout sichtbar ist
            SizeChanged -= MainWindow_SizeChangedForDetailedMonitors; // doppelte Registrierung vermeiden
            SizeChanged += MainWindow_SizeChangedForDetailedMonitors;
            ShowDetailedMonitors();
            RefreshStatus();
        }
        else
        {
            ApplyCompactMode(true);
        }
    }

    private void ApplyEmptyContourOnPresetImport()
    {
        // The guard is raised for the whole write and lowered in finally, so an exception cannot
        // leave it stuck. The empty dictionary passes no contour bands at all.
        _loudnessContourEqSyncGuard = true;
        try
        {
            HandleContourImportIntoUi(new Dictionary<int, double>());
        }
        finally
        {
            _loudnessContourEqSyncGuard = false;
        }
    }
}
