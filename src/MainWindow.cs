/*
 * Hosts the main window's shell behaviour: the window and tray icons, tray menu commands,
 * mouse-wheel scrolling, hiding to the tray, and the startup sequence run when the window loads.
 * The constructor wires window events, builds the tray icon and creates two timers without
 * starting them. MainWindow_Loaded then fills controls and defaults in a fixed order, restores
 * saved settings if it can, checks the trial, and offers device selection before any status text
 * is shown. Tray commands read shared state through IsMappingRunning and allowClose, and end by
 * restoring the window or calling Close.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System;
using System.IO;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Text.Json;
using NAudio.Wave;
using NAudio.CoreAudioApi;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace AudioMapper
{
    public partial class MainWindow : Window
    {
        private readonly DispatcherTimer levelDecayTimer;
        private readonly DispatcherTimer transportDiagnosticTimer;
        private readonly MMDeviceEnumerator enumerator = new();
        /// <summary>
        /// Fixed at eight entries, which matches the eight values passed to SetChannelLevels when
        /// the window loads.
        /// </summary>
        private readonly float[] channelLevels = new float[8];
        private readonly bool[] activeSpeakers = new bool[8];
        /// <summary>
        /// Sized for two rows by eight columns; ApplyDefaultRoutes passes index pairs (0,0) and
        /// (1,1) to SetRoute.
        /// </summary>
        private readonly bool[,] routeMatrix = new bool[2, 8];
        private readonly Dictionary<string, WaveFormat> renderDeviceMixFormats = new();
        private const int MaxProcessingSampleRate = 48000;
        /// <summary>
        /// Keys are compared with OrdinalIgnoreCase, so preset names that differ only in letter
        /// case count as the same entry.
        /// </summary>
        private readonly Dictionary<string, PresetFile> customPresets = new(StringComparer.OrdinalIgnoreCase);
        private List<SourceDeviceOption> sourceDevices = new();
        private List<MMDevice> renderDevices = new();
        private SourceDeviceOption? sourceDevice;
        private MMDevice? outputDevice;
        private IWaveIn? sourceCapture;
        private BufferedWaveProvider? bufferedWaveProvider;
        private MixedWaveProvider? mixedWaveProvider;
        private IWavePlayer? wavePlayer;
        private bool suppressPresetSelection;
        private bool uiReady;
        private long capturedBytes;
        private DateTime mappingStartedAtUtc;
        private DateTime lastInputSignalAtUtc;
        private bool diagnosticHintShown;
        private bool allowClose;
        private bool trayHintShown;
        private bool suppressEndpointVolumeSync;
        private bool suppressSpeakerActivationEvents;
        private bool suppressWalkthroughAutoOpen;
        private bool trialExpired;
        private int trialDaysRemaining;
        private IWavePlayer? speakerTestPlayer;
        private Forms.NotifyIcon? trayIcon;
        private MMDevice? subscribedSourceVolumeDevice;
        private MMDevice? subscribedOutputVolumeDevice;
        private AudioEndpointVolumeNotificationDelegate? sourceVolumeNotificationHandler;
        private AudioEndpointVolumeNotificationDelegate? outputVolumeNotificationHandler;
        private const int TrialLengthDays = 7;

        /// <summary>
        /// Whether mapping is active depends only on sourceCapture being non-null, so the tray Stop
        /// and Exit commands trust whatever code sets or clears that field.
        /// </summary>
        private bool IsMappingRunning => sourceCapture != null;
        /// <summary>
        /// The ?. together with == true treats a missing control, or a null IsChecked or
        /// IsExpanded, as false.
        /// </summary>
        private bool AreDetailedMonitorsEnabled => DetailedMonitorsToggle?.IsChecked == true;
        private bool UsePerChannelEqMode => PerChannelEqModeToggle?.IsChecked == true;
        private bool AreSpeakerMetersVisible => SpeakerPairsExpander?.IsExpanded == true;

        /// <summary>
        /// Both paths are resolved against AppContext.BaseDirectory rather than the current working
        /// directory.
        /// </summary>
        private static readonly string AppIconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "SoundBossApp.ico");
        private static readonly string TrayIconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "Tray.ico");

        private void ApplyWindowIcon()
        {
            // The embedded pack resource is tried first, and any exception from it is swallowed so
            // the copy on disk can be tried next; if that file is absent, the icon is left
            // unchanged.
            try
            {
                Icon = BitmapFrame.Create(new Uri("pack://application:,,,/Assets/SoundBossApp.ico", UriKind.Absolute));
                return;
            }
            catch
            {
            }

            if (!System.IO.File.Exists(AppIconPath))
            {
                return;
            }

            Icon = BitmapFrame.Create(new Uri(AppIconPath, UriKind.Absolute));
        }

        public MainWindow()
        {
            InitializeComponent();
            Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;
            Closed += MainWindow_Closed;
            StateChanged += MainWindow_StateChanged;
            // The icons and the tray are set up in the constructor, so the tray menu exists before
            // Loaded runs.
            ApplyWindowIcon();
            InitializeTrayIcon();

            // Both timers are only created and given their Tick handlers here; starting them is
            // left to other code.
            levelDecayTimer = new DispatcherTimer
            {
                Interval = CompactMonitorInterval
            };
            levelDecayTimer.Tick += LevelDecayTimer_Tick;

            transportDiagnosticTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(2)
            };
            transportDiagnosticTimer.Tick += TransportDiagnosticTimer_Tick;
        }

        private void InitializeTrayIcon()
        {
            trayIcon = new Forms.NotifyIcon
            {
                Text = "SoundBoss",
                Visible = true,
                Icon = LoadTrayDrawingIcon()
            };
            trayIcon.DoubleClick += TrayIcon_DoubleClick;

            var menu = new Forms.ContextMenuStrip();
            menu.Items.Add("Open SoundBoss", null, (_, _) => RestoreFromTray());
            // Stop and Exit are routed through Dispatcher.Invoke so they run on the window's
            // dispatcher, while Open calls RestoreFromTray directly.
            menu.Items.Add("Stop Mapping", null, (_, _) => Dispatcher.Invoke(StopMappingFromTray));
            menu.Items.Add("Exit SoundBoss", null, (_, _) => Dispatcher.Invoke(ExitFromTray));
            trayIcon.ContextMenuStrip = menu;
        }

        private Drawing.Icon LoadTrayDrawingIcon()
        {
            // The lookup order is Tray.ico, then the app icon, then the system application icon; a
            // load failure also falls through to the system icon.
            try
            {
                if (File.Exists(TrayIconPath))
                {
                    return new Drawing.Icon(TrayIconPath);
                }

                if (File.Exists(AppIconPath))
                {
                    return new Drawing.Icon(AppIconPath);
                }
            }
            catch
            {
            }

            return Drawing.SystemIcons.Application;
        }

        private void TrayIcon_DoubleClick(object? sender, EventArgs e)
        {
            RestoreFromTray();
        }

        private void RestoreFromTray()
        {
            // Undoes MinimizeToTray: the window returns to the taskbar, is shown, is un-minimized,
            // and is then brought to the front.
            ShowInTaskbar = true;
            Show();

            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }

            Activate();
            Focus();
        }

        private void SessionScrollViewer_PreviewMouseWheel(object? sender, MouseWheelEventArgs e)
        {
            ScrollViewerWithMouseWheel(sender as ScrollViewer, e);
        }

        private void MainContentScrollViewer_PreviewMouseWheel(object? sender, MouseWheelEventArgs e)
        {
            ScrollViewerWithMouseWheel(sender as ScrollViewer, e);
        }

        private static void ScrollViewerWithMouseWheel(ScrollViewer? scrollViewer, MouseWheelEventArgs e)
        {
            // Returns early without setting Handled when there is nothing to scroll, so the wheel
            // event keeps moving to other handlers.
            if (scrollViewer == null || scrollViewer.ScrollableHeight <= 0)
            {
                return;
            }

            // The step is 16 px per system wheel line, with a floor of 24 px; for example 3 lines
            // gives 48 px, and 1 line gives 16, which is raised to 24. Only the sign of e.Delta is
            // used, not its size.
            var scrollDelta = Math.Max(24, SystemParameters.WheelScrollLines * 16);
            var targetOffset = e.Delta < 0
                ? Math.Min(scrollViewer.VerticalOffset + scrollDelta, scrollViewer.ScrollableHeight)
                : Math.Max(scrollViewer.VerticalOffset - scrollDelta, 0);

            // When already at the top or bottom, the offset changes by less than half a pixel, so
            // the event is left unhandled and an outer element can scroll instead.
            if (Math.Abs(targetOffset - scrollViewer.VerticalOffset) < 0.5)
            {
                return;
            }

            scrollViewer.ScrollToVerticalOffset(targetOffset);
            e.Handled = true;
        }

        private void MinimizeToTray(string balloonText)
        {
            ShowInTaskbar = false;
            Hide();

            // trayHintShown is set after the first balloon, so later hides skip the balloon; the
            // tip is requested for 3000 ms.
            if (trayIcon != null && !trayHintShown)
            {
                trayIcon.BalloonTipTitle = "SoundBoss";
                trayIcon.BalloonTipText = balloonText;
                trayIcon.ShowBalloonTip(3000);
                trayHintShown = true;
            }
        }

        private void StopMappingFromTray()
        {
            // Does nothing when not mapping, so it can be chosen from the tray menu at any time.
            if (!IsMappingRunning)
            {
                return;
            }

            // Audio is torn down before the transport UI and diagnostics are refreshed, so both
            // read the stopped state; the window is restored last so the status is visible.
            CleanupAudio();
            UpdateTransportUi(isRunning: false);
            UpdateTransportDiagnostics();
            SetStatus("Stopped", "Audio mapping stopped.");
            RestoreFromTray();
        }

        private void ExitFromTray()
        {
            // Exiting is refused while mapping runs; the window is brought back so the message box
            // has a visible owner.
            if (IsMappingRunning)
            {
                RestoreFromTray();
                MessageBox.Show(this, "SoundBoss is still mapping audio. Stop mapping before exiting.", "Mapping Active", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // allowClose is set before Close, and the tray icon is disposed and nulled first, so
            // nothing can reach it after the window closes.
            allowClose = true;
            trayIcon?.Dispose();
            trayIcon = null;
            Close();
        }

        private void MainWindow_Loaded(object? sender, RoutedEventArgs e)
        {
            // Defaults go in first; TryLoadSettings further down may replace them.
            SetChannelLevels(1f, 1f, 0.8f, 0.5f, 0.7f, 0.7f, 0.6f, 0.6f);
            ApplyDefaultRoutes();
            // Set while no output device is chosen, so the default is not written to the endpoint.
            sliderMasterVolume.Value = 100;
            LoadRenderDevices();
            InitializeSpeakerLayoutControls();
            ApplyDefaultPairSettings();
            ApplyActiveSpeakerSelection(BuildDefaultActiveSpeakerMap(2), refreshMeters: false);
            // Ten EQ bands, each set to 0.
            SetEqBands(new double[10]);
            SelectLatencyProfile(AudioCapture.DiagRuntimeState.DefaultLatencyProfileId);
            LoadCustomPresets();
            ReloadSessionMappings(checkByProcessName: true);

            // Only when no previous session is restored does the UI get refreshed from state and
            // the first preset selected.
            var restoredSession = TryLoadSettings();
            if (!restoredSession)
            {
                UpdateUiFromState();
                PresetComboBox.SelectedIndex = 0;
            }

            InitializeTrialState();

            // uiReady becomes true only after all of the setup and the settings restore above have
            // run.
            uiReady = true;

            // When this returns false, transport UI, status text and the walkthrough are all
            // skipped; the master slider still takes the kept output's volume, as a confirmed
            // choice gives it.
            if (!ShowDeviceSelectionPopup(showWhenNoDevices: true))
            {
                ApplyDeviceVolumeFromSelection();
                RefreshEndpointVolumeNotifications();
                return;
            }

            UpdateTransportUi(isRunning: false);
            UpdateTransportDiagnostics();

            // One of three messages is chosen: no source found, source ready with the session
            // restored, or source ready as a fresh start; each gets the trial suffix.
            SetStatus(
                "Idle",
                sourceDevice != null
                    ? restoredSession
                        ? $"Ready to map audio from {sourceDevice.DisplayName}. Previous session restored.{GetTrialStatusSuffix()}"
                        : $"Ready to map audio from {sourceDevice.DisplayName}.{GetTrialStatusSuffix()}"
                    : "No active SoundBoss virtual source or recording endpoints were found." + GetTrialStatusSuffix());

            // An expired trial overwrites the Idle status just set and shows a modal notice.
            if (trialExpired)
            {
                SetStatus("Trial Expired", "This SoundBoss trial has ended. Install or unlock a full version to start mapping again.");
                MessageBox.Show(this, "Your 7-day SoundBoss trial has expired. The app can still open, but audio mapping is disabled until you install or unlock a full version.", "SoundBoss Trial Expired", MessageBoxButton.OK, MessageBoxImage.Information);
            }

            if (!suppressWalkthroughAutoOpen)
            {
                // Queued at Background priority, so the walkthrough check runs after the rest of
                // Loaded and the work already pending on the dispatcher.
                Dispatcher.BeginInvoke(new Action(MaybeShowWalkthroughOnStartup), DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Routes input 0 to output 0 and input 1 to output 1, then syncs the route buttons so they
        /// match the new state.
        /// </summary>
        private void ApplyDefaultRoutes()
        {
            SetRoute(0, 0, true);
            SetRoute(1, 1, true);
            SyncRouteButtonsFromState();
        }
    }
}
