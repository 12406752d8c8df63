/*
 * Builds every named control of the window in code and attaches each one to its event handler. The
 * fields start out as null and are filled only when CreateNamedControls runs. Small factory
 * helpers fix which event each kind of control reports through: Click for buttons, both Checked
 * and Unchecked for check boxes, SelectionChanged for combo boxes and LostFocus for text boxes.
 * Buttons that get no field are created through AddActionButton and held in _actionButtons
 * instead.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace ScoreboardOcr.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// The null! initialiser only silences nullable warnings. Every one of these fields really is
    /// null until CreateNamedControls assigns it, so reading any of them before that call throws a
    /// NullReferenceException.
    /// </summary>
    internal TextBlock TxtTelemetryFps = null!;
    internal TextBlock TxtTelemetryLatency = null!;
    internal TextBlock TxtTelemetryGlitches = null!;
    internal TextBlock TxtTelemetryVmix = null!;
    internal TextBlock TxtTelemetryUdp = null!;
    internal Button BtnLicenseBadge = null!;
    internal Button BtnLangToggle = null!;
    internal ComboBox CmbVideoSource = null!;
    internal ComboBox CmbDevices = null!;
    internal ComboBox CmbBmConnector = null!;
    internal Button BtnRefreshDevices = null!;
    internal ComboBox CmbFps = null!;
    internal Button BtnStartStop = null!;
    internal Button BtnTopLearningToggle = null!;
    internal TextBox TxtResizeW = null!;
    internal TextBox TxtResizeH = null!;
    internal TextBlock TxtStatusMsg = null!;
    internal Grid FullFrameContainer = null!;
    internal Image ImgFullFrame = null!;
    internal Canvas CanvasPerspective = null!;
    internal CheckBox ChkAnchorEnabled = null!;
    internal Button BtnDrawAnchor = null!;
    internal Button BtnLockAnchor = null!;
    internal Button BtnResetAnchorQuad = null!;
    internal TextBlock TxtSanityBanner = null!;
    internal Grid RectifiedContainer = null!;
    internal Image ImgRectified = null!;
    internal Canvas CanvasRois = null!;
    internal TextBlock TxtClockRunBadge = null!;
    internal TextBlock TxtLiveClock = null!;
    internal TextBlock TxtShotRunBadge = null!;
    internal TextBlock TxtLiveShot = null!;
    internal TextBlock TxtHomePossArrow = null!;
    internal TextBlock TxtLiveHomeScore = null!;
    internal TextBlock TxtLiveHomeMeta = null!;
    internal Border BadgeHomeBonus = null!;
    internal TextBlock TxtHomeBonusLabel = null!;
    internal TextBlock TxtLivePeriod = null!;
    internal TextBlock TxtAwayPossArrow = null!;
    internal TextBlock TxtLiveAwayScore = null!;
    internal TextBlock TxtLiveAwayMeta = null!;
    internal Border BadgeAwayBonus = null!;
    internal TextBlock TxtAwayBonusLabel = null!;
    internal TabControl MainTabs = null!;
    internal Button BtnAddCustomParam = null!;
    internal Button BtnRemoveCustomParam = null!;
    internal ListBox LstFields = null!;
    internal TextBlock TxtSelectedFieldTitle = null!;
    internal CheckBox ChkFieldEnabled = null!;
    internal Border PanelCustomParamEditor = null!;
    internal ComboBox CmbCustomKind = null!;
    internal TextBlock TxtCustomKeyBadge = null!;
    internal ComboBox CmbCustomVmixTarget = null!;
    internal ComboBox CmbFieldMode = null!;
    internal ComboBox CmbFieldChannel = null!;
    internal ComboBox CmbMaxDigits = null!;
    internal ComboBox CmbDilate = null!;
    internal CheckBox ChkAutoThreshold = null!;
    internal Slider SldThreshold = null!;
    internal TextBlock TxtThresholdVal = null!;
    internal Slider SldSlant = null!;
    internal TextBlock TxtSlantVal = null!;
    internal ComboBox CmbLearnDigit = null!;
    internal TextBlock TxtInspectedRaw = null!;
    internal Image ImgInspectedMask = null!;
    internal TabItem TabLearning = null!;
    internal CheckBox ChkAutoLearnMode = null!;
    internal TextBlock TxtCatalogStats = null!;
    internal ListBox LstLearnedGlyphs = null!;
    internal Image ImgSelectedLearnedZoom = null!;
    internal TextBlock TxtSelectedGlyphInfo = null!;
    internal CheckBox ChkInternalSubsec = null!;
    internal CheckBox ChkInternalShot = null!;
    internal CheckBox ChkTenthsUnder1Min = null!;
    internal CheckBox ChkSubMinuteShift = null!;
    internal CheckBox ChkShotTenthsUnder5s = null!;
    internal CheckBox ChkAutoBonus = null!;
    internal TextBox TxtShotResets = null!;
    internal TextBox TxtPeriodResets = null!;
    internal TextBox TxtConfirmFrames = null!;
    internal CheckBox ChkRefereeHold = null!;
    internal TextBox TxtRefereeHoldMs = null!;
    internal TextBox TxtVmixHost = null!;
    internal TextBox TxtVmixPort = null!;
    internal TextBox TxtVmixHttpPort = null!;
    internal Button BtnDiscoverVmixTitles = null!;
    internal ComboBox CmbVmixTitles = null!;
    internal CheckBox ChkEnableVmixTcp = null!;
    internal CheckBox ChkVmixIndicatorVis = null!;
    internal TextBlock TxtVmixConnStatus = null!;
    /// <summary>
    /// These thirteen combos come from CreateVmixMapCombo, so each one reports through two
    /// handlers: a selection handler and a focus-loss handler.
    /// </summary>
    internal ComboBox VmixKeyClock = null!;
    internal ComboBox VmixKeyShot = null!;
    internal ComboBox VmixKeyHome = null!;
    internal ComboBox VmixKeyAway = null!;
    internal ComboBox VmixKeyHomeF = null!;
    internal ComboBox VmixKeyAwayF = null!;
    internal ComboBox VmixKeyPeriod = null!;
    internal ComboBox VmixKeyHomeTo = null!;
    internal ComboBox VmixKeyAwayTo = null!;
    internal ComboBox VmixKeyHomeB = null!;
    internal ComboBox VmixKeyAwayB = null!;
    internal ComboBox VmixKeyHomeArr = null!;
    internal ComboBox VmixKeyAwayArr = null!;
    internal TextBlock TxtVmixVarsHeader = null!;
    internal TextBox TxtVmixDiscoveredVars = null!;
    internal TextBox TxtVmixLivePreview = null!;
    internal CheckBox ChkEnableUdp = null!;
    internal TextBox TxtUdpHost = null!;
    internal TextBox TxtUdpPort = null!;
    internal CheckBox ChkEnableXml = null!;
    internal TextBox TxtXmlPath = null!;
    internal CheckBox ChkEnableHttpXml = null!;
    internal TextBox TxtHttpXmlPort = null!;
    internal CheckBox ChkEnableCwHttp = null!;
    internal TextBox TxtCwHttpUrl = null!;
    /// <summary>
    /// These key boxes come from CreateTextBox, so KeyMap_Changed runs when the box loses focus,
    /// not on each keystroke.
    /// </summary>
    internal TextBox KeyClock = null!;
    internal TextBox KeyShot = null!;
    internal TextBox KeyHome = null!;
    internal TextBox KeyAway = null!;
    internal TextBox KeyHomeF = null!;
    internal TextBox KeyAwayF = null!;
    internal TextBox KeyPeriod = null!;
    internal TextBox KeyPoss = null!;
    internal TextBox KeyHomeTo = null!;
    internal TextBox KeyAwayTo = null!;
    internal TextBox KeyHomeB = null!;
    internal TextBox KeyAwayB = null!;
    internal TextBox TxtLivePayloadPreview = null!;
    internal CheckBox ChkPauseLog = null!;
    internal CheckBox ChkVerboseFrameLog = null!;
    internal TextBlock TxtLogCount = null!;
    internal TextBox TxtClockDiagLog = null!;

    // Buttons without a name of their own, kept so their handlers stay attached.
    private readonly List<Button> _actionButtons = new();

    /// <summary>
    /// Each control is constructed, then has its handlers attached, and is assigned to its field.
    /// Nothing here sets content, items or a parent. Handlers are attached at creation, so any
    /// value or selection that code assigns later also raises them.
    /// </summary>
    private void CreateNamedControls()
    {
        TxtTelemetryFps      = new TextBlock();
        TxtTelemetryLatency  = new TextBlock();
        TxtTelemetryGlitches = new TextBlock();
        TxtTelemetryVmix     = new TextBlock();
        TxtTelemetryUdp      = new TextBlock();

        // Controls that need a field are assigned the result of CreateButton. Buttons that need no
        // field go through AddActionButton instead.
        BtnLicenseBadge      = CreateButton(BtnLicenseBadge_Click);
        BtnLangToggle        = CreateButton(BtnLangToggle_Click);
        CmbVideoSource       = CreateComboBox(CmbVideoSource_SelectionChanged);
        CmbDevices           = CreateComboBox(CmbDevices_SelectionChanged);
        CmbBmConnector       = CreateComboBox(CmbBmConnector_SelectionChanged);
        BtnRefreshDevices    = CreateButton(BtnRefreshDevices_Click);
        CmbFps               = CreateComboBox(CmbFps_SelectionChanged);
        BtnStartStop         = CreateButton(BtnStartStop_Click);
        BtnTopLearningToggle = CreateButton(BtnTopLearningToggle_Click);

        // Unnamed buttons are appended to _actionButtons in call order, so the list order matches
        // the order of these calls throughout the method.
        AddActionButton(BtnSaveProfile_Click);
        AddActionButton(BtnLoadProfile_Click);
        AddActionButton(BtnResetArenaQuad_Click);
        AddActionButton(BtnResetFlatQuad_Click);

        // Unlike the configuration text boxes further down, the resize boxes get no focus handler,
        // so typing in them raises nothing from this wiring.
        TxtResizeW = new TextBox();
        TxtResizeH = new TextBox();
        AddActionButton(BtnApplyResize_Click);
        TxtStatusMsg = new TextBlock();

        FullFrameContainer = new Grid();
        // SizeChanged fires on the first layout pass and on every later resize of the container.
        FullFrameContainer.SizeChanged += FullFrameContainer_SizeChanged;
        ImgFullFrame = new Image();

        CanvasPerspective = new Canvas();
        // The down, move and up handlers together form the drag sequence on this canvas.
        CanvasPerspective.MouseLeftButtonDown += CanvasPerspective_MouseLeftButtonDown;
        CanvasPerspective.MouseMove           += CanvasPerspective_MouseMove;
        CanvasPerspective.MouseLeftButtonUp   += CanvasPerspective_MouseLeftButtonUp;

        ChkAnchorEnabled   = CreateCheckBox(ChkAnchorEnabled_Changed);
        BtnDrawAnchor      = CreateButton(BtnDrawAnchor_Click);
        BtnLockAnchor      = CreateButton(BtnLockAnchor_Click);
        BtnResetAnchorQuad = CreateButton(BtnResetAnchorQuad_Click);
        TxtSanityBanner    = new TextBlock();

        RectifiedContainer = new Grid();
        RectifiedContainer.SizeChanged += RectifiedContainer_SizeChanged;
        ImgRectified = new Image();

        CanvasRois = new Canvas();
        // This canvas handles both mouse buttons. It also handles LostMouseCapture, so a handler
        // runs when capture ends without a button-up reaching the canvas.
        CanvasRois.MouseLeftButtonDown  += CanvasRois_MouseLeftButtonDown;
        CanvasRois.MouseRightButtonDown += CanvasRois_MouseRightButtonDown;
        CanvasRois.MouseMove            += CanvasRois_MouseMove;
        CanvasRois.MouseLeftButtonUp    += CanvasRois_MouseLeftButtonUp;
        CanvasRois.MouseRightButtonUp   += CanvasRois_MouseRightButtonUp;
        CanvasRois.LostMouseCapture     += CanvasRois_LostMouseCapture;

        TxtClockRunBadge  = new TextBlock();
        TxtLiveClock      = new TextBlock();
        TxtShotRunBadge   = new TextBlock();
        TxtLiveShot       = new TextBlock();
        TxtHomePossArrow  = new TextBlock();
        TxtLiveHomeScore  = new TextBlock();
        TxtLiveHomeMeta   = new TextBlock();
        BadgeHomeBonus    = new Border();
        TxtHomeBonusLabel = new TextBlock();
        TxtLivePeriod     = new TextBlock();
        TxtAwayPossArrow  = new TextBlock();
        TxtLiveAwayScore  = new TextBlock();
        TxtLiveAwayMeta   = new TextBlock();
        BadgeAwayBonus    = new Border();
        TxtAwayBonusLabel = new TextBlock();

        // Each simulation button has its own handler, so the button itself carries no shared state
        // here.
        AddActionButton(BtnSimToggleClock_Click);
        AddActionButton(BtnSimReset24_Click);
        AddActionButton(BtnSimReset14_Click);
        AddActionButton(BtnSimResetQuarter_Click);
        AddActionButton(BtnSimHome2_Click);
        AddActionButton(BtnSimAway3_Click);
        AddActionButton(BtnSimFoulHome_Click);
        AddActionButton(BtnSimFoulAway_Click);
        AddActionButton(BtnSimTimeoutHome_Click);
        AddActionButton(BtnSimArrow_Click);
        AddActionButton(BtnSimInjectGlitch_Click);

        MainTabs = new TabControl();

        BtnAddCustomParam      = CreateButton(BtnAddCustomParam_Click);
        BtnRemoveCustomParam   = CreateButton(BtnRemoveCustomParam_Click);
        LstFields              = new ListBox();
        // LstFields is a plain ListBox, so its SelectionChanged is hooked directly rather than
        // through CreateComboBox.
        LstFields.SelectionChanged += LstFields_SelectionChanged;
        TxtSelectedFieldTitle  = new TextBlock();
        // FieldSetting_Changed serves both as a RoutedEventHandler for the check boxes and as a
        // SelectionChangedEventHandler for the combos. Method-group variance makes that legal only
        // if its second parameter is RoutedEventArgs or a base of it.
        ChkFieldEnabled        = CreateCheckBox(FieldSetting_Changed);
        PanelCustomParamEditor = new Border();
        CmbCustomKind          = CreateComboBox(CmbCustomKind_SelectionChanged);
        TxtCustomKeyBadge      = new TextBlock();
        CmbCustomVmixTarget    = CreateComboBox(CmbCustomVmixTarget_SelectionChanged);
        // The target combo reports through two paths: selection changes go to its own handler, and
        // losing focus goes to a second one.
        CmbCustomVmixTarget.LostFocus += CmbCustomVmixTarget_LostFocus;
        CmbFieldMode           = CreateComboBox(FieldSetting_Changed);
        CmbFieldChannel        = CreateComboBox(FieldSetting_Changed);
        CmbMaxDigits           = CreateComboBox(FieldSetting_Changed);
        CmbDilate              = CreateComboBox(FieldSetting_Changed);
        ChkAutoThreshold       = CreateCheckBox(FieldSetting_Changed);

        SldThreshold = new Slider();
        // A Slider raises ValueChanged on user drags and also whenever code assigns Value, so
        // these handlers run for both.
        SldThreshold.ValueChanged += SldThreshold_ValueChanged;
        TxtThresholdVal = new TextBlock();
        SldSlant = new Slider();
        SldSlant.ValueChanged += SldSlant_ValueChanged;
        TxtSlantVal = new TextBlock();

        // CmbLearnDigit gets no handler, so changing its selection raises nothing from this
        // wiring.
        CmbLearnDigit = new ComboBox();
        AddActionButton(BtnLearnGlyph_Click);
        TxtInspectedRaw  = new TextBlock();
        ImgInspectedMask = new Image();

        TabLearning      = new TabItem();
        ChkAutoLearnMode = CreateCheckBox(ChkAutoLearnMode_Changed);
        AddActionButton(BtnCaptureAllVisible_Click);
        AddActionButton(BtnCaptureSelectedField_Click);
        TxtCatalogStats = new TextBlock();
        AddActionButton(BtnClearUnverified_Click);
        AddActionButton(BtnClearAllGlyphs_Click);
        LstLearnedGlyphs = new ListBox();
        LstLearnedGlyphs.SelectionChanged += LstLearnedGlyphs_SelectionChanged;
        ImgSelectedLearnedZoom = new Image();
        TxtSelectedGlyphInfo   = new TextBlock();
        AddActionButton(BtnDeleteSelectedGlyph_Click);
        // Eleven buttons all share BtnAssignDigit_Click. That handler can tell them apart only
        // through its sender argument.
        for (int i = 0; i < 11; i++)
            AddActionButton(BtnAssignDigit_Click);

        // TimingConfig_Changed is shared by check boxes, which fire on toggle, and text boxes,
        // which fire on focus loss. Both are RoutedEventHandler, so one method signature fits
        // both.
        ChkInternalSubsec    = CreateCheckBox(TimingConfig_Changed);
        ChkInternalShot      = CreateCheckBox(TimingConfig_Changed);
        ChkTenthsUnder1Min   = CreateCheckBox(TimingConfig_Changed);
        ChkSubMinuteShift    = CreateCheckBox(TimingConfig_Changed);
        ChkShotTenthsUnder5s = CreateCheckBox(TimingConfig_Changed);
        ChkAutoBonus         = CreateCheckBox(TimingConfig_Changed);
        TxtShotResets        = CreateTextBox(TimingConfig_Changed);
        TxtPeriodResets      = CreateTextBox(TimingConfig_Changed);
        TxtConfirmFrames     = CreateTextBox(TimingConfig_Changed);
        ChkRefereeHold       = CreateCheckBox(TimingConfig_Changed);
        TxtRefereeHoldMs     = CreateTextBox(TimingConfig_Changed);

        TxtVmixHost           = CreateTextBox(VmixConfig_Changed);
        TxtVmixPort           = CreateTextBox(VmixConfig_Changed);
        TxtVmixHttpPort       = CreateTextBox(VmixConfig_Changed);
        BtnDiscoverVmixTitles = CreateButton(BtnDiscoverVmixTitles_Click);
        CmbVmixTitles         = CreateComboBox(CmbVmixTitles_SelectionChanged);
        // CmbVmixTitles reports through two handlers: selection goes to
        // CmbVmixTitles_SelectionChanged, and losing focus goes to the general VmixConfig_Changed.
        CmbVmixTitles.LostFocus += VmixConfig_Changed;
        AddActionButton(BtnVmixAutoMap_Click);
        ChkEnableVmixTcp = CreateCheckBox(VmixConfig_Changed);
        AddActionButton(BtnVmixForceSync_Click);
        ChkVmixIndicatorVis = CreateCheckBox(VmixConfig_Changed);
        TxtVmixConnStatus   = new TextBlock();

        VmixKeyClock   = CreateVmixMapCombo();
        VmixKeyShot    = CreateVmixMapCombo();
        VmixKeyHome    = CreateVmixMapCombo();
        VmixKeyAway    = CreateVmixMapCombo();
        VmixKeyHomeF   = CreateVmixMapCombo();
        VmixKeyAwayF   = CreateVmixMapCombo();
        VmixKeyPeriod  = CreateVmixMapCombo();
        VmixKeyHomeTo  = CreateVmixMapCombo();
        VmixKeyAwayTo  = CreateVmixMapCombo();
        VmixKeyHomeB   = CreateVmixMapCombo();
        VmixKeyAwayB   = CreateVmixMapCombo();
        VmixKeyHomeArr = CreateVmixMapCombo();
        VmixKeyAwayArr = CreateVmixMapCombo();

        TxtVmixVarsHeader     = new TextBlock();
        TxtVmixDiscoveredVars = new TextBox();
        TxtVmixLivePreview    = new TextBox();

        // All output settings share OutputConfig_Changed, whether they come from a check box
        // toggle or a text box losing focus.
        ChkEnableUdp = CreateCheckBox(OutputConfig_Changed);
        TxtUdpHost   = CreateTextBox(OutputConfig_Changed);
        TxtUdpPort   = CreateTextBox(OutputConfig_Changed);
        AddActionButton(BtnForceSend_Click);
        ChkEnableXml = CreateCheckBox(OutputConfig_Changed);
        TxtXmlPath   = CreateTextBox(OutputConfig_Changed);
        AddActionButton(BtnBrowseXml_Click);
        ChkEnableHttpXml = CreateCheckBox(OutputConfig_Changed);
        TxtHttpXmlPort   = CreateTextBox(OutputConfig_Changed);
        ChkEnableCwHttp  = CreateCheckBox(OutputConfig_Changed);
        TxtCwHttpUrl     = CreateTextBox(OutputConfig_Changed);

        KeyClock  = CreateTextBox(KeyMap_Changed);
        KeyShot   = CreateTextBox(KeyMap_Changed);
        KeyHome   = CreateTextBox(KeyMap_Changed);
        KeyAway   = CreateTextBox(KeyMap_Changed);
        KeyHomeF  = CreateTextBox(KeyMap_Changed);
        KeyAwayF  = CreateTextBox(KeyMap_Changed);
        KeyPeriod = CreateTextBox(KeyMap_Changed);
        KeyPoss   = CreateTextBox(KeyMap_Changed);
        KeyHomeTo = CreateTextBox(KeyMap_Changed);
        KeyAwayTo = CreateTextBox(KeyMap_Changed);
        KeyHomeB  = CreateTextBox(KeyMap_Changed);
        KeyAwayB  = CreateTextBox(KeyMap_Changed);

        TxtLivePayloadPreview = new TextBox();
        // ChkPauseLog is the only check box created without CreateCheckBox, so toggling it raises
        // no handler from this wiring.
        ChkPauseLog           = new CheckBox();
        ChkVerboseFrameLog    = CreateCheckBox(ChkVerboseFrameLog_Changed);
        AddActionButton(BtnCopyClockLog_Click);
        AddActionButton(BtnSaveClockLog_Click);
        AddActionButton(BtnClearClockLog_Click);
        TxtLogCount     = new TextBlock();
        TxtClockDiagLog = new TextBox();
    }

    /// <summary>
    /// The button is returned without being stored anywhere. The caller must keep the reference,
    /// either in a field or through AddActionButton.
    /// </summary>
    private static Button CreateButton(RoutedEventHandler onClick)
    {
        var button = new Button();
        button.Click += onClick;
        return button;
    }

    /// <summary>
    /// The button goes only into _actionButtons, so its position in that list is the only way to
    /// reach it afterwards.
    /// </summary>
    private void AddActionButton(RoutedEventHandler onClick)
    {
        _actionButtons.Add(CreateButton(onClick));
    }

    /// <summary>
    /// Checked and Unchecked go to the same handler, so it runs on either transition and must read
    /// IsChecked to learn the new state. Indeterminate is not subscribed, so moving into the third
    /// state raises nothing here.
    /// </summary>
    private static CheckBox CreateCheckBox(RoutedEventHandler onToggle)
    {
        var box = new CheckBox();
        box.Checked   += onToggle;
        box.Unchecked += onToggle;
        return box;
    }

    /// <summary>
    /// SelectionChanged fires on user picks and also when code sets SelectedItem or SelectedIndex,
    /// or changes the items so the selection moves.
    /// </summary>
    private static ComboBox CreateComboBox(SelectionChangedEventHandler onSelection)
    {
        var combo = new ComboBox();
        combo.SelectionChanged += onSelection;
        return combo;
    }

    /// <summary>
    /// LostFocus is used instead of TextChanged, so the handler runs once when the user leaves the
    /// box. Text typed while the box still holds focus has raised nothing yet.
    /// </summary>
    private static TextBox CreateTextBox(RoutedEventHandler onLostFocus)
    {
        var box = new TextBox();
        box.LostFocus += onLostFocus;
        return box;
    }

    /// <summary>
    /// The combo gets the shared VmixMapCombo_SelectionChanged for picks and VmixMap_Changed for
    /// focus loss, so both paths notify the mapping code.
    /// </summary>
    private ComboBox CreateVmixMapCombo()
    {
        var combo = CreateComboBox(VmixMapCombo_SelectionChanged);
        combo.LostFocus += VmixMap_Changed;
        return combo;
    }
}
