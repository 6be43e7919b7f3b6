/*
 * Updates the window's level meters, processing-activity bars, value texts, radial arcs and clip
 * lights once per tick. It either copies live readings from mixedWaveProvider or, when that is
 * null, fades whatever the displays last showed. With a provider, its readings are written to the
 * displays and then DecayMeterState is called, so the order is read first, decay second. Without
 * one, the displays are multiplied down: 0.85 for the level meters and 0.82 for the detailed set.
 * Two visibility flags gate the work. In the fade path, the radial, text and clip-light values are
 * read back from the bars it has just decayed.
 */
using System;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using WinForms = System.Windows.Forms;
using Rectangle = System.Windows.Shapes.Rectangle;
using WpfPoint = System.Windows.Point;

namespace AudioMapper
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Tick handler with two exclusive paths, live readings or fading. Displays whose
        /// visibility flag is off are not written in either path, so they keep their last value
        /// until shown again. The fade then starts from that value.
        /// </summary>
        private void LevelDecayTimer_Tick(object sender, EventArgs e)
        {
            // The input meter is the only display lowered on every tick, whichever path follows.
            // This handler only ever lowers it: 1.0 becomes 0.85, 0.7225, 0.614 and then about
            // 0.52 after four ticks.
            InputLevelMeter.Value *= 0.85;

            // Both flags are read once, so every branch below sees the same answer during this
            // tick.
            bool showSpeakerMeters = AreSpeakerMetersVisible;
            // The detailed monitors need the speaker meters as well. With detailed monitors
            // enabled but speaker meters hidden, this is false and none of the detailed displays
            // move.
            bool showDetailedMonitors = AreDetailedMonitorsEnabled && showSpeakerMeters;

            // The two reports follow the running chain while their panel is shown.
            if (DetailedMonitorsContent.Visibility == Visibility.Visible)
            {
                // Runs before the provider check, so the reports refresh on every tick while their
                // panel is open, whether or not a provider exists.
                RefreshStatus();
            }

            // A non-null provider means live readings replace the displays outright, with no
            // blending with previous values. When a provider appears after a fade, the meters jump
            // straight to the new readings.
            if (mixedWaveProvider != null)
            {
                // The output meter takes the peak as-is. Any fall-off here comes from the
                // provider's own DecayMeterState below, not from multiplying the meter.
                OutputLevelMeter.Value = mixedWaveProvider.LastOutputPeak;

                if (showSpeakerMeters)
                {
                    // ChannelPeaks is read as eight channels in the order front left, front right,
                    // center, LFE, rear left, rear right, side left, side right. The same index
                    // order is used below for OutputCompressorReduction and
                    // ChannelPeakNormalizationActivity.
                    FrontLeftLevelMeter.Value = mixedWaveProvider.ChannelPeaks[0];
                    FrontRightLevelMeter.Value = mixedWaveProvider.ChannelPeaks[1];
                    CenterLevelMeter.Value = mixedWaveProvider.ChannelPeaks[2];
                    LfeLevelMeter.Value = mixedWaveProvider.ChannelPeaks[3];
                    RearLeftLevelMeter.Value = mixedWaveProvider.ChannelPeaks[4];
                    RearRightLevelMeter.Value = mixedWaveProvider.ChannelPeaks[5];
                    SideLeftLevelMeter.Value = mixedWaveProvider.ChannelPeaks[6];
                    SideRightLevelMeter.Value = mixedWaveProvider.ChannelPeaks[7];
                }

                // Everything in this block also has a fade counterpart below. Adding a display
                // here without adding it to the fade path leaves it frozen when the provider goes
                // away.
                if (showDetailedMonitors)
                {
                    // The pair monitors draw first: on the displays both write, the readings below
                    // win, on the same scale the fade path formats.
                    UpdateSpeakerPairMonitors(mixedWaveProvider.GetLiveStats());
                    // The input and pre-master activity values feed three displays each: these
                    // bars, the card meters further down, and the four radial meters per section.
                    InputTargetMeter.Value = mixedWaveProvider.InputNormalizationActivity;
                    PreMasterTargetMeter.Value = mixedWaveProvider.PreMasterNormalizationActivity;
                    // The density score has only this bar and its text. It is not shown on a card
                    // or a radial arc.
                    DensityScoreMeter.Value = mixedWaveProvider.DensityScore;
                    DensityReductionMeter.Value = mixedWaveProvider.DensityReduction;
                    LowBandDensityMeter.Value = mixedWaveProvider.LowBandDensityReduction;
                    MidBandDensityMeter.Value = mixedWaveProvider.MidBandDensityReduction;
                    HighBandDensityMeter.Value = mixedWaveProvider.HighBandDensityReduction;
                    // PairNormalizerReduction has four entries, indexed front, center/LFE, rear
                    // and side.
                    FrontPairNormalizerMeter.Value = mixedWaveProvider.PairNormalizerReduction[0];
                    CenterLfePairNormalizerMeter.Value = mixedWaveProvider.PairNormalizerReduction[1];
                    RearPairNormalizerMeter.Value = mixedWaveProvider.PairNormalizerReduction[2];
                    SidePairNormalizerMeter.Value = mixedWaveProvider.PairNormalizerReduction[3];
                    // The single final-protection bar shows MaxOutputCompressorReduction. The
                    // eight per-channel guard bars that follow take OutputCompressorReduction by
                    // channel index.
                    FinalProtectionMeter.Value = mixedWaveProvider.MaxOutputCompressorReduction;
                    FinalGuardFrontLeftMeter.Value = mixedWaveProvider.OutputCompressorReduction[0];
                    FinalGuardFrontRightMeter.Value = mixedWaveProvider.OutputCompressorReduction[1];
                    FinalGuardCenterMeter.Value = mixedWaveProvider.OutputCompressorReduction[2];
                    FinalGuardLfeMeter.Value = mixedWaveProvider.OutputCompressorReduction[3];
                    FinalGuardRearLeftMeter.Value = mixedWaveProvider.OutputCompressorReduction[4];
                    FinalGuardRearRightMeter.Value = mixedWaveProvider.OutputCompressorReduction[5];
                    FinalGuardSideLeftMeter.Value = mixedWaveProvider.OutputCompressorReduction[6];
                    FinalGuardSideRightMeter.Value = mixedWaveProvider.OutputCompressorReduction[7];
                    // The card meters are filled with the same values that the radial meters and
                    // band arcs receive below. With no provider, the fade path reads the radial
                    // and arc values back from these cards, so each arc continues smoothly from
                    // its last live reading.
                    InputTargetCardMeter.Value = mixedWaveProvider.InputNormalizationActivity;
                    PreMasterCardMeter.Value = mixedWaveProvider.PreMasterNormalizationActivity;
                    DensityCardMeter.Value = mixedWaveProvider.DensityReduction;
                    LowBandCardMeter.Value = mixedWaveProvider.LowBandDensityReduction;
                    MidBandCardMeter.Value = mixedWaveProvider.MidBandDensityReduction;
                    HighBandCardMeter.Value = mixedWaveProvider.HighBandDensityReduction;
                    // Per-channel peak normalization activity, indexed in the same channel order
                    // as ChannelPeaks.
                    FrontLeftPeakNormalizeMeter.Value = mixedWaveProvider.ChannelPeakNormalizationActivity[0];
                    FrontRightPeakNormalizeMeter.Value = mixedWaveProvider.ChannelPeakNormalizationActivity[1];
                    CenterPeakNormalizeMeter.Value = mixedWaveProvider.ChannelPeakNormalizationActivity[2];
                    LfePeakNormalizeMeter.Value = mixedWaveProvider.ChannelPeakNormalizationActivity[3];
                    RearLeftPeakNormalizeMeter.Value = mixedWaveProvider.ChannelPeakNormalizationActivity[4];
                    RearRightPeakNormalizeMeter.Value = mixedWaveProvider.ChannelPeakNormalizationActivity[5];
                    SideLeftPeakNormalizeMeter.Value = mixedWaveProvider.ChannelPeakNormalizationActivity[6];
                    SideRightPeakNormalizeMeter.Value = mixedWaveProvider.ChannelPeakNormalizationActivity[7];

                    // Each text is formatted from the provider value rather than from its bar. On
                    // the live path the text and bar therefore show the same number on this tick.
                    InputTargetValueText.Text = FormatReductionValue(mixedWaveProvider.InputNormalizationActivity);
                    PreMasterTargetValueText.Text = FormatReductionValue(mixedWaveProvider.PreMasterNormalizationActivity);
                    DensityScoreValueText.Text = FormatReductionValue(mixedWaveProvider.DensityScore);
                    DensityReductionValueText.Text = FormatReductionValue(mixedWaveProvider.DensityReduction);
                    FrontPairNormalizerValueText.Text = FormatReductionValue(mixedWaveProvider.PairNormalizerReduction[0]);
                    CenterLfePairNormalizerValueText.Text = FormatReductionValue(mixedWaveProvider.PairNormalizerReduction[1]);
                    RearPairNormalizerValueText.Text = FormatReductionValue(mixedWaveProvider.PairNormalizerReduction[2]);
                    SidePairNormalizerValueText.Text = FormatReductionValue(mixedWaveProvider.PairNormalizerReduction[3]);
                    FinalProtectionValueText.Text = FormatReductionValue(mixedWaveProvider.MaxOutputCompressorReduction);
                    FinalGuardFrontLeftValueText.Text = FormatReductionValue(mixedWaveProvider.OutputCompressorReduction[0]);
                    FinalGuardFrontRightValueText.Text = FormatReductionValue(mixedWaveProvider.OutputCompressorReduction[1]);
                    FinalGuardCenterValueText.Text = FormatReductionValue(mixedWaveProvider.OutputCompressorReduction[2]);
                    FinalGuardLfeValueText.Text = FormatReductionValue(mixedWaveProvider.OutputCompressorReduction[3]);
                    FinalGuardRearLeftValueText.Text = FormatReductionValue(mixedWaveProvider.OutputCompressorReduction[4]);
                    FinalGuardRearRightValueText.Text = FormatReductionValue(mixedWaveProvider.OutputCompressorReduction[5]);
                    FinalGuardSideLeftValueText.Text = FormatReductionValue(mixedWaveProvider.OutputCompressorReduction[6]);
                    FinalGuardSideRightValueText.Text = FormatReductionValue(mixedWaveProvider.OutputCompressorReduction[7]);
                    InputTargetCardValueText.Text = FormatReductionValue(mixedWaveProvider.InputNormalizationActivity);
                    PreMasterCardValueText.Text = FormatReductionValue(mixedWaveProvider.PreMasterNormalizationActivity);
                    DensityCardValueText.Text = FormatReductionValue(mixedWaveProvider.DensityReduction);
                    // The front, center, rear and side sections each receive the same three radial
                    // values and three band arcs. Only the target elements differ, so every
                    // section shows identical readings.
                    SetRadialMeter(
                        FrontInputRadialArc,
                        FrontInputRadialValueText,
                        mixedWaveProvider.InputNormalizationActivity);
                    SetRadialMeter(
                        FrontPreMasterRadialArc,
                        FrontPreMasterRadialValueText,
                        mixedWaveProvider.PreMasterNormalizationActivity);
                    SetRadialMeter(
                        FrontDensityRadialArc,
                        FrontDensityRadialValueText,
                        mixedWaveProvider.DensityReduction);
                    // The low, mid and high band arcs always take 26, 21 and 16 in that order. The
                    // fade path and ResetDetailedMeters pass the same numbers, so a change here has
                    // to be made in all twelve places.
                    SetRadialArc(
                        FrontDensityLowArc,
                        mixedWaveProvider.LowBandDensityReduction,
                        26d);
                    SetRadialArc(
                        FrontDensityMidArc,
                        mixedWaveProvider.MidBandDensityReduction,
                        21d);
                    SetRadialArc(
                        FrontDensityHighArc,
                        mixedWaveProvider.HighBandDensityReduction,
                        16d);
                    // The center section repeats the front section's six calls exactly, with the
                    // same values and arc numbers.
                    SetRadialMeter(
                        CenterInputRadialArc,
                        CenterInputRadialValueText,
                        mixedWaveProvider.InputNormalizationActivity);
                    SetRadialMeter(
                        CenterPreMasterRadialArc,
                        CenterPreMasterRadialValueText,
                        mixedWaveProvider.PreMasterNormalizationActivity);
                    SetRadialMeter(
                        CenterDensityRadialArc,
                        CenterDensityRadialValueText,
                        mixedWaveProvider.DensityReduction);
                    SetRadialArc(
                        CenterDensityLowArc,
                        mixedWaveProvider.LowBandDensityReduction,
                        26d);
                    SetRadialArc(
                        CenterDensityMidArc,
                        mixedWaveProvider.MidBandDensityReduction,
                        21d);
                    SetRadialArc(
                        CenterDensityHighArc,
                        mixedWaveProvider.HighBandDensityReduction,
                        16d);
                    // The rear section repeats the same six calls.
                    SetRadialMeter(
                        RearInputRadialArc,
                        RearInputRadialValueText,
                        mixedWaveProvider.InputNormalizationActivity);
                    SetRadialMeter(
                        RearPreMasterRadialArc,
                        RearPreMasterRadialValueText,
                        mixedWaveProvider.PreMasterNormalizationActivity);
                    SetRadialMeter(
                        RearDensityRadialArc,
                        RearDensityRadialValueText,
                        mixedWaveProvider.DensityReduction);
                    SetRadialArc(
                        RearDensityLowArc,
                        mixedWaveProvider.LowBandDensityReduction,
                        26d);
                    SetRadialArc(
                        RearDensityMidArc,
                        mixedWaveProvider.MidBandDensityReduction,
                        21d);
                    SetRadialArc(
                        RearDensityHighArc,
                        mixedWaveProvider.HighBandDensityReduction,
                        16d);
                    // The side section repeats the same six calls, completing the four sections.
                    SetRadialMeter(
                        SideInputRadialArc,
                        SideInputRadialValueText,
                        mixedWaveProvider.InputNormalizationActivity);
                    SetRadialMeter(
                        SidePreMasterRadialArc,
                        SidePreMasterRadialValueText,
                        mixedWaveProvider.PreMasterNormalizationActivity);
                    SetRadialMeter(
                        SideDensityRadialArc,
                        SideDensityRadialValueText,
                        mixedWaveProvider.DensityReduction);
                    SetRadialArc(
                        SideDensityLowArc,
                        mixedWaveProvider.LowBandDensityReduction,
                        26d);
                    SetRadialArc(
                        SideDensityMidArc,
                        mixedWaveProvider.MidBandDensityReduction,
                        21d);
                    SetRadialArc(
                        SideDensityHighArc,
                        mixedWaveProvider.HighBandDensityReduction,
                        16d);

                    // The per-channel peak normalization texts follow the same provider values as
                    // their bars set above.
                    FrontLeftPeakNormalizeValueText.Text = FormatReductionValue(mixedWaveProvider.ChannelPeakNormalizationActivity[0]);
                    FrontRightPeakNormalizeValueText.Text = FormatReductionValue(mixedWaveProvider.ChannelPeakNormalizationActivity[1]);
                    CenterPeakNormalizeValueText.Text = FormatReductionValue(mixedWaveProvider.ChannelPeakNormalizationActivity[2]);
                    LfePeakNormalizeValueText.Text = FormatReductionValue(mixedWaveProvider.ChannelPeakNormalizationActivity[3]);
                    RearLeftPeakNormalizeValueText.Text = FormatReductionValue(mixedWaveProvider.ChannelPeakNormalizationActivity[4]);
                    RearRightPeakNormalizeValueText.Text = FormatReductionValue(mixedWaveProvider.ChannelPeakNormalizationActivity[5]);
                    SideLeftPeakNormalizeValueText.Text = FormatReductionValue(mixedWaveProvider.ChannelPeakNormalizationActivity[6]);
                    SideRightPeakNormalizeValueText.Text = FormatReductionValue(mixedWaveProvider.ChannelPeakNormalizationActivity[7]);

                    // Each clip light is driven by that channel's output compressor reduction, the
                    // same value shown on its final-guard bar and text.
                    SetClipLight(FrontLeftClipLight, mixedWaveProvider.OutputCompressorReduction[0]);
                    SetClipLight(FrontRightClipLight, mixedWaveProvider.OutputCompressorReduction[1]);
                    SetClipLight(CenterClipLight, mixedWaveProvider.OutputCompressorReduction[2]);
                    SetClipLight(LfeClipLight, mixedWaveProvider.OutputCompressorReduction[3]);
                    SetClipLight(RearLeftClipLight, mixedWaveProvider.OutputCompressorReduction[4]);
                    SetClipLight(RearRightClipLight, mixedWaveProvider.OutputCompressorReduction[5]);
                    SetClipLight(SideLeftClipLight, mixedWaveProvider.OutputCompressorReduction[6]);
                    SetClipLight(SideRightClipLight, mixedWaveProvider.OutputCompressorReduction[7]);
                }

                // Called only after every reading for this tick has been copied, so the displays
                // show the provider's values as they stood before this call. The provider's own
                // factor is 0.78, separate from the 0.85 and 0.82 used when no provider exists.
                mixedWaveProvider.DecayMeterState(0.78f);
                // Returning here keeps the fade path below from also multiplying the values that
                // were just written. Without it, live readings would be shrunk by 0.85 or 0.82 on
                // the same tick they arrive.
                return;
            }

            // No provider, so the displays fade from their current values. The output meter
            // follows the input meter's 0.85 factor: 0.6 becomes 0.51, then about 0.43.
            OutputLevelMeter.Value *= 0.85;

            if (showSpeakerMeters)
            {
                // The speaker meters fade at the same 0.85 rate, but only while shown. Hidden
                // meters hold their value and resume fading from it when shown again.
                FrontLeftLevelMeter.Value *= 0.85;
                FrontRightLevelMeter.Value *= 0.85;
                CenterLevelMeter.Value *= 0.85;
                LfeLevelMeter.Value *= 0.85;
                RearLeftLevelMeter.Value *= 0.85;
                RearRightLevelMeter.Value *= 0.85;
                SideLeftLevelMeter.Value *= 0.85;
                SideRightLevelMeter.Value *= 0.85;
            }

            // The fade path mirrors every display the live branch writes. Here the bars themselves
            // act as the stored state, since nothing else holds the last readings.
            if (showDetailedMonitors)
            {
                // The detailed set fades faster at 0.82: a bar at 10 reads 8.2, then 6.72, 5.51,
                // and about 4.52 after four ticks.
                InputTargetMeter.Value *= 0.82;
                PreMasterTargetMeter.Value *= 0.82;
                DensityScoreMeter.Value *= 0.82;
                DensityReductionMeter.Value *= 0.82;
                LowBandDensityMeter.Value *= 0.82;
                MidBandDensityMeter.Value *= 0.82;
                HighBandDensityMeter.Value *= 0.82;
                FrontPairNormalizerMeter.Value *= 0.82;
                CenterLfePairNormalizerMeter.Value *= 0.82;
                RearPairNormalizerMeter.Value *= 0.82;
                SidePairNormalizerMeter.Value *= 0.82;
                FinalProtectionMeter.Value *= 0.82;
                FinalGuardFrontLeftMeter.Value *= 0.82;
                FinalGuardFrontRightMeter.Value *= 0.82;
                FinalGuardCenterMeter.Value *= 0.82;
                FinalGuardLfeMeter.Value *= 0.82;
                FinalGuardRearLeftMeter.Value *= 0.82;
                FinalGuardRearRightMeter.Value *= 0.82;
                FinalGuardSideLeftMeter.Value *= 0.82;
                FinalGuardSideRightMeter.Value *= 0.82;
                InputTargetCardMeter.Value *= 0.82;
                PreMasterCardMeter.Value *= 0.82;
                DensityCardMeter.Value *= 0.82;
                LowBandCardMeter.Value *= 0.82;
                MidBandCardMeter.Value *= 0.82;
                HighBandCardMeter.Value *= 0.82;
                FrontLeftPeakNormalizeMeter.Value *= 0.82;
                FrontRightPeakNormalizeMeter.Value *= 0.82;
                CenterPeakNormalizeMeter.Value *= 0.82;
                LfePeakNormalizeMeter.Value *= 0.82;
                RearLeftPeakNormalizeMeter.Value *= 0.82;
                RearRightPeakNormalizeMeter.Value *= 0.82;
                SideLeftPeakNormalizeMeter.Value *= 0.82;
                SideRightPeakNormalizeMeter.Value *= 0.82;

                // The texts are formatted from the bars after those were decayed. Doing this after
                // the multiplications keeps each text equal to what its bar now shows.
                InputTargetValueText.Text = FormatReductionValue(InputTargetMeter.Value);
                PreMasterTargetValueText.Text = FormatReductionValue(PreMasterTargetMeter.Value);
                // The density score text follows its own bar, since it has no card meter to read
                // from.
                DensityScoreValueText.Text = FormatReductionValue(DensityScoreMeter.Value);
                DensityReductionValueText.Text = FormatReductionValue(DensityReductionMeter.Value);
                FrontPairNormalizerValueText.Text = FormatReductionValue(FrontPairNormalizerMeter.Value);
                CenterLfePairNormalizerValueText.Text = FormatReductionValue(CenterLfePairNormalizerMeter.Value);
                RearPairNormalizerValueText.Text = FormatReductionValue(RearPairNormalizerMeter.Value);
                SidePairNormalizerValueText.Text = FormatReductionValue(SidePairNormalizerMeter.Value);
                FinalProtectionValueText.Text = FormatReductionValue(FinalProtectionMeter.Value);
                FinalGuardFrontLeftValueText.Text = FormatReductionValue(FinalGuardFrontLeftMeter.Value);
                FinalGuardFrontRightValueText.Text = FormatReductionValue(FinalGuardFrontRightMeter.Value);
                FinalGuardCenterValueText.Text = FormatReductionValue(FinalGuardCenterMeter.Value);
                FinalGuardLfeValueText.Text = FormatReductionValue(FinalGuardLfeMeter.Value);
                FinalGuardRearLeftValueText.Text = FormatReductionValue(FinalGuardRearLeftMeter.Value);
                FinalGuardRearRightValueText.Text = FormatReductionValue(FinalGuardRearRightMeter.Value);
                FinalGuardSideLeftValueText.Text = FormatReductionValue(FinalGuardSideLeftMeter.Value);
                FinalGuardSideRightValueText.Text = FormatReductionValue(FinalGuardSideRightMeter.Value);
                InputTargetCardValueText.Text = FormatReductionValue(InputTargetCardMeter.Value);
                PreMasterCardValueText.Text = FormatReductionValue(PreMasterCardMeter.Value);
                DensityCardValueText.Text = FormatReductionValue(DensityCardMeter.Value);
                // The radial meters and band arcs read the card meters just decayed, not the pair
                // or main bars. The arcs keep their fixed 26, 21 and 16, so only their values
                // shrink.
                SetRadialMeter(
                    FrontInputRadialArc,
                    FrontInputRadialValueText,
                    InputTargetCardMeter.Value);
                SetRadialMeter(
                    FrontPreMasterRadialArc,
                    FrontPreMasterRadialValueText,
                    PreMasterCardMeter.Value);
                SetRadialMeter(
                    FrontDensityRadialArc,
                    FrontDensityRadialValueText,
                    DensityCardMeter.Value);
                SetRadialArc(
                    FrontDensityLowArc,
                    LowBandCardMeter.Value,
                    26d);
                SetRadialArc(
                    FrontDensityMidArc,
                    MidBandCardMeter.Value,
                    21d);
                SetRadialArc(
                    FrontDensityHighArc,
                    HighBandCardMeter.Value,
                    16d);
                // The center section reuses the same three card values and band arcs as the front
                // section.
                SetRadialMeter(
                    CenterInputRadialArc,
                    CenterInputRadialValueText,
                    InputTargetCardMeter.Value);
                SetRadialMeter(
                    CenterPreMasterRadialArc,
                    CenterPreMasterRadialValueText,
                    PreMasterCardMeter.Value);
                SetRadialMeter(
                    CenterDensityRadialArc,
                    CenterDensityRadialValueText,
                    DensityCardMeter.Value);
                SetRadialArc(
                    CenterDensityLowArc,
                    LowBandCardMeter.Value,
                    26d);
                SetRadialArc(
                    CenterDensityMidArc,
                    MidBandCardMeter.Value,
                    21d);
                SetRadialArc(
                    CenterDensityHighArc,
                    HighBandCardMeter.Value,
                    16d);
                // The rear section reuses the same card values.
                SetRadialMeter(
                    RearInputRadialArc,
                    RearInputRadialValueText,
                    InputTargetCardMeter.Value);
                SetRadialMeter(
                    RearPreMasterRadialArc,
                    RearPreMasterRadialValueText,
                    PreMasterCardMeter.Value);
                SetRadialMeter(
                    RearDensityRadialArc,
                    RearDensityRadialValueText,
                    DensityCardMeter.Value);
                SetRadialArc(
                    RearDensityLowArc,
                    LowBandCardMeter.Value,
                    26d);
                SetRadialArc(
                    RearDensityMidArc,
                    MidBandCardMeter.Value,
                    21d);
                SetRadialArc(
                    RearDensityHighArc,
                    HighBandCardMeter.Value,
                    16d);
                // The side section reuses the same card values.
                SetRadialMeter(
                    SideInputRadialArc,
                    SideInputRadialValueText,
                    InputTargetCardMeter.Value);
                SetRadialMeter(
                    SidePreMasterRadialArc,
                    SidePreMasterRadialValueText,
                    PreMasterCardMeter.Value);
                SetRadialMeter(
                    SideDensityRadialArc,
                    SideDensityRadialValueText,
                    DensityCardMeter.Value);
                SetRadialArc(
                    SideDensityLowArc,
                    LowBandCardMeter.Value,
                    26d);
                SetRadialArc(
                    SideDensityMidArc,
                    MidBandCardMeter.Value,
                    21d);
                SetRadialArc(
                    SideDensityHighArc,
                    HighBandCardMeter.Value,
                    16d);
                // Each peak normalization text is reformatted from its own decayed bar, so the
                // eight channels fade independently from their last live values.
                FrontLeftPeakNormalizeValueText.Text = FormatReductionValue(
                    FrontLeftPeakNormalizeMeter.Value);
                FrontRightPeakNormalizeValueText.Text = FormatReductionValue(
                    FrontRightPeakNormalizeMeter.Value);
                CenterPeakNormalizeValueText.Text = FormatReductionValue(CenterPeakNormalizeMeter.Value);
                LfePeakNormalizeValueText.Text = FormatReductionValue(LfePeakNormalizeMeter.Value);
                RearLeftPeakNormalizeValueText.Text = FormatReductionValue(
                    RearLeftPeakNormalizeMeter.Value);
                RearRightPeakNormalizeValueText.Text = FormatReductionValue(
                    RearRightPeakNormalizeMeter.Value);
                SideLeftPeakNormalizeValueText.Text = FormatReductionValue(
                    SideLeftPeakNormalizeMeter.Value);
                SideRightPeakNormalizeValueText.Text = FormatReductionValue(
                    SideRightPeakNormalizeMeter.Value);
                // In the fade path the clip lights follow the decayed final-guard bars, which held
                // OutputCompressorReduction on the live path. Each light therefore dims along with
                // its channel's guard reading rather than switching off at once.
                SetClipLight(FrontLeftClipLight, FinalGuardFrontLeftMeter.Value);
                SetClipLight(FrontRightClipLight, FinalGuardFrontRightMeter.Value);
                SetClipLight(CenterClipLight, FinalGuardCenterMeter.Value);
                SetClipLight(LfeClipLight, FinalGuardLfeMeter.Value);
                SetClipLight(RearLeftClipLight, FinalGuardRearLeftMeter.Value);
                SetClipLight(RearRightClipLight, FinalGuardRearRightMeter.Value);
                SetClipLight(SideLeftClipLight, FinalGuardSideLeftMeter.Value);
                SetClipLight(SideRightClipLight, FinalGuardSideRightMeter.Value);
            }
        }
    }
}
