/*
 * Builds the whole main window in code rather than in markup. Each control is a field, created
 * with its size, range or starting value by the small static factories at the end, so the other
 * partial files of MainWindow read and write the controls directly. InitializeComponent first
 * attaches every event handler and then nests the controls into rows and columns of StackPanels.
 * It docks the header at the top and the sidebar at the left of a DockPanel, gives the rest to the
 * main content, and lays the latency overlay over everything in a Grid. A WPF element can have
 * only one parent, so each field may be added to the tree just once, and InitializeComponent must
 * run only once per window.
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
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using AudioCapture;
using NAudio.CoreAudioApi;
using System.IO.Pipes;
using System.Collections.Concurrent;

namespace AudioMapper;

public partial class MainWindow : Window
{
    /// <summary>
    /// These controls are created in code. InitializeComponent attaches their handlers and places
    /// each one exactly once into the window's tree.
    /// </summary>
    internal Button StartMapping = new() { Content = "Start" };
    internal Button StopMapping = new() { Content = "Stop" };
    internal Button OpenWalkthroughButton = new() { Content = "Guide" };
    /// <summary>
    /// StatusText and DetailText are the two status lines that most handlers write to: StatusText
    /// takes a short result such as a preset name, and DetailText a longer explanation, which is
    /// why it wraps.
    /// </summary>
    internal TextBlock StatusText = new();
    internal TextBlock DetailText = new() { TextWrapping = TextWrapping.Wrap };
    internal TextBlock DspChainText = new();
    /// <summary>
    /// Both header level meters come from CreateMeter with its default maximum of 100, unlike the
    /// reduction meters further down, whose maximum is 1.
    /// </summary>
    internal ProgressBar InputLevelMeter = CreateMeter();
    internal ProgressBar OutputLevelMeter = CreateMeter();
    internal TextBlock MasterVolumeValueText = new();
    /// <summary>
    /// Master volume runs from 0 to 100, the output endpoint's volume in percent.
    /// </summary>
    internal Slider sliderMasterVolume = CreateSlider(0, 100);

    /// <summary>
    /// One of the four expanders of the accordion: InitializeComponent attaches
    /// AccordionExpander_Expanded to the Session, Source sends, Speaker pairs and Equalizer
    /// expanders, and CollapseAllAccordionsExcept closes the others of the same four.
    /// </summary>
    internal Expander SessionExpander = new() { Header = "Sessions" };
    /// <summary>
    /// The session list scrolls inside this viewer, capped at 240 units high, so a long list does
    /// not push the rest of the sidebar down; its PreviewMouseWheel handler and ScrollSessionBy
    /// move it.
    /// </summary>
    internal ScrollViewer SessionScrollViewer = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 240 };
    internal TextBlock SelectedSourceText = new();
    internal TextBlock SelectedOutputText = new();
    internal TextBlock DeviceProfileText = new();
    /// <summary>
    /// RefreshPresetCollection replaces its ItemsSource with the rebuilt catalog each time it runs,
    /// and its SelectionChanged goes to PresetComboBox_SelectionChanged.
    /// </summary>
    internal ComboBox PresetComboBox = new() { Width = 200 };
    /// <summary>
    /// Holds the name that SaveNamedPreset_Click sanitizes and saves under; the export dialog also
    /// takes it as the default file name.
    /// </summary>
    internal TextBox PresetNameTextBox = new() { Width = 200 };
    /// <summary>
    /// Enabled only while a preset is selected; LoadSelectedNamedPreset and RefreshPresetCollection
    /// set its state.
    /// </summary>
    internal Button DeletePresetButton = new() { Content = "Delete" };
    /// <summary>
    /// Read-only: the current settings as an exported preset file holds them.
    /// </summary>
    internal TextBox PresetJsonPreview = new() { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 160, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

    /// <summary>
    /// All six layout buttons share SpeakerLayoutAction_Click, which picks the action by the
    /// clicked button's reference, so a new button also needs its own entry in that handler's map.
    /// </summary>
    internal Button AddSpeakerLayoutButton = new() { Content = "Add" };
    internal Button RenameSpeakerLayoutButton = new() { Content = "Rename" };
    internal Button ModifySpeakerLayoutButton = new() { Content = "Edit" };
    internal Button DeleteSpeakerLayoutButton = new() { Content = "Delete" };
    internal Button ExportSpeakerLayoutButton = new() { Content = "Export" };
    internal Button ImportSpeakerLayoutButton = new() { Content = "Import" };

    /// <summary>
    /// The eight activation boxes raise SpeakerActivationCheckBox_Changed on both Checked and
    /// Unchecked, so a change in either direction rewrites the selected layout's active speakers.
    /// </summary>
    internal CheckBox SpeakerFrontLeftCheckBox = new() { Content = "FL" };
    internal CheckBox SpeakerFrontRightCheckBox = new() { Content = "FR" };
    internal CheckBox SpeakerCenterCheckBox = new() { Content = "C" };
    internal CheckBox SpeakerLfeCheckBox = new() { Content = "LFE" };
    internal CheckBox SpeakerRearLeftCheckBox = new() { Content = "RL" };
    internal CheckBox SpeakerRearRightCheckBox = new() { Content = "RR" };
    internal CheckBox SpeakerSideLeftCheckBox = new() { Content = "SL" };
    internal CheckBox SpeakerSideRightCheckBox = new() { Content = "SR" };
    internal TextBlock SpeakerLayoutSelectionText = new();
    internal TextBlock SpeakerLayoutDeviceHintText = new() { TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// The test buttons all share SpeakerTestButton_Click, so that handler learns the speaker only
    /// from the sender.
    /// </summary>
    internal Button SpeakerTestFrontLeftButton = new() { Content = "FL" };
    internal Button SpeakerTestFrontRightButton = new() { Content = "FR" };
    internal Button SpeakerTestCenterButton = new() { Content = "C" };
    internal Button SpeakerTestLfeButton = new() { Content = "LFE" };
    internal Button SpeakerTestRearLeftButton = new() { Content = "RL" };
    internal Button SpeakerTestRearRightButton = new() { Content = "RR" };
    internal Button SpeakerTestSideLeftButton = new() { Content = "SL" };
    internal Button SpeakerTestSideRightButton = new() { Content = "SR" };

    /// <summary>
    /// Bound to DiagRuntimeState.LatencyProfiles, showing each profile's Label and using its Id as
    /// the selected value. Two SelectionChanged handlers are attached: one applies the profile to
    /// the engine at once, and the other skips while controls are loading.
    /// </summary>
    internal ComboBox LatencyProfileComboBox = new() { Width = 200 };
    internal TextBlock LatencyProfileDetailText = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// UpdateTransportDeviceInfo rewrites these four transport lines together from the engine's
    /// transport profile.
    /// </summary>
    internal TextBlock TransportProfileText = new();
    internal TextBlock TransportEqModeText = new();
    internal TextBlock TransportSourceFormatText = new();
    internal TextBlock TransportOutputFormatText = new();
    /// <summary>
    /// Its checked state decides whether DetailedMonitorsContent is shown; turning it off puts the
    /// window into compact mode.
    /// </summary>
    internal ToggleButton DetailedMonitorsToggle = new() { Content = "Detailed monitors" };
    /// <summary>
    /// Clicks go to PerChannelEqModeToggle_Click. Its state enables either the front card's unified
    /// EQ row or the two per-speaker sections, one or the other.
    /// </summary>
    internal ToggleButton PerChannelEqModeToggle = new() { Content = "Per-channel EQ" };
    /// <summary>
    /// Holds the expanders, the device combos, the protection panel and the detailed reports; its
    /// own wheel handler and ScrollMainContentBy scroll it.
    /// </summary>
    internal ScrollViewer MainContentScrollViewer = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    internal ScrollViewer SidebarScrollViewer = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

    /// <summary>
    /// Its sixteen route toggles go into an eight-column UniformGrid in declaration order, so the L
    /// sends fill the first row and the R sends fill the second.
    /// </summary>
    internal Expander SourceSendsExpander = new() { Header = "Source sends" };
    /// <summary>
    /// Each route toggle raises RouteToggle_Changed on both Checked and Unchecked.
    /// </summary>
    internal ToggleButton RouteLtoFL = new() { Content = "L → FL" };
    internal ToggleButton RouteLtoFR = new() { Content = "L → FR" };
    internal ToggleButton RouteLtoC = new() { Content = "L → C" };
    internal ToggleButton RouteLtoLFE = new() { Content = "L → LFE" };
    internal ToggleButton RouteLtoRL = new() { Content = "L → RL" };
    internal ToggleButton RouteLtoRR = new() { Content = "L → RR" };
    internal ToggleButton RouteLtoSL = new() { Content = "L → SL" };
    internal ToggleButton RouteLtoSR = new() { Content = "L → SR" };
    internal ToggleButton RouteRtoFL = new() { Content = "R → FL" };
    internal ToggleButton RouteRtoFR = new() { Content = "R → FR" };
    internal ToggleButton RouteRtoC = new() { Content = "R → C" };
    internal ToggleButton RouteRtoLFE = new() { Content = "R → LFE" };
    internal ToggleButton RouteRtoRL = new() { Content = "R → RL" };
    internal ToggleButton RouteRtoRR = new() { Content = "R → RR" };
    internal ToggleButton RouteRtoSL = new() { Content = "R → SL" };
    internal ToggleButton RouteRtoSR = new() { Content = "R → SR" };

    /// <summary>
    /// Holds the mid, side and pan sliders, the global density and protection meters, and the grid
    /// of the four pair cards.
    /// </summary>
    internal Expander SpeakerPairsExpander = new() { Header = "Speaker pairs" };
    internal TextBlock MidGainValueText = new();
    /// <summary>
    /// Mid and side gains run from 0 to 2 and start at 0, WPF's default slider value, which lies
    /// inside that range.
    /// </summary>
    internal Slider sliderMidGain = CreateSlider(0, 2);
    internal TextBlock SideGainValueText = new();
    internal Slider sliderSideGain = CreateSlider(0, 2);
    internal TextBlock StereoPanValueText = new();
    /// <summary>
    /// Pan and balance sliders share the range -1 to 1, with 0 in the middle. Level and fade
    /// sliders are gains from 0 to 2, like mid and side.
    /// </summary>
    internal Slider sliderStereoPan = CreateSlider(-1, 1);

    /// <summary>
    /// The reduction and activity meters come from CreateReductionMeter and take the mixer's 0..1
    /// readings as they are; the level meters come from CreateMeter and run from 0 to 100.
    /// </summary>
    internal ProgressBar InputTargetMeter = CreateReductionMeter();
    internal TextBlock InputTargetValueText = new();
    internal ProgressBar PreMasterTargetMeter = CreateReductionMeter();
    internal TextBlock PreMasterTargetValueText = new();
    internal ProgressBar DensityScoreMeter = CreateReductionMeter();
    internal TextBlock DensityScoreValueText = new();
    internal ProgressBar DensityReductionMeter = CreateReductionMeter();
    internal TextBlock DensityReductionValueText = new();
    internal ProgressBar LowBandDensityMeter = CreateReductionMeter();
    internal ProgressBar MidBandDensityMeter = CreateReductionMeter();
    internal ProgressBar HighBandDensityMeter = CreateReductionMeter();

    /// <summary>
    /// The pair normalizer meters and the final protection meters are reduction meters, so a
    /// reading of 0.25 fills a quarter of the bar.
    /// </summary>
    internal ProgressBar FrontPairNormalizerMeter = CreateReductionMeter();
    internal TextBlock FrontPairNormalizerValueText = new();
    internal ProgressBar CenterLfePairNormalizerMeter = CreateReductionMeter();
    internal TextBlock CenterLfePairNormalizerValueText = new();
    internal ProgressBar RearPairNormalizerMeter = CreateReductionMeter();
    internal TextBlock RearPairNormalizerValueText = new();
    internal ProgressBar SidePairNormalizerMeter = CreateReductionMeter();
    internal TextBlock SidePairNormalizerValueText = new();

    internal ProgressBar FinalProtectionMeter = CreateReductionMeter();
    internal TextBlock FinalProtectionValueText = new();
    /// <summary>
    /// One final guard meter per output channel, in the same FL, FR, C, LFE, RL, RR, SL, SR order
    /// as the protection sliders further down.
    /// </summary>
    internal ProgressBar FinalGuardFrontLeftMeter = CreateReductionMeter();
    internal TextBlock FinalGuardFrontLeftValueText = new();
    internal ProgressBar FinalGuardFrontRightMeter = CreateReductionMeter();
    internal TextBlock FinalGuardFrontRightValueText = new();
    internal ProgressBar FinalGuardCenterMeter = CreateReductionMeter();
    internal TextBlock FinalGuardCenterValueText = new();
    internal ProgressBar FinalGuardLfeMeter = CreateReductionMeter();
    internal TextBlock FinalGuardLfeValueText = new();
    internal ProgressBar FinalGuardRearLeftMeter = CreateReductionMeter();
    internal TextBlock FinalGuardRearLeftValueText = new();
    internal ProgressBar FinalGuardRearRightMeter = CreateReductionMeter();
    internal TextBlock FinalGuardRearRightValueText = new();
    internal ProgressBar FinalGuardSideLeftMeter = CreateReductionMeter();
    internal TextBlock FinalGuardSideLeftValueText = new();
    internal ProgressBar FinalGuardSideRightMeter = CreateReductionMeter();
    internal TextBlock FinalGuardSideRightValueText = new();

    /// <summary>
    /// Two columns hold the four cards, which are added in the order Front, Center/LFE, Rear, Side,
    /// so Front and Center/LFE share the top row and Rear and Side the bottom one.
    /// </summary>
    internal UniformGrid SpeakerPairCardsGrid = new() { Columns = 2 };

    /// <summary>
    /// Only the front card carries the per-speaker EQ sections; the other three cards have just
    /// their pair EQ toggle row.
    /// </summary>
    internal GroupBox FrontPairCard = new() { Header = "Front" };
    /// <summary>
    /// Disabled while per-channel EQ mode is on, so that the unified pair EQ row and the
    /// per-speaker sections take turns being editable.
    /// </summary>
    internal StackPanel FrontPairEqControls = new();
    /// <summary>
    /// All four pair EQ toggles share PairEqToggle_Click.
    /// </summary>
    internal ToggleButton FrontPairEqToggle = new() { Content = "EQ" };
    internal TextBlock FrontPairEqInText = new();
    internal TextBlock FrontPairEqOutText = new();
    /// <summary>
    /// Arcs start without geometry: UpdateRadialMeter fills in their Data, and CreateGauge puts
    /// them on a 120 by 100 canvas whose centre, 60,50, is where each slice starts.
    /// </summary>
    internal System.Windows.Shapes.Path FrontInputRadialArc = CreateArc();
    internal TextBlock FrontInputRadialValueText = new();
    internal System.Windows.Shapes.Path FrontPreMasterRadialArc = CreateArc();
    internal TextBlock FrontPreMasterRadialValueText = new();
    internal System.Windows.Shapes.Path FrontDensityRadialArc = CreateArc();
    /// <summary>
    /// The low, mid and high arcs share the density gauge's canvas with the main density arc. They
    /// are drawn in that order, beneath the value text.
    /// </summary>
    internal System.Windows.Shapes.Path FrontDensityLowArc = CreateArc();
    internal System.Windows.Shapes.Path FrontDensityMidArc = CreateArc();
    internal System.Windows.Shapes.Path FrontDensityHighArc = CreateArc();
    internal TextBlock FrontDensityRadialValueText = new();
    /// <summary>
    /// Channel level meters keep the default maximum of 100, so levels given as 0..1 must be scaled
    /// by 100 before they are shown, as UpdateSpeakerPairMonitors does for the rear pair.
    /// </summary>
    internal ProgressBar FrontLeftLevelMeter = CreateMeter();
    /// <summary>
    /// Per-speaker gains run from 0 to 2, the same scale as the pair fade sliders.
    /// </summary>
    internal Slider sliderFrontLeft = CreateSlider(0, 2);
    internal TextBlock FrontLeftValueText = new();
    internal ProgressBar FrontRightLevelMeter = CreateMeter();
    internal Slider sliderFrontRight = CreateSlider(0, 2);
    internal TextBlock FrontRightValueText = new();
    internal TextBlock FrontPairBalanceValueText = new();
    internal Slider sliderFrontPairBalance = CreateSlider(-1, 1);
    internal TextBlock FrontPairFadeValueText = new();
    internal Slider sliderFrontPairFade = CreateSlider(0, 2);
    /// <summary>
    /// These card meters mirror the global input, pre-master and density meters;
    /// UpdateSpeakerPairMonitors writes each value into both.
    /// </summary>
    internal ProgressBar InputTargetCardMeter = CreateReductionMeter();
    internal TextBlock InputTargetCardValueText = new();
    internal ProgressBar PreMasterCardMeter = CreateReductionMeter();
    internal TextBlock PreMasterCardValueText = new();
    internal ProgressBar DensityCardMeter = CreateReductionMeter();
    internal TextBlock DensityCardValueText = new();
    internal ProgressBar LowBandCardMeter = CreateReductionMeter();
    internal ProgressBar MidBandCardMeter = CreateReductionMeter();
    internal ProgressBar HighBandCardMeter = CreateReductionMeter();
    /// <summary>
    /// Peak normalize meters are reduction meters with a maximum of 1, and they take the
    /// pre-normalization level unscaled.
    /// </summary>
    internal ProgressBar FrontLeftPeakNormalizeMeter = CreateReductionMeter();
    internal TextBlock FrontLeftPeakNormalizeValueText = new();
    /// <summary>
    /// Starts gray. On each update, UpdateSpeakerPairMonitors replaces the fill with one colour
    /// when the channel's peak risk is above zero and with another otherwise.
    /// </summary>
    internal Ellipse FrontLeftClipLight = CreateClipLight();
    internal ProgressBar FrontRightPeakNormalizeMeter = CreateReductionMeter();
    internal TextBlock FrontRightPeakNormalizeValueText = new();
    internal Ellipse FrontRightClipLight = CreateClipLight();

    internal GroupBox CenterLfePairCard = new() { Header = "Center / LFE" };
    internal StackPanel CenterPairEqControls = new();
    internal ToggleButton CenterPairEqToggle = new() { Content = "EQ" };
    internal TextBlock CenterPairEqInText = new();
    internal TextBlock CenterPairEqOutText = new();
    internal System.Windows.Shapes.Path CenterInputRadialArc = CreateArc();
    internal TextBlock CenterInputRadialValueText = new();
    internal System.Windows.Shapes.Path CenterPreMasterRadialArc = CreateArc();
    internal TextBlock CenterPreMasterRadialValueText = new();
    internal System.Windows.Shapes.Path CenterDensityRadialArc = CreateArc();
    internal System.Windows.Shapes.Path CenterDensityLowArc = CreateArc();
    internal System.Windows.Shapes.Path CenterDensityMidArc = CreateArc();
    internal System.Windows.Shapes.Path CenterDensityHighArc = CreateArc();
    internal TextBlock CenterDensityRadialValueText = new();
    internal ProgressBar CenterLevelMeter = CreateMeter();
    internal Slider sliderCenter = CreateSlider(0, 2);
    internal TextBlock CenterValueText = new();
    internal ProgressBar LfeLevelMeter = CreateMeter();
    internal Slider sliderLFE = CreateSlider(0, 2);
    internal TextBlock LfeValueText = new();
    internal TextBlock CenterLfeBalanceValueText = new();
    internal Slider sliderCenterLfeBalance = CreateSlider(-1, 1);
    internal TextBlock CenterLfeFadeValueText = new();
    internal Slider sliderCenterLfeFade = CreateSlider(0, 2);
    internal ProgressBar CenterPeakNormalizeMeter = CreateReductionMeter();
    internal TextBlock CenterPeakNormalizeValueText = new();
    internal Ellipse CenterClipLight = CreateClipLight();
    internal ProgressBar LfePeakNormalizeMeter = CreateReductionMeter();
    internal TextBlock LfePeakNormalizeValueText = new();
    internal Ellipse LfeClipLight = CreateClipLight();

    /// <summary>
    /// The rear card also holds RearBalanceRearOnlyToggle, placed between its balance row and its
    /// fade row.
    /// </summary>
    internal GroupBox RearPairCard = new() { Header = "Rear" };
    internal StackPanel RearPairEqControls = new();
    internal ToggleButton RearPairEqToggle = new() { Content = "EQ" };
    internal TextBlock RearPairEqInText = new();
    internal TextBlock RearPairEqOutText = new();
    internal System.Windows.Shapes.Path RearInputRadialArc = CreateArc();
    internal TextBlock RearInputRadialValueText = new();
    internal System.Windows.Shapes.Path RearPreMasterRadialArc = CreateArc();
    internal TextBlock RearPreMasterRadialValueText = new();
    internal System.Windows.Shapes.Path RearDensityRadialArc = CreateArc();
    internal System.Windows.Shapes.Path RearDensityLowArc = CreateArc();
    internal System.Windows.Shapes.Path RearDensityMidArc = CreateArc();
    internal System.Windows.Shapes.Path RearDensityHighArc = CreateArc();
    internal TextBlock RearDensityRadialValueText = new();
    internal ProgressBar RearLeftLevelMeter = CreateMeter();
    internal Slider sliderRearLeft = CreateSlider(0, 2);
    internal TextBlock RearLeftValueText = new();
    internal ProgressBar RearRightLevelMeter = CreateMeter();
    internal Slider sliderRearRight = CreateSlider(0, 2);
    internal TextBlock RearRightValueText = new();
    internal TextBlock RearPairBalanceValueText = new();
    internal Slider sliderRearPairBalance = CreateSlider(-1, 1);
    internal TextBlock RearPairFadeValueText = new();
    internal Slider sliderRearPairFade = CreateSlider(0, 2);
    internal ProgressBar RearLeftPeakNormalizeMeter = CreateReductionMeter();
    internal TextBlock RearLeftPeakNormalizeValueText = new();
    internal Ellipse RearLeftClipLight = CreateClipLight();
    internal ProgressBar RearRightPeakNormalizeMeter = CreateReductionMeter();
    internal TextBlock RearRightPeakNormalizeValueText = new();
    internal Ellipse RearRightClipLight = CreateClipLight();

    internal GroupBox SidePairCard = new() { Header = "Side" };
    internal StackPanel SidePairEqControls = new();
    internal ToggleButton SidePairEqToggle = new() { Content = "EQ" };
    internal TextBlock SidePairEqInText = new();
    internal TextBlock SidePairEqOutText = new();
    internal System.Windows.Shapes.Path SideInputRadialArc = CreateArc();
    internal TextBlock SideInputRadialValueText = new();
    internal System.Windows.Shapes.Path SidePreMasterRadialArc = CreateArc();
    internal TextBlock SidePreMasterRadialValueText = new();
    internal System.Windows.Shapes.Path SideDensityRadialArc = CreateArc();
    internal System.Windows.Shapes.Path SideDensityLowArc = CreateArc();
    internal System.Windows.Shapes.Path SideDensityMidArc = CreateArc();
    internal System.Windows.Shapes.Path SideDensityHighArc = CreateArc();
    internal TextBlock SideDensityRadialValueText = new();
    internal ProgressBar SideLeftLevelMeter = CreateMeter();
    internal Slider sliderSideLeft = CreateSlider(0, 2);
    internal TextBlock SideLeftValueText = new();
    internal ProgressBar SideRightLevelMeter = CreateMeter();
    internal Slider sliderSideRight = CreateSlider(0, 2);
    internal TextBlock SideRightValueText = new();
    internal TextBlock SidePairBalanceValueText = new();
    internal Slider sliderSidePairBalance = CreateSlider(-1, 1);
    internal TextBlock SidePairFadeValueText = new();
    internal Slider sliderSidePairFade = CreateSlider(0, 2);
    internal ProgressBar SideLeftPeakNormalizeMeter = CreateReductionMeter();
    internal TextBlock SideLeftPeakNormalizeValueText = new();
    internal Ellipse SideLeftClipLight = CreateClipLight();
    internal ProgressBar SideRightPeakNormalizeMeter = CreateReductionMeter();
    internal TextBlock SideRightPeakNormalizeValueText = new();
    internal Ellipse SideRightClipLight = CreateClipLight();

    /// <summary>
    /// Ten unified bands labelled 31 to 16K, each a vertical slider from -12 to 12 made by
    /// CreateEqSlider.
    /// </summary>
    internal Expander EqualizerExpander = new() { Header = "Equalizer" };
    internal TextBlock Eq31ValueText = new();
    internal Slider sliderEq31 = CreateEqSlider();
    internal TextBlock Eq62ValueText = new();
    internal Slider sliderEq62 = CreateEqSlider();
    internal TextBlock Eq125ValueText = new();
    internal Slider sliderEq125 = CreateEqSlider();
    internal TextBlock Eq250ValueText = new();
    internal Slider sliderEq250 = CreateEqSlider();
    internal TextBlock Eq500ValueText = new();
    internal Slider sliderEq500 = CreateEqSlider();
    internal TextBlock Eq1KValueText = new();
    internal Slider sliderEq1K = CreateEqSlider();
    internal TextBlock Eq2KValueText = new();
    internal Slider sliderEq2K = CreateEqSlider();
    internal TextBlock Eq4KValueText = new();
    internal Slider sliderEq4K = CreateEqSlider();
    internal TextBlock Eq8KValueText = new();
    internal Slider sliderEq8K = CreateEqSlider();
    internal TextBlock Eq16KValueText = new();
    internal Slider sliderEq16K = CreateEqSlider();

    /// <summary>
    /// Each device combo has its own SelectionChanged handler;
    /// OutputDeviceComboBox_SelectionChanged ignores changes made while controls are loading.
    /// </summary>
    internal ComboBox CaptureDeviceComboBox = new() { Width = 220 };
    internal ComboBox OutputDeviceComboBox = new() { Width = 220 };
    /// <summary>
    /// Shows each definition's Label and uses its Value as the selected value;
    /// InitializeSpeakerLayoutControls fills it.
    /// </summary>
    internal ComboBox SpeakerConfigComboBox = new() { Width = 220 };
    /// <summary>
    /// Holds the capture and output combos; the Devices button shows and hides it.
    /// </summary>
    internal Grid DeviceSelectionGrid = new() { Visibility = Visibility.Collapsed };

    internal TextBox SessionSearchBox = new() { Width = 200 };
    /// <summary>
    /// Lies over the empty search box and lets clicks through to it.
    /// </summary>
    internal TextBlock SessionSearchPlaceholder = new() { Text = "Search sessions", IsHitTestVisible = false, Opacity = 0.5, Margin = new Thickness(4, 2, 0, 0) };

    /// <summary>
    /// Per-speaker EQ of the front pair, enabled only in per-channel EQ mode. Slider names follow
    /// the band: 31 … 500 Hz, then 1K … 16K.
    /// </summary>
    internal StackPanel FrontLeftEqSection = new() { IsEnabled = false };
    /// <summary>
    /// Reset to "0.0 dB", together with the front left sliders, when per-channel mode is switched
    /// off with overrides cleared.
    /// </summary>
    internal TextBlock FrontLeftGainLabel = new() { Text = "0.0 dB" };
    /// <summary>
    /// Each per-speaker slider raises PerChannelEqSlider_ValueChanged. It is wired through the
    /// FrontLeftSpeakerEqSliders and FrontRightSpeakerEqSliders lists rather than by name.
    /// </summary>
    internal Slider sliderFrontLeftEq31 = CreateEqSlider();
    internal Slider sliderFrontLeftEq62 = CreateEqSlider();
    internal Slider sliderFrontLeftEq125 = CreateEqSlider();
    internal Slider sliderFrontLeftEq250 = CreateEqSlider();
    internal Slider sliderFrontLeftEq500 = CreateEqSlider();
    internal Slider sliderFrontLeftEq1K = CreateEqSlider();
    internal Slider sliderFrontLeftEq2K = CreateEqSlider();
    internal Slider sliderFrontLeftEq4K = CreateEqSlider();
    internal Slider sliderFrontLeftEq8K = CreateEqSlider();
    internal Slider sliderFrontLeftEq16K = CreateEqSlider();
    internal StackPanel FrontRightEqSection = new() { IsEnabled = false };
    internal TextBlock FrontRightGainLabel = new() { Text = "0.0 dB" };
    internal Slider sliderFrontRightEq31 = CreateEqSlider();
    internal Slider sliderFrontRightEq62 = CreateEqSlider();
    internal Slider sliderFrontRightEq125 = CreateEqSlider();
    internal Slider sliderFrontRightEq250 = CreateEqSlider();
    internal Slider sliderFrontRightEq500 = CreateEqSlider();
    internal Slider sliderFrontRightEq1K = CreateEqSlider();
    internal Slider sliderFrontRightEq2K = CreateEqSlider();
    internal Slider sliderFrontRightEq4K = CreateEqSlider();
    internal Slider sliderFrontRightEq8K = CreateEqSlider();
    internal Slider sliderFrontRightEq16K = CreateEqSlider();

    /// <summary>
    /// Its Click goes to RearBalanceControl_Changed. LoadRearBalanceForCurrentBinding unchecks it
    /// each time ApplyCurrentChainState runs.
    /// </summary>
    internal ToggleButton RearBalanceRearOnlyToggle = new() { Content = "Rear only" };
    /// <summary>
    /// Has no handler of its own. ApplyCurrentChainState reads it and passes -1 to the engine's
    /// routing assist when it is checked and 0 otherwise; ApplyMasterBalanceToUi sets it from a
    /// preset.
    /// </summary>
    internal ToggleButton MasterBalanceRearOnlyToggle = new() { Content = "Master balance: rear only" };

    /// <summary>
    /// Safety on is the mixer's Protect stage; the nine sliders are its gain ceilings, 0..1.
    /// </summary>
    internal ToggleButton SafetyModeToggle = new() { Content = "Safety ON", IsChecked = true };
    /// <summary>
    /// DcFilterToggle_Click writes its state to the diagnostics flag and, when a mixed wave
    /// provider exists, to that provider too.
    /// </summary>
    internal ToggleButton DcFilterToggle = new() { Content = "DC filter" };
    internal TextBlock ProtectionStatusText = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// All nine protection sliders raise ProtectionSlider_ValueChanged through ProtectionSliders,
    /// and ApplyProtectionToUi sets them from a preset's maximum gains.
    /// </summary>
    internal Slider sliderFinalGuardMasterProtection = CreateProtectionSlider();
    internal TextBlock ProtectionMasterValueText = new();
    internal Slider sliderFinalGuardFrontLeft = CreateProtectionSlider();
    internal TextBlock ProtectionFrontLeftValueText = new();
    internal Slider sliderFinalGuardFrontRight = CreateProtectionSlider();
    internal TextBlock ProtectionFrontRightValueText = new();
    internal Slider sliderFinalGuardCenter = CreateProtectionSlider();
    internal TextBlock ProtectionCenterValueText = new();
    internal Slider sliderFinalGuardLfe = CreateProtectionSlider();
    internal TextBlock ProtectionLfeValueText = new();
    internal Slider sliderFinalGuardRearLeft = CreateProtectionSlider();
    internal TextBlock ProtectionRearLeftValueText = new();
    internal Slider sliderFinalGuardRearRight = CreateProtectionSlider();
    internal TextBlock ProtectionRearRightValueText = new();
    internal Slider sliderFinalGuardSideLeft = CreateProtectionSlider();
    internal TextBlock ProtectionSideLeftValueText = new();
    internal Slider sliderFinalGuardSideRight = CreateProtectionSlider();
    internal TextBlock ProtectionSideRightValueText = new();

    /// <summary>
    /// Shown while the detailed monitors are on and the window is not compact.
    /// </summary>
    internal StackPanel DetailedMonitorsContent = new() { Visibility = Visibility.Collapsed };
    /// <summary>
    /// Text comes from the diagnostics preflight report via RefreshPreflightReport; MaxWidth 520
    /// makes long report lines wrap instead of widening the main content.
    /// </summary>
    internal TextBlock PreflightMetricsText = new() { TextWrapping = TextWrapping.Wrap, MaxWidth = 520, Margin = new Thickness(0, 0, 12, 6) };
    internal TextBlock CalibrationMetricsText = new() { TextWrapping = TextWrapping.Wrap, MaxWidth = 520 };
    /// <summary>
    /// Window_SizeChanged and the header double-click read its checked state, so compact mode is
    /// reapplied after any resize.
    /// </summary>
    internal ToggleButton CompactModeToggle = new() { Content = "Compact" };

    /// <summary>
    /// The latency monitor shows either as the overlay at the top right of the window or as the
    /// card docked in the sidebar.
    /// </summary>
    internal Border GlobalLatencyMonitorOverlay = new()
    {
        Visibility = Visibility.Collapsed,
        HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
        VerticalAlignment = VerticalAlignment.Top,
        Margin = new Thickness(12),
        Padding = new Thickness(10),
        Background = System.Windows.Media.Brushes.White,
        BorderBrush = System.Windows.Media.Brushes.DodgerBlue,
        BorderThickness = new Thickness(1),
        Child = new TextBlock()
    };
    /// <summary>
    /// The sidebar holds this dock, and the dock holds the card. ToggleLatencyMonitor_Click shows
    /// either the dock and the card or the overlay.
    /// </summary>
    internal StackPanel LatencyMonitorDock = new();
    internal Border LatencyMonitorCard = new() { Padding = new Thickness(6), BorderBrush = System.Windows.Media.Brushes.DodgerBlue, BorderThickness = new Thickness(1), Child = new TextBlock() };

    /// <summary>
    /// Runs in two phases. First every handler is attached, with loops over the grouped buttons,
    /// check boxes, toggles and sliders, and the latency combo gets its items and paths. Then the
    /// tree is built from the inside out, each panel made from children that already exist: header,
    /// sidebar, the four pair cards, equalizer, device and protection panels, main content, and
    /// finally the root and the overlay layer. The per-speaker EQ columns are labelled by index
    /// into the same ten band names as the unified EQ, so each per-speaker slider list may hold at
    /// most ten sliders.
    /// </summary>
    private void InitializeComponent()
    {
        var openDeviceSelectionButton = new Button { Content = "Devices" };
        var saveNamedPresetButton = new Button { Content = "Save" };
        var exportPresetButton = new Button { Content = "Export" };
        var importPresetButton = new Button { Content = "Import" };
        var clearSessionButton = new Button { Content = "Clear" };
        var latencyMonitorButton = new Button { Content = "Latency" };
        var speakerLayoutButtons = new[]
        {
            AddSpeakerLayoutButton, RenameSpeakerLayoutButton, ModifySpeakerLayoutButton,
            DeleteSpeakerLayoutButton, ExportSpeakerLayoutButton, ImportSpeakerLayoutButton
        };

        var speakerCheckBoxes = new[]
        {
            SpeakerFrontLeftCheckBox, SpeakerFrontRightCheckBox, SpeakerCenterCheckBox, SpeakerLfeCheckBox,
            SpeakerRearLeftCheckBox, SpeakerRearRightCheckBox, SpeakerSideLeftCheckBox, SpeakerSideRightCheckBox
        };
        var speakerTestButtons = new[]
        {
            SpeakerTestFrontLeftButton, SpeakerTestFrontRightButton, SpeakerTestCenterButton, SpeakerTestLfeButton,
            SpeakerTestRearLeftButton, SpeakerTestRearRightButton, SpeakerTestSideLeftButton, SpeakerTestSideRightButton
        };
        var routeToggles = new[]
        {
            RouteLtoFL, RouteLtoFR, RouteLtoC, RouteLtoLFE, RouteLtoRL, RouteLtoRR, RouteLtoSL, RouteLtoSR,
            RouteRtoFL, RouteRtoFR, RouteRtoC, RouteRtoLFE, RouteRtoRL, RouteRtoRR, RouteRtoSL, RouteRtoSR
        };

        StartMapping.Click += StartMapping_Click;
        StopMapping.Click += StopMapping_Click;
        OpenWalkthroughButton.Click += OpenWalkthroughButton_Click;
        openDeviceSelectionButton.Click += OpenDeviceSelection_Click;
        saveNamedPresetButton.Click += SaveNamedPreset_Click;
        exportPresetButton.Click += ExportPreset_Click;
        importPresetButton.Click += ImportPreset_Click;
        DeletePresetButton.Click += DeleteNamedPreset_Click;
        foreach (var button in speakerLayoutButtons)
            button.Click += SpeakerLayoutAction_Click;
        foreach (var button in speakerTestButtons)
            button.Click += SpeakerTestButton_Click;
        foreach (var checkBox in speakerCheckBoxes)
        {
            checkBox.Checked += SpeakerActivationCheckBox_Changed;
            checkBox.Unchecked += SpeakerActivationCheckBox_Changed;
        }
        foreach (var toggle in routeToggles)
        {
            toggle.Checked += RouteToggle_Changed;
            toggle.Unchecked += RouteToggle_Changed;
        }
        foreach (var expander in new[] { SessionExpander, SourceSendsExpander, SpeakerPairsExpander, EqualizerExpander })
            expander.Expanded += AccordionExpander_Expanded;
        foreach (var toggle in new[] { FrontPairEqToggle, CenterPairEqToggle, RearPairEqToggle, SidePairEqToggle })
            toggle.Click += PairEqToggle_Click;

        DetailedMonitorsToggle.Click += DetailedMonitorsToggle_Click;
        PerChannelEqModeToggle.Click += PerChannelEqModeToggle_Click;
        SessionScrollViewer.PreviewMouseWheel += SessionScrollViewer_PreviewMouseWheel;
        MainContentScrollViewer.PreviewMouseWheel += MainContentScrollViewer_PreviewMouseWheel;
        PresetComboBox.SelectionChanged += PresetComboBox_SelectionChanged;
        LatencyProfileComboBox.ItemsSource = DiagRuntimeState.LatencyProfiles;
        LatencyProfileComboBox.DisplayMemberPath = "Label";
        LatencyProfileComboBox.SelectedValuePath = "Id";
        LatencyProfileComboBox.SelectionChanged += LatencyProfileComboBox_SelectionChanged;
        LatencyProfileComboBox.SelectionChanged += LatencyProfileComboBox_ApplyToEngine;
        CaptureDeviceComboBox.SelectionChanged += CaptureDeviceComboBox_SelectionChanged;
        OutputDeviceComboBox.SelectionChanged += OutputDeviceComboBox_SelectionChanged;
        SpeakerConfigComboBox.SelectionChanged += SpeakerConfigComboBox_SelectionChanged;

        sliderMasterVolume.ValueChanged += Slider_MasterVolume_ValueChanged;
        sliderMidGain.ValueChanged += Slider_MidGain_ValueChanged;
        sliderSideGain.ValueChanged += Slider_SideGain_ValueChanged;
        sliderStereoPan.ValueChanged += Slider_StereoPan_ValueChanged;
        sliderFrontLeft.ValueChanged += Slider_FrontLeft_ValueChanged;
        sliderFrontRight.ValueChanged += Slider_FrontRight_ValueChanged;
        sliderFrontPairBalance.ValueChanged += Slider_FrontPairBalance_ValueChanged;
        sliderFrontPairFade.ValueChanged += Slider_FrontPairFade_ValueChanged;
        sliderCenter.ValueChanged += Slider_Center_ValueChanged;
        sliderLFE.ValueChanged += Slider_LFE_ValueChanged;
        sliderCenterLfeBalance.ValueChanged += Slider_CenterLfeBalance_ValueChanged;
        sliderCenterLfeFade.ValueChanged += Slider_CenterLfeFade_ValueChanged;
        sliderRearLeft.ValueChanged += Slider_RearLeft_ValueChanged;
        sliderRearRight.ValueChanged += Slider_RearRight_ValueChanged;
        sliderRearPairBalance.ValueChanged += Slider_RearPairBalance_ValueChanged;
        sliderRearPairFade.ValueChanged += Slider_RearPairFade_ValueChanged;
        sliderSideLeft.ValueChanged += Slider_SideLeft_ValueChanged;
        sliderSideRight.ValueChanged += Slider_SideRight_ValueChanged;
        sliderSidePairBalance.ValueChanged += Slider_SidePairBalance_ValueChanged;
        sliderSidePairFade.ValueChanged += Slider_SidePairFade_ValueChanged;
        sliderEq31.ValueChanged += Slider_Eq31_ValueChanged;
        sliderEq62.ValueChanged += Slider_Eq62_ValueChanged;
        sliderEq125.ValueChanged += Slider_Eq125_ValueChanged;
        sliderEq250.ValueChanged += Slider_Eq250_ValueChanged;
        sliderEq500.ValueChanged += Slider_Eq500_ValueChanged;
        sliderEq1K.ValueChanged += Slider_Eq1K_ValueChanged;
        sliderEq2K.ValueChanged += Slider_Eq2K_ValueChanged;
        sliderEq4K.ValueChanged += Slider_Eq4K_ValueChanged;
        sliderEq8K.ValueChanged += Slider_Eq8K_ValueChanged;
        sliderEq16K.ValueChanged += Slider_Eq16K_ValueChanged;
        foreach (var slider in FrontLeftSpeakerEqSliders.Concat(FrontRightSpeakerEqSliders))
            slider.ValueChanged += PerChannelEqSlider_ValueChanged;
        foreach (var slider in ProtectionSliders)
            slider.ValueChanged += ProtectionSlider_ValueChanged;
        SafetyModeToggle.Click += SafetyModeToggle_Click;
        DcFilterToggle.Click += DcFilterToggle_Click;
        RearBalanceRearOnlyToggle.Click += RearBalanceControl_Changed;
        CompactModeToggle.Click += CompactModeToggle_Click;
        latencyMonitorButton.Click += ToggleLatencyMonitor_Click;
        clearSessionButton.Click += ClearSession_Click;
        SessionSearchBox.TextChanged += SessionSearch_TextChanged;
        SessionMappings.CollectionChanged += OnSessionEntriesCollectionChanged;
        PreviewKeyDown += Window_PreviewKeyDown;
        SizeChanged += Window_SizeChanged;

        // Kopfzeile
        var header = CreateRow(
            StartMapping,
            StopMapping,
            OpenWalkthroughButton,
            CreateColumn(StatusText, DetailText, DspChainText),
            CreateColumn(InputLevelMeter, OutputLevelMeter),
            CreateSliderRow("Master", sliderMasterVolume, MasterVolumeValueText));
        DockPanel.SetDock(header, Dock.Top);
        // A transparent background lets the whole header take the drag and the double click.
        header.Background = System.Windows.Media.Brushes.Transparent;
        header.MouseLeftButtonDown += StatusHeader_LeftMouseButtonDown;

        // Seitenleiste: Sessions, Presets, Lautsprecher, Transport
        var sessionSearch = new Grid();
        sessionSearch.Children.Add(SessionSearchBox);
        sessionSearch.Children.Add(SessionSearchPlaceholder);
        SessionScrollViewer.Content = CreateColumn(CreateRow(sessionSearch, clearSessionButton), CreateSessionList());
        SessionExpander.Content = SessionScrollViewer;
        LatencyMonitorDock.Children.Add(LatencyMonitorCard);
        var sidebar = CreateColumn(
            SessionExpander,
            SelectedSourceText,
            SelectedOutputText,
            DeviceProfileText,
            openDeviceSelectionButton,
            CreateRow(PresetComboBox, saveNamedPresetButton, exportPresetButton, importPresetButton),
            CreateRow(PresetNameTextBox, DeletePresetButton),
            PresetJsonPreview,
            CreateRow(speakerLayoutButtons),
            CreateRow(speakerCheckBoxes),
            SpeakerLayoutSelectionText,
            SpeakerLayoutDeviceHintText,
            CreateRow(speakerTestButtons),
            LatencyProfileComboBox,
            LatencyProfileDetailText,
            LatencyMonitorDock,
            TransportProfileText,
            TransportEqModeText,
            TransportSourceFormatText,
            TransportOutputFormatText,
            // The two mode toggles show only ON/OFF, so each has its label beside it.
            CreateRow(CreateLabel("Detailed"), DetailedMonitorsToggle, CreateLabel("Per-ch. EQ"), PerChannelEqModeToggle),
            CreateRow(CompactModeToggle, latencyMonitorButton));
        sidebar.Width = 360;
        SidebarScrollViewer.Content = sidebar;
        DockPanel.SetDock(SidebarScrollViewer, Dock.Left);

        // Quell-Sends
        var routeGrid = new UniformGrid { Columns = 8 };
        foreach (var toggle in routeToggles)
            routeGrid.Children.Add(toggle);
        SourceSendsExpander.Content = routeGrid;

        // Lautsprecherpaare
        FrontPairEqControls.Children.Add(CreateRow(FrontPairEqToggle, FrontPairEqInText, FrontPairEqOutText));
        var speakerEqBands = new[] { "31", "62", "125", "250", "500", "1K", "2K", "4K", "8K", "16K" };
        FrontLeftEqSection.Children.Add(CreateRow(CreateLabel("FL EQ"), FrontLeftGainLabel));
        FrontLeftEqSection.Children.Add(CreateRow(FrontLeftSpeakerEqSliders
            .Select((slider, band) => (UIElement)CreateColumn(slider, new TextBlock { Text = speakerEqBands[band] }))
            .ToArray()));
        FrontRightEqSection.Children.Add(CreateRow(CreateLabel("FR EQ"), FrontRightGainLabel));
        FrontRightEqSection.Children.Add(CreateRow(FrontRightSpeakerEqSliders
            .Select((slider, band) => (UIElement)CreateColumn(slider, new TextBlock { Text = speakerEqBands[band] }))
            .ToArray()));
        FrontPairCard.Content = CreateColumn(
            FrontPairEqControls,
            FrontLeftEqSection,
            FrontRightEqSection,
            CreateRow(
                CreateGauge(FrontInputRadialValueText, FrontInputRadialArc),
                CreateGauge(FrontPreMasterRadialValueText, FrontPreMasterRadialArc),
                CreateGauge(FrontDensityRadialValueText, FrontDensityRadialArc, FrontDensityLowArc, FrontDensityMidArc, FrontDensityHighArc)),
            CreateChannelRow("FL", FrontLeftLevelMeter, sliderFrontLeft, FrontLeftValueText),
            CreateChannelRow("FR", FrontRightLevelMeter, sliderFrontRight, FrontRightValueText),
            CreateSliderRow("Balance", sliderFrontPairBalance, FrontPairBalanceValueText),
            CreateSliderRow("Fade", sliderFrontPairFade, FrontPairFadeValueText),
            CreateMeterRow("Input", InputTargetCardMeter, InputTargetCardValueText),
            CreateMeterRow("Pre-Master", PreMasterCardMeter, PreMasterCardValueText),
            CreateMeterRow("Density", DensityCardMeter, DensityCardValueText),
            CreateColumn(LowBandCardMeter, MidBandCardMeter, HighBandCardMeter),
            CreatePeakRow("FL", FrontLeftPeakNormalizeMeter, FrontLeftPeakNormalizeValueText, FrontLeftClipLight),
            CreatePeakRow("FR", FrontRightPeakNormalizeMeter, FrontRightPeakNormalizeValueText, FrontRightClipLight));

        CenterPairEqControls.Children.Add(CreateRow(CenterPairEqToggle, CenterPairEqInText, CenterPairEqOutText));
        CenterLfePairCard.Content = CreateColumn(
            CenterPairEqControls,
            CreateRow(
                CreateGauge(CenterInputRadialValueText, CenterInputRadialArc),
                CreateGauge(CenterPreMasterRadialValueText, CenterPreMasterRadialArc),
                CreateGauge(CenterDensityRadialValueText, CenterDensityRadialArc, CenterDensityLowArc, CenterDensityMidArc, CenterDensityHighArc)),
            CreateChannelRow("C", CenterLevelMeter, sliderCenter, CenterValueText),
            CreateChannelRow("LFE", LfeLevelMeter, sliderLFE, LfeValueText),
            CreateSliderRow("Balance", sliderCenterLfeBalance, CenterLfeBalanceValueText),
            CreateSliderRow("Fade", sliderCenterLfeFade, CenterLfeFadeValueText),
            CreatePeakRow("C", CenterPeakNormalizeMeter, CenterPeakNormalizeValueText, CenterClipLight),
            CreatePeakRow("LFE", LfePeakNormalizeMeter, LfePeakNormalizeValueText, LfeClipLight));

        RearPairEqControls.Children.Add(CreateRow(RearPairEqToggle, RearPairEqInText, RearPairEqOutText));
        RearPairCard.Content = CreateColumn(
            RearPairEqControls,
            CreateRow(
                CreateGauge(RearInputRadialValueText, RearInputRadialArc),
                CreateGauge(RearPreMasterRadialValueText, RearPreMasterRadialArc),
                CreateGauge(RearDensityRadialValueText, RearDensityRadialArc, RearDensityLowArc, RearDensityMidArc, RearDensityHighArc)),
            CreateChannelRow("RL", RearLeftLevelMeter, sliderRearLeft, RearLeftValueText),
            CreateChannelRow("RR", RearRightLevelMeter, sliderRearRight, RearRightValueText),
            CreateSliderRow("Balance", sliderRearPairBalance, RearPairBalanceValueText),
            RearBalanceRearOnlyToggle,
            CreateSliderRow("Fade", sliderRearPairFade, RearPairFadeValueText),
            CreatePeakRow("RL", RearLeftPeakNormalizeMeter, RearLeftPeakNormalizeValueText, RearLeftClipLight),
            CreatePeakRow("RR", RearRightPeakNormalizeMeter, RearRightPeakNormalizeValueText, RearRightClipLight));

        SidePairEqControls.Children.Add(CreateRow(SidePairEqToggle, SidePairEqInText, SidePairEqOutText));
        SidePairCard.Content = CreateColumn(
            SidePairEqControls,
            CreateRow(
                CreateGauge(SideInputRadialValueText, SideInputRadialArc),
                CreateGauge(SidePreMasterRadialValueText, SidePreMasterRadialArc),
                CreateGauge(SideDensityRadialValueText, SideDensityRadialArc, SideDensityLowArc, SideDensityMidArc, SideDensityHighArc)),
            CreateChannelRow("SL", SideLeftLevelMeter, sliderSideLeft, SideLeftValueText),
            CreateChannelRow("SR", SideRightLevelMeter, sliderSideRight, SideRightValueText),
            CreateSliderRow("Balance", sliderSidePairBalance, SidePairBalanceValueText),
            CreateSliderRow("Fade", sliderSidePairFade, SidePairFadeValueText),
            CreatePeakRow("SL", SideLeftPeakNormalizeMeter, SideLeftPeakNormalizeValueText, SideLeftClipLight),
            CreatePeakRow("SR", SideRightPeakNormalizeMeter, SideRightPeakNormalizeValueText, SideRightClipLight));

        SpeakerPairCardsGrid.Children.Add(FrontPairCard);
        SpeakerPairCardsGrid.Children.Add(CenterLfePairCard);
        SpeakerPairCardsGrid.Children.Add(RearPairCard);
        SpeakerPairCardsGrid.Children.Add(SidePairCard);

        SpeakerPairsExpander.Content = CreateColumn(
            CreateSliderRow("Mid", sliderMidGain, MidGainValueText),
            CreateSliderRow("Side", sliderSideGain, SideGainValueText),
            CreateSliderRow("Pan", sliderStereoPan, StereoPanValueText),
            MasterBalanceRearOnlyToggle,
            CreateMeterRow("Input", InputTargetMeter, InputTargetValueText),
            CreateMeterRow("Pre-Master", PreMasterTargetMeter, PreMasterTargetValueText),
            CreateMeterRow("Density", DensityScoreMeter, DensityScoreValueText),
            CreateMeterRow("Reduction", DensityReductionMeter, DensityReductionValueText),
            CreateColumn(LowBandDensityMeter, MidBandDensityMeter, HighBandDensityMeter),
            CreateMeterRow("Front", FrontPairNormalizerMeter, FrontPairNormalizerValueText),
            CreateMeterRow("Center / LFE", CenterLfePairNormalizerMeter, CenterLfePairNormalizerValueText),
            CreateMeterRow("Rear", RearPairNormalizerMeter, RearPairNormalizerValueText),
            CreateMeterRow("Side", SidePairNormalizerMeter, SidePairNormalizerValueText),
            CreateMeterRow("Protection", FinalProtectionMeter, FinalProtectionValueText),
            CreateMeterRow("FL", FinalGuardFrontLeftMeter, FinalGuardFrontLeftValueText),
            CreateMeterRow("FR", FinalGuardFrontRightMeter, FinalGuardFrontRightValueText),
            CreateMeterRow("C", FinalGuardCenterMeter, FinalGuardCenterValueText),
            CreateMeterRow("LFE", FinalGuardLfeMeter, FinalGuardLfeValueText),
            CreateMeterRow("RL", FinalGuardRearLeftMeter, FinalGuardRearLeftValueText),
            CreateMeterRow("RR", FinalGuardRearRightMeter, FinalGuardRearRightValueText),
            CreateMeterRow("SL", FinalGuardSideLeftMeter, FinalGuardSideLeftValueText),
            CreateMeterRow("SR", FinalGuardSideRightMeter, FinalGuardSideRightValueText),
            SpeakerPairCardsGrid);

        // Equalizer
        EqualizerExpander.Content = CreateRow(
            CreateEqBand("31", Eq31ValueText, sliderEq31),
            CreateEqBand("62", Eq62ValueText, sliderEq62),
            CreateEqBand("125", Eq125ValueText, sliderEq125),
            CreateEqBand("250", Eq250ValueText, sliderEq250),
            CreateEqBand("500", Eq500ValueText, sliderEq500),
            CreateEqBand("1K", Eq1KValueText, sliderEq1K),
            CreateEqBand("2K", Eq2KValueText, sliderEq2K),
            CreateEqBand("4K", Eq4KValueText, sliderEq4K),
            CreateEqBand("8K", Eq8KValueText, sliderEq8K),
            CreateEqBand("16K", Eq16KValueText, sliderEq16K));

        // Devices, protection and the detailed reports
        DeviceSelectionGrid.ColumnDefinitions.Add(new ColumnDefinition());
        DeviceSelectionGrid.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(OutputDeviceComboBox, 1);
        DeviceSelectionGrid.Children.Add(CaptureDeviceComboBox);
        DeviceSelectionGrid.Children.Add(OutputDeviceComboBox);
        var protectionPanel = CreateColumn(
            CreateRow(SafetyModeToggle, DcFilterToggle),
            ProtectionStatusText,
            CreateSliderRow("Master", sliderFinalGuardMasterProtection, ProtectionMasterValueText),
            CreateSliderRow("FL", sliderFinalGuardFrontLeft, ProtectionFrontLeftValueText),
            CreateSliderRow("FR", sliderFinalGuardFrontRight, ProtectionFrontRightValueText),
            CreateSliderRow("C", sliderFinalGuardCenter, ProtectionCenterValueText),
            CreateSliderRow("LFE", sliderFinalGuardLfe, ProtectionLfeValueText),
            CreateSliderRow("RL", sliderFinalGuardRearLeft, ProtectionRearLeftValueText),
            CreateSliderRow("RR", sliderFinalGuardRearRight, ProtectionRearRightValueText),
            CreateSliderRow("SL", sliderFinalGuardSideLeft, ProtectionSideLeftValueText),
            CreateSliderRow("SR", sliderFinalGuardSideRight, ProtectionSideRightValueText));
        DetailedMonitorsContent.Children.Add(PreflightMetricsText);
        DetailedMonitorsContent.Children.Add(CalibrationMetricsText);

        MainContentScrollViewer.Content = CreateColumn(
            SourceSendsExpander,
            SpeakerPairsExpander,
            EqualizerExpander,
            CreateRow(DeviceSelectionGrid, SpeakerConfigComboBox),
            protectionPanel,
            DetailedMonitorsContent);

        var root = new DockPanel();
        root.Children.Add(header);
        root.Children.Add(SidebarScrollViewer);
        root.Children.Add(MainContentScrollViewer);
        // The latency overlay lies over the whole layout.
        var layers = new Grid();
        layers.Children.Add(root);
        layers.Children.Add(GlobalLatencyMonitorOverlay);
        Content = layers;
    }

    /// <summary>
    /// A fixed 140 by 8 bar. The default maximum of 100 suits level meters, and
    /// CreateReductionMeter passes 1 instead.
    /// </summary>
    private static ProgressBar CreateMeter(double maximum = 100) =>
        new() { Width = 140, Height = 8, Maximum = maximum, Margin = new Thickness(0, 2, 6, 2) };

    /// <summary>
    /// A gain reduction or activity, 0..1 as the mixer gives it.
    /// </summary>
    private static ProgressBar CreateReductionMeter() => CreateMeter(1);

    /// <summary>
    /// No starting Value is set, so it is WPF's default 0, which lies inside every range used here:
    /// 0..100, 0..2, and -1..1, where 0 is the centre.
    /// </summary>
    private static Slider CreateSlider(double minimum, double maximum) =>
        new() { Width = 160, Minimum = minimum, Maximum = maximum };

    /// <summary>
    /// Vertical, 120 high, from -12 to 12, starting at 0: the flat value that ApplyPerChannelEqMode
    /// resets the per-speaker sliders to.
    /// </summary>
    private static Slider CreateEqSlider() =>
        new() { Height = 120, Minimum = -12, Maximum = 12, Orientation = System.Windows.Controls.Orientation.Vertical };

    /// <summary>
    /// A protection ceiling, 0..1, starting at 1 (no extra limit).
    /// </summary>
    private static Slider CreateProtectionSlider() =>
        new() { Width = 160, Minimum = 0, Maximum = 1, Value = 1 };

    /// <summary>
    /// No Data is set here, so the arc draws nothing until UpdateRadialMeter gives it a geometry.
    /// </summary>
    private static System.Windows.Shapes.Path CreateArc() =>
        new() { Fill = System.Windows.Media.Brushes.DodgerBlue, Opacity = 0.8 };

    /// <summary>
    /// A 10 by 10 dot that stays gray until the first stats update recolours it.
    /// </summary>
    private static Ellipse CreateClipLight() =>
        new() { Width = 10, Height = 10, Fill = System.Windows.Media.Brushes.Gray, Margin = new Thickness(4, 0, 0, 0) };

    private static StackPanel CreateRow(params UIElement[] children) =>
        CreateStack(System.Windows.Controls.Orientation.Horizontal, children);

    private static StackPanel CreateColumn(params UIElement[] children) =>
        CreateStack(System.Windows.Controls.Orientation.Vertical, children);

    /// <summary>
    /// Every panel gets a margin of 4, so margins add up with nesting: a row inside a column is
    /// inset 4 more than the column itself.
    /// </summary>
    private static StackPanel CreateStack(System.Windows.Controls.Orientation orientation, UIElement[] children)
    {
        var panel = new StackPanel { Orientation = orientation, Margin = new Thickness(4) };
        // Children are added in array order, which is also their order on screen; an element that
        // already has a parent makes Add throw.
        foreach (var child in children)
            panel.Children.Add(child);
        return panel;
    }

    /// <summary>
    /// The fixed width of 80 lines up the meters and sliders that follow the label across stacked
    /// rows.
    /// </summary>
    private static TextBlock CreateLabel(string text) =>
        new() { Text = text, Width = 80, Margin = new Thickness(0, 0, 6, 0) };

    /// <summary>
    /// The row helpers differ only in what follows the label: meter rows add a bar and a text,
    /// slider rows a slider and a text, channel rows both a bar and a slider, and peak rows a clip
    /// light after the text.
    /// </summary>
    private static StackPanel CreateMeterRow(string label, ProgressBar meter, TextBlock valueText) =>
        CreateRow(CreateLabel(label), meter, valueText);

    private static StackPanel CreateSliderRow(string label, Slider slider, TextBlock valueText) =>
        CreateRow(CreateLabel(label), slider, valueText);

    private static StackPanel CreateChannelRow(string label, ProgressBar meter, Slider slider, TextBlock valueText) =>
        CreateRow(CreateLabel(label), meter, slider, valueText);

    private static StackPanel CreatePeakRow(string label, ProgressBar meter, TextBlock valueText, Ellipse clipLight) =>
        CreateRow(CreateLabel(label), meter, valueText, clipLight);

    /// <summary>
    /// The arcs go onto the canvas first and the value text last, so the text is drawn over them;
    /// the text sits at 48,80, below the slice centre at 60,50.
    /// </summary>
    private static Canvas CreateGauge(TextBlock valueText, params System.Windows.Shapes.Path[] arcs)
    {
        var canvas = new Canvas { Width = 120, Height = 100 };
        foreach (var arc in arcs)
            canvas.Children.Add(arc);
        Canvas.SetLeft(valueText, 48);
        Canvas.SetTop(valueText, 80);
        canvas.Children.Add(valueText);
        return canvas;
    }

    /// <summary>
    /// Puts the value text above the slider and the band name, centred, below it.
    /// </summary>
    private static StackPanel CreateEqBand(string label, TextBlock valueText, Slider slider) =>
        CreateColumn(valueText, slider, new TextBlock { Text = label, HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
}
