/*
 * Turns one LiveStats sample into the bars, value texts and clip lights of the speaker pair
 * monitors, and draws the radial gauges as pie slices. The bars use two scales: reduction meters
 * take 0..1 and level meters take 0..100, so each level is divided or multiplied to fit. Texts are
 * formatted with the German culture, so decimals show with a comma.
 */
using System.Buffers;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using AudioCapture;
using NAudio.CoreAudioApi;
using System.IO.Pipes;
using System.Collections.Concurrent;
using static AudioMapper.MeterScale;

namespace AudioMapper;

public partial class MainWindow
{
    /// <summary>
    /// Null stats set the input, pre-master and density displays to zero and return; the peak
    /// meters, clip lights and rear level meters keep their last values.
    /// </summary>
    private void UpdateSpeakerPairMonitors(LiveStats? stats)
    {
        // Each value goes to two meter-and-text pairs: the global one in the speaker pairs
        // expander and its copy on the front card.
        var inputTargetPairs = new[]
        {
            (InputTargetMeter, InputTargetValueText),
            (InputTargetCardMeter, InputTargetCardValueText)
        };
        var preMasterPairs = new[]
        {
            (PreMasterTargetMeter, PreMasterTargetValueText),
            (PreMasterCardMeter, PreMasterCardValueText)
        };

        if (stats == null)
        {
            foreach (var (meter, value) in inputTargetPairs)
            {
                meter.Value = 0;
                value.Text = "0";
            }
            foreach (var (meter, value) in preMasterPairs)
            {
                meter.Value = 0;
                value.Text = "0";
            }
            UpdateDensityMeter(0, 0, 0, 0, 0);
            return;
        }

        // Both levels are clamped to 0..MeterMaximum before the ratio below, so neither a negative
        // nor an oversized reading reaches the bars.
        var inputTargetLevel = Math.Clamp(ApproximateDeviceMeterFromRelative(stats.InputPeakAbs), 0, MeterMaximum);
        var preMasterLevel = Math.Clamp(stats.MasterMeter, 0, MeterMaximum);
        // Used only for the pre-master text: the input level scaled by the engine's master volume
        // and turned into a meter value. The bar shows the master meter itself.
        var preMasterValue = MeterValueFromLevel(_runtime!.Engine.MasterVolume * inputTargetLevel / MeterMaximum, MeterMaximum);
        // A ratio of pre-master to input; input 0 gives 0. Example: input 40 and master meter 60
        // give score 1.5, and 150 percent before clamping to MeterMaximum. A pre-master level below
        // the input shows as reduction: input 60 and master meter 40 give 20.
        var densityScore = inputTargetLevel <= 0 ? 0 : (preMasterLevel / inputTargetLevel);
        var densityReduction = inputTargetLevel <= 0 ? 0 : Math.Clamp(inputTargetLevel - preMasterLevel, 0, MeterMaximum);
        var densityScorePercent = Math.Clamp(densityScore * 100, 0, MeterMaximum);

        foreach (var (meter, value) in inputTargetPairs)
        {
            // Dividing by MeterMaximum brings the level into the 0..1 range of these reduction
            // meters.
            meter.Value = inputTargetLevel / MeterMaximum;
            value.Text = inputTargetLevel.ToString(new CultureInfo("de-DE"));
        }

        foreach (var (meter, value) in preMasterPairs)
        {
            meter.Value = preMasterLevel / MeterMaximum;
            value.Text = preMasterValue.ToString(new CultureInfo("de-DE"));
        }

        // The score and the reduction go in as clamped meter values; the three band losses come
        // from the stats unscaled.
        UpdateDensityMeter(densityScorePercent, densityReduction, stats.DensityLowLoss, stats.DensityMidLoss, stats.DensityHighLoss);

        // Peak meters take the 0..1 level as it is. The value text uses
        // MeterValueFromLevel with a 256 scale instead.
        FrontLeftPeakNormalizeMeter.Value = stats.PreNormalizationFrontLeftLevel;
        FrontLeftPeakNormalizeValueText.Text = MeterValueFromLevel(stats.PreNormalizationFrontLeftLevel, 256).ToString(new CultureInfo("de-DE"));
        // Any peak risk above zero switches the light, and a new brush is made on every sample.
        FrontLeftClipLight.Fill = new SolidColorBrush(stats.FrontLeftPeakRisk > 0
            ? Color.FromArgb(0xFF, 0xFF, 0x70, 0x7E)
            : Color.FromArgb(0xFF, 0x67, 0xD2, 0x76));
        FrontRightPeakNormalizeMeter.Value = stats.PreNormalizationFrontRightLevel;
        FrontRightPeakNormalizeValueText.Text = MeterValueFromLevel(stats.PreNormalizationFrontRightLevel, 256).ToString(new CultureInfo("de-DE"));
        FrontRightClipLight.Fill = new SolidColorBrush(stats.FrontRightPeakRisk > 0
            ? Color.FromArgb(0xFF, 0xFF, 0x70, 0x7E)
            : Color.FromArgb(0xFF, 0x67, 0xD2, 0x76));
        
        CenterPeakNormalizeMeter.Value =stats.PreNormalizationCenterLevel;
        CenterPeakNormalizeValueText.Text = MeterValueFromLevel(stats.PreNormalizationCenterLevel, 256).ToString(new CultureInfo("de-DE"));
        CenterClipLight.Fill = new SolidColorBrush(stats.CenterPeakRisk > 0
            ? Color.FromArgb(0xFF, 0xFF, 0x70, 0x7E)
            : Color.FromArgb(0xFF, 0x67, 0xD2, 0x76));
        LfePeakNormalizeMeter.Value = stats.PreNormalizationLfeLevel;
        LfePeakNormalizeValueText.Text = MeterValueFromLevel(stats.PreNormalizationLfeLevel, 256).ToString(new CultureInfo("de-DE"));
        LfeClipLight.Fill = new SolidColorBrush(stats.LfePeakRisk > 0
            ? Color.FromArgb(0xFF, 0xFF, 0x70, 0x7E)
            : Color.FromArgb(0xFF, 0x67, 0xD2, 0x76));
        
        RearLeftPeakNormalizeMeter.Value = stats.PreNormalizationRearLeftLevel;
        RearLeftPeakNormalizeValueText.Text = MeterValueFromLevel(stats.PreNormalizationRearLeftLevel, 256).ToString(new CultureInfo("de-DE"));
        RearLeftClipLight.Fill = new SolidColorBrush(stats.RearLeftPeakRisk > 0
            ? Color.FromArgb(0xFF, 0xFF, 0x70, 0x7E)
            : Color.FromArgb(0xFF, 0x67, 0xD2, 0x76));
        RearRightPeakNormalizeMeter.Value = stats.PreNormalizationRearRightLevel;
        RearRightPeakNormalizeValueText.Text = MeterValueFromLevel(stats.PreNormalizationRearRightLevel, 256).ToString(new CultureInfo("de-DE"));
        RearRightClipLight.Fill = new SolidColorBrush(stats.RearRightPeakRisk > 0
            ? Color.FromArgb(0xFF, 0xFF, 0x70, 0x7E)
            : Color.FromArgb(0xFF, 0x67, 0xD2, 0x76));
        
        SideLeftPeakNormalizeMeter.Value = stats.PreNormalizationSideLeftLevel;
        SideLeftPeakNormalizeValueText.Text = MeterValueFromLevel(stats.PreNormalizationSideLeftLevel, 256).ToString(new CultureInfo("de-DE"));
        SideLeftClipLight.Fill = new SolidColorBrush(stats.SideLeftPeakRisk > 0
            ? Color.FromArgb(0xFF, 0xFF, 0x70, 0x7E)
            : Color.FromArgb(0xFF, 0x67, 0xD2, 0x76));
        SideRightPeakNormalizeMeter.Value = stats.PreNormalizationSideRightLevel;
        SideRightPeakNormalizeValueText.Text = MeterValueFromLevel(stats.PreNormalizationSideRightLevel, 256).ToString(new CultureInfo("de-DE"));
        SideRightClipLight.Fill = new SolidColorBrush(stats.SideRightPeakRisk > 0
            ? Color.FromArgb(0xFF, 0xFF, 0x70, 0x7E)
            : Color.FromArgb(0xFF, 0x67, 0xD2, 0x76));

        // Level meters run from 0 to 100, so a rear level of 0.42 shows as 42; only the rear
        // pair's level bars are set here.
        RearLeftLevelMeter.Value = stats.RearLeftLevel * 100;
        RearRightLevelMeter.Value = stats.RearRightLevel * 100;
    }

