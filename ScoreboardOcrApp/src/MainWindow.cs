/*
 * Hosts the main window: it creates the pipeline coordinator, passes its events to the UI thread,
 * copies the coordinator's profile into the controls and allows capture and outputs only while the
 * licence manager is operational. On load, the profile is copied into the controls, then language
 * and overlays are applied, and only then is the licence checked. Capture starts once a saved or
 * newly entered licence is accepted. A quarter-second timer polls the trial and refreshes the
 * badge, and on timeout it blocks outputs, stops capture and offers activation. Each licence path
 * sets the output dispatcher's OutputsBlockedByLicense flag to match the result.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ScoreboardOcr.App.Localization;
using ScoreboardOcr.Core.Engine;
using ScoreboardOcr.Core.Licensing;
using ScoreboardOcr.Core.Models;
using ScoreboardOcr.Core.Outputs;
using Path = System.IO.Path;

namespace ScoreboardOcr.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Owns capture, the active profile and the output dispatcher; it is created in the constructor
    /// and disposed when the window closes.
    /// </summary>
    private readonly ScoreboardPipelineCoordinator _coordinator;
    private readonly LicenseManager _licenseManager = new();
    /// <summary>
    /// At 250 ms the timer ticks four times a second, so the trial countdown on the badge never
    /// lags by more than a quarter of a second.
    /// </summary>
    private readonly DispatcherTimer _trialTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Bound as the learned-glyph list's ItemsSource in the constructor, so changes to this
    /// collection show up in the list directly.
    /// </summary>
    private readonly ObservableCollection<LearnedGlyphViewItem> _learnedItems = [];
    private List<VmixTitleInputInfo> _discoveredVmixTitles = [];
    private VmixTitleInputInfo? _selectedVmixTitle;

    private readonly Queue<string> _clockLogLines = new();
    private readonly object _clockLogLock = new();
    private volatile bool _clockLogDirty;
    private const int MaxClockLogLines = 600;

    private WriteableBitmap? _wbFull;
    private WriteableBitmap? _wbRect;
    private WriteableBitmap? _wbMask;

    private int _selectedFieldIndex;
    /// <summary>
    /// Starts true so control events raised while the window is still being built are ignored until
    /// loading clears it.
    /// </summary>
    private bool _suppressUiEvents = true;

    private bool _isDrawingRoi;
    private bool _isDrawingAnchorMode;
    private bool _isMovingRois;
    private bool _movingAllRois;
    private int _draggingCornerIndex = -1;
    private Point _roiDragStart;
    private List<(int RoiIndex, double X, double Y)> _roiMoveOrig = [];

    public MainWindow()
    {
        InitializeComponent();
        LstLearnedGlyphs.ItemsSource = _learnedItems;

        _coordinator = new ScoreboardPipelineCoordinator();
        // The handlers below wrap their work in Dispatcher.BeginInvoke, which queues it on the UI
        // thread so controls can be touched whatever thread raised the event.
        _coordinator.UiSnapshotReady += OnPipelineSnapshot;
        _coordinator.StatusMessageChanged += msg => Dispatcher.BeginInvoke(() => TxtStatusMsg.Text = msg);
        _coordinator.LearnedCatalogChanged += () => Dispatcher.BeginInvoke(RefreshLearnedCatalogUi);
        _coordinator.PerspectiveQuadAdjusted += () => Dispatcher.BeginInvoke(() =>
        {
            RedrawPerspectiveOverlay();
            RedrawRoiOverlays();
        });
        // This subscription is not wrapped in BeginInvoke here, so it runs on whatever thread the
        // logic engine raises it from.
        _coordinator.LogicEngine.DiagnosticLogEmitted += OnDiagnosticLogLine;

        _licenseManager.StateChanged += () => Dispatcher.BeginInvoke(UpdateLicenseBadgeUi);
        _trialTimer.Tick += TrialTimer_Tick;

        AppLocalizer.LanguageChanged += OnLanguageChanged;
        Loaded += MainWindow_Loaded;
        // AppLocalizer's event is static and would keep this window reachable, so it is detached
        // here; the trial timer is stopped before the coordinator is disposed.
        Closed += (_, _) =>
        {
            AppLocalizer.LanguageChanged -= OnLanguageChanged;
            _trialTimer.Stop();
            _coordinator.Dispose();
        };
    }

    private void OnLanguageChanged()
    {
        // Queued rather than run inline, so a language change raised from any thread rebuilds the
        // controls on the UI thread.
        _ = Dispatcher.BeginInvoke(ApplyLanguage);
    }

    private void BtnLangToggle_Click(object sender, RoutedEventArgs e)
    {
        AppLocalizer.ToggleLanguage();
    }

    private void ApplyLanguage()
    {
        AppLocalizer.ApplyToLogicalTree(this);
        // The toggle shows the language it will switch to: "ES" while English is active and "EN"
        // otherwise.
        BtnLangToggle.Content = AppLocalizer.IsEnglish ? "ES" : "EN";
        UpdateLicenseBadgeUi();
        LoadSelectedFieldToEditor();
        RefreshFieldsList(null);
        RedrawRoiOverlays();
        RefreshLearnedCatalogUi();
        // The learning button caption is rebuilt from the checkbox state, because
        // ApplyToLogicalTree alone does not reflect the ON/OFF state.
        bool learning = ChkAutoLearnMode.IsChecked == true;
        BtnTopLearningToggle.Content = learning
            ? AppLocalizer.T("● Aprendizaje: ON", "● Learning: ON")
            : AppLocalizer.T("Aprendizaje: OFF", "Learning: OFF");
    }

    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // The profile is copied into the controls first; SyncProfileToControls raises and lowers
        // the suppress flag itself.
        SyncProfileToControls();
        _suppressUiEvents = false;
        ApplyLanguage();
        RefreshFieldsList(null);
        // Selecting the first field gives the field editor a starting target.
        LstFields.SelectedIndex = 0;
        RefreshLearnedCatalogUi();
        RedrawPerspectiveOverlay();
        RedrawRoiOverlays();

        // Without a saved licence, outputs are blocked before the dialog is shown. Cancelling the
        // dialog, or leaving the manager not operational, closes the window before capture ever
        // starts.
        if (!_licenseManager.TryLoadSavedLicense())
        {
            _coordinator.OutputDispatcher.OutputsBlockedByLicense = true;
            LicenseWindow lw = new LicenseWindow(_licenseManager, allowTrialStart: true) { Owner = this };
            if (lw.ShowDialog() != true || !_licenseManager.IsOperational)
            {
                Close();
                return;
            }
        }

        // Reached with either a saved licence or a successful activation, so outputs are unblocked
        // before the timer and capture start.
        _coordinator.OutputDispatcher.OutputsBlockedByLicense = false;
        UpdateLicenseBadgeUi();
        _trialTimer.Start();
        _coordinator.StartCapture();
    }

    private void TrialTimer_Tick(object? sender, EventArgs e)
    {
        // A true result means the trial has run out; on any other tick only the badge is
        // refreshed.
        bool timeout = _licenseManager.TickTrialCheck();
        UpdateLicenseBadgeUi();
        if (!timeout)
            return;

        _coordinator.OutputDispatcher.OutputsBlockedByLicense = true;
        _coordinator.StopCapture();
        BtnStartStop.Content = AppLocalizer.T("Iniciar", "Start");
        TxtStatusMsg.Text = "Modo Trial de 7 minutos finalizado — captura y salidas detenidas.";
        LicenseWindow lw = new LicenseWindow(_licenseManager, allowTrialStart: false) { Owner = this };
        // Only a Full licence resumes capture from here. If the dialog is declined, outputs stay
        // blocked and capture stays stopped.
        if (lw.ShowDialog() == true && _licenseManager.Mode == LicenseMode.Licensed)
        {
            _coordinator.OutputDispatcher.OutputsBlockedByLicense = false;
            UpdateLicenseBadgeUi();
            _coordinator.StartCapture();
            BtnStartStop.Content = AppLocalizer.T("Detener", "Stop");
            TxtStatusMsg.Text = _licenseManager.LastStatusMessage;
        }
    }

    private void UpdateLicenseBadgeUi()
    {
        switch (_licenseManager.Mode)
        {
            case LicenseMode.TrialActive:
                TimeSpan remain = _licenseManager.RemainingTrialTime;
                // Example: 0:45 remaining gives "TRIAL 00:45" and the warning colours; 6:05
                // remaining gives TotalMinutes 6.08, cast to 6, and "TRIAL 06:05".
                bool danger = remain.TotalSeconds <= 60;
                BtnLicenseBadge.Content = $"TRIAL {(int)remain.TotalMinutes:00}:{remain.Seconds:00}";
                BtnLicenseBadge.Background = danger
                    ? new SolidColorBrush(Color.FromRgb(90, 22, 22))
                    : new SolidColorBrush(Color.FromRgb(58, 42, 13));
                BtnLicenseBadge.BorderBrush = danger
                    ? new SolidColorBrush(Color.FromRgb(248, 81, 73))
                    : new SolidColorBrush(Color.FromRgb(255, 184, 0));
                BtnLicenseBadge.Foreground = danger
                    ? new SolidColorBrush(Color.FromRgb(255, 123, 114))
                    : new SolidColorBrush(Color.FromRgb(255, 184, 0));
                BtnLicenseBadge.ToolTip = AppLocalizer.T(
                    "Modo Trial (7 min/sesión) · HWID: " + _licenseManager.MachineId + ". Haz clic para activar.",
                    "Trial Mode (7 min/session) · HWID: " + _licenseManager.MachineId + ". Click to activate.");
                break;
            case LicenseMode.Licensed:
                BtnLicenseBadge.Content = "✓ PRO";
                BtnLicenseBadge.Background = new SolidColorBrush(Color.FromRgb(18, 66, 36));
                BtnLicenseBadge.BorderBrush = new SolidColorBrush(Color.FromRgb(46, 160, 67));
                BtnLicenseBadge.Foreground = new SolidColorBrush(Color.FromRgb(126, 231, 135));
                BtnLicenseBadge.ToolTip = _licenseManager.LastStatusMessage;
                break;
            default:
                BtnLicenseBadge.Content = AppLocalizer.T("ACTIVAR", "ACTIVATE");
                BtnLicenseBadge.Background = new SolidColorBrush(Color.FromRgb(90, 22, 22));
                BtnLicenseBadge.BorderBrush = new SolidColorBrush(Color.FromRgb(248, 81, 73));
                BtnLicenseBadge.Foreground = new SolidColorBrush(Color.FromRgb(255, 123, 114));
                BtnLicenseBadge.ToolTip = AppLocalizer.T(
                    "Trial finalizado o sin licencia. Haz clic para activar.",
                    "Trial expired or unlicensed. Click to activate.");
                break;
        }
    }

    private void BtnLicenseBadge_Click(object sender, RoutedEventArgs e)
    {
        // The dialog offers the trial only while the manager is Unlicensed; in every mode the user
        // may dismiss it.
        LicenseWindow lw = new LicenseWindow(_licenseManager, allowTrialStart: _licenseManager.Mode == LicenseMode.Unlicensed) { Owner = this };
        bool? result = lw.ShowDialog();
        UpdateLicenseBadgeUi();
        // If the licence is operational after an accepted dialog, outputs are unblocked but
        // capture is not restarted. A non-operational licence blocks outputs and stops capture
        // whether or not the dialog was accepted.
        if (result == true && _licenseManager.IsOperational)
        {
            _coordinator.OutputDispatcher.OutputsBlockedByLicense = false;
            TxtStatusMsg.Text = _licenseManager.LastStatusMessage;
        }
        else if (!_licenseManager.IsOperational)
        {
            _coordinator.OutputDispatcher.OutputsBlockedByLicense = true;
            _coordinator.StopCapture();
            BtnStartStop.Content = AppLocalizer.T("Iniciar", "Start");
        }
    }

    /// <summary>
    /// Returns true at once when the licence is already operational. Otherwise it returns true only
    /// if the dialog leaves the manager operational, and in that case it also unblocks outputs; it
    /// never starts capture.
    /// </summary>
    private bool EnsureLicenseOperationalOrPrompt()
    {
        if (_licenseManager.IsOperational)
            return true;
        LicenseWindow lw = new LicenseWindow(_licenseManager, allowTrialStart: false) { Owner = this };
        bool? result = lw.ShowDialog();
        UpdateLicenseBadgeUi();
        if (result == true && _licenseManager.IsOperational)
        {
            _coordinator.OutputDispatcher.OutputsBlockedByLicense = false;
            return true;
        }
        return false;
    }

    private void SyncProfileToControls()
    {
        // The flag is raised for the whole copy so the programmatic assignments below are not
        // taken as user edits, and it is cleared at the end.
        _suppressUiEvents = true;
        ScoreboardProfile p = _coordinator.Profile;

        // The combo box indexes come from enum values, so item order in these combo boxes must
        // match the enum order.
        CmbVideoSource.SelectedIndex = (int)p.VideoSource;
        // Only 50 maps to the second entry; any other preferred rate, for example 25 or 60,
        // selects index 0.
        CmbFps.SelectedIndex = p.PreferredFps == 50 ? 1 : 0;
        CmbBmConnector.SelectedIndex = (int)p.BlackmagicConnector;
        CmbBmConnector.Visibility = p.VideoSource == VideoSourceKind.BlackmagicDeckLink
            ? Visibility.Visible
            : Visibility.Collapsed;
        CmbDevices.Text = p.SelectedDeviceName;
        TxtResizeW.Text = p.RectifiedWidth.ToString();
        TxtResizeH.Text = p.RectifiedHeight.ToString();
        ChkAnchorEnabled.IsChecked = p.Anchor.Enabled;

        // Custom fields with a non-blank vMix target are written into the profile's title map
        // under "custom:" plus CustomKey. This overwrites any earlier entry with that key, and
        // blank targets leave the map untouched.
        foreach (FieldRoiConfig f in p.Fields)
        {
            if (f.IsCustom && !string.IsNullOrWhiteSpace(f.VmixTargetName))
                p.Output.VmixTitleMap["custom:" + f.CustomKey] = f.VmixTargetName;
        }

        ChkInternalSubsec.IsChecked = p.Timing.UseInternalSubsecondsTimer;
        ChkInternalShot.IsChecked = p.Timing.UseInternalShotClockTimer;
        ChkTenthsUnder1Min.IsChecked = p.Timing.ShowClockTenthsUnderOneMinute;
        ChkSubMinuteShift.IsChecked = p.Timing.AutoDetectSubMinuteClockShift;
        ChkShotTenthsUnder5s.IsChecked = p.Timing.ShowShotClockTenthsUnderFiveSeconds;
        ChkAutoBonus.IsChecked = p.Timing.AutoBonusFromTeamFouls;
        // The lists are shown comma-separated; for example, a list holding 24 and 14 becomes "24,
        // 14".
        TxtShotResets.Text = string.Join(", ", p.Timing.AllowedShotClockResets);
        TxtPeriodResets.Text = string.Join(", ", p.Timing.AllowedPeriodMinutesResets);
        TxtConfirmFrames.Text = p.Timing.ResetConfirmFrames.ToString();
        ChkRefereeHold.IsChecked = p.Timing.AllowSteadyRefereeCorrection;
        TxtRefereeHoldMs.Text = p.Timing.SteadyRefereeCorrectionMs.ToString();

        ChkEnableVmixTcp.IsChecked = p.Output.EnableVmixTcpTitle;
        TxtVmixHost.Text = p.Output.VmixTcpHost;
        TxtVmixPort.Text = p.Output.VmixTcpPort.ToString();
        TxtVmixHttpPort.Text = p.Output.VmixHttpPort.ToString();
        CmbVmixTitles.Text = p.Output.VmixTitleInput;
        ChkVmixIndicatorVis.IsChecked = p.Output.VmixToggleIndicatorVisibility;

        // The default title map is built once and passed to every per-field lookup below.
        Dictionary<string, string> vmixDef = OutputConfig.CreateDefaultVmixTitleMap();
        VmixKeyClock.Text = VmixRowFor("clock", p, vmixDef);
        VmixKeyShot.Text = VmixRowFor("shotclock", p, vmixDef);
        VmixKeyHome.Text = VmixRowFor("home_score", p, vmixDef);
        VmixKeyAway.Text = VmixRowFor("away_score", p, vmixDef);
        VmixKeyHomeF.Text = VmixRowFor("home_fouls", p, vmixDef);
        VmixKeyAwayF.Text = VmixRowFor("away_fouls", p, vmixDef);
        VmixKeyPeriod.Text = VmixRowFor("period", p, vmixDef);
        VmixKeyHomeTo.Text = VmixRowFor("home_timeouts", p, vmixDef);
        VmixKeyAwayTo.Text = VmixRowFor("away_timeouts", p, vmixDef);
        VmixKeyHomeB.Text = VmixRowFor("home_bonus", p, vmixDef);
        VmixKeyAwayB.Text = VmixRowFor("away_bonus", p, vmixDef);
        VmixKeyHomeArr.Text = VmixRowFor("home_arrow", p, vmixDef);
        VmixKeyAwayArr.Text = VmixRowFor("away_arrow", p, vmixDef);

        ChkEnableUdp.IsChecked = p.Output.EnableUdpKeyValue;
        TxtUdpHost.Text = p.Output.UdpHost;
        TxtUdpPort.Text = p.Output.UdpPort.ToString();
        ChkEnableXml.IsChecked = p.Output.EnableXmlFile;
        TxtXmlPath.Text = p.Output.XmlFilePath;
        ChkEnableHttpXml.IsChecked = p.Output.EnableHttpXmlEndpoint;
        TxtHttpXmlPort.Text = p.Output.HttpXmlPort.ToString();
        ChkEnableCwHttp.IsChecked = p.Output.EnableCharacterWorksHttpJson;
        TxtCwHttpUrl.Text = p.Output.CharacterWorksHttpEndpoint;

        KeyClock.Text = UdpKeyFor("clock", p, vmixDef);
        KeyShot.Text = UdpKeyFor("shotclock", p, vmixDef);
        KeyHome.Text = UdpKeyFor("home_score", p, vmixDef);
        KeyAway.Text = UdpKeyFor("away_score", p, vmixDef);
        KeyHomeF.Text = UdpKeyFor("home_fouls", p, vmixDef);
        KeyAwayF.Text = UdpKeyFor("away_fouls", p, vmixDef);
        KeyPeriod.Text = UdpKeyFor("period", p, vmixDef);
        KeyPoss.Text = UdpKeyFor("possession", p, vmixDef);
        KeyHomeTo.Text = UdpKeyFor("home_timeouts", p, vmixDef);
        KeyAwayTo.Text = UdpKeyFor("away_timeouts", p, vmixDef);
        KeyHomeB.Text = UdpKeyFor("home_bonus", p, vmixDef);
        KeyAwayB.Text = UdpKeyFor("away_bonus", p, vmixDef);

        // The learning-mode visuals are refreshed while the suppress flag is still raised, so
        // control changes made there are ignored too.
        UpdateLearningModeVisualState();

        _suppressUiEvents = false;
    }

    /// <summary>
    /// The vMix field shown for a key: the profile's title map, else the default map (MainWindow.KeyLookup.cs).
    /// </summary>
    private static string VmixRowFor(string key, ScoreboardProfile p, Dictionary<string, string> vmixDef)
    {
        var scope = new ProfileScope { profile = p, vmixDef = vmixDef };
        return ResolveVmixTitleField(key, ref scope);
    }

    /// <summary>
    /// The key-value output name for a key: the profile's key map, else the key itself (MainWindow.KeyLookup.cs).
    /// </summary>
    private static string UdpKeyFor(string key, ScoreboardProfile p, Dictionary<string, string> vmixDef)
    {
        var scope = new ProfileScope { profile = p, vmixDef = vmixDef };
        return ResolveOutputKey(key, ref scope);
    }
}