    /// <summary>
    /// Draws a pie slice for meterValue on the 120 by 100 gauge canvas, centred at 60,50. Angles
    /// are in degrees with y pointing down, so the slice grows clockwise on screen. Hidden paths
    /// are skipped.
    /// </summary>
    private void UpdateRadialMeter(System.Windows.Shapes.Path path, double meterValue, double startAngle, double endAngle, double radius)
    {
        if (path.Visibility != Visibility.Visible) return;
        var value = Math.Clamp(meterValue, 0, 100) / 100;
        // For start 180, end 360 and value 50, the fraction is 0.5 and the angle is 270, the point
        // straight above the centre.
        var angle = startAngle + (endAngle - startAngle) * value;

        double s = startAngle * Math.PI / 180, e = angle * Math.PI / 180;
        // The path moves to the centre, draws a line out to the start angle, arcs to the end angle
        // and closes; the large-arc flag is 1 only for sweeps over 180 degrees. In the example the
        // arc runs from (60-r,50) to (60,50-r), a 90-degree sweep with flag 0. Invariant
        // formatting keeps the dot as decimal separator, as the geometry parser needs.
        path.Data = Geometry.Parse(FormattableString.Invariant($"M 60,50 L {60+radius*Math.Cos(s):F2},{50+radius*Math.Sin(s):F2} A {radius},{radius} 0 {(angle-startAngle>180?1:0)} 1 {60+radius*Math.Cos(e):F2},{50+radius*Math.Sin(e):F2} Z"));
    }
}
