/*
 * Declares the window's controls as internal fields, each created by its initializer when
 * MainWindow is constructed, and WireLayoutEvents attaches their handlers. Buttons route to click
 * handlers; text boxes mostly report on LostFocus, most check boxes on both Checked and Unchecked,
 * and combo boxes on SelectionChanged. Most parameter inputs share OnMachiningParamChanged, the
 * search inputs share OnSearchCriteriaChanged and the rotary inputs share
 * RotaryIndexingSettingChanged. Subscriptions live on these exact instances, so assigning a new
 * control to a field after wiring leaves that control without handlers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace CalneDex;

public partial class MainWindow : Window
{
    /// <summary>
    /// ToolBarScrollViewer and TopToolBarHost hold the top toolbar; only the scroll viewer gets a
    /// handler, for its wheel input.
    /// </summary>
    internal ScrollViewer ToolBarScrollViewer = new();
    internal StackPanel TopToolBarHost = new();
    internal Button BtnHelpCenter = new();
    internal Button BtnToggleGuide = new();
    internal Button BtnOpenDxfTop = new();
    internal Button BtnExportDxfTop = new();
    internal Button BtnSaveNcTop = new();
    internal Button BtnSortTop = new();
    internal Button BtnNestPreviewTop = new();
    internal Button BtnNestResetTop = new();
    internal Button BtnOpenNcViewer = new();
    internal Button BtnSimulateTop = new();
    /// <summary>
    /// TxtSimulateTopIcon is a separate TextBlock with no handler of its own; BtnSimulateTop alone
    /// raises the simulate click.
    /// </summary>
    internal TextBlock TxtSimulateTopIcon = new();
    internal Button BtnSimStepTop = new();
    internal Button BtnMeasure = new();
    internal Border TopAdaptiveToolBarSeparator = new();
    internal StackPanel AdaptiveToolBarPanel = new();
    internal Button BtnDrawPointTop = new();
    internal Button BtnDrawLineTop = new();
    internal Button BtnDrawCircleTop = new();
    /// <summary>
    /// These toolbar entries are ToggleButtons rather than Buttons, so each keeps an IsChecked
    /// state between clicks, as do BtnDeleteModeTop and Btn4AxisNoCoreTop below.
    /// </summary>
    internal ToggleButton BtnDrawCustomLeadTop = new();
    internal ToggleButton BtnSerialPunchTop = new();
    internal ToggleButton BtnLineCutTop = new();
    internal ToggleButton BtnLocalSkimTop = new();
    internal Button BtnTrimTop = new();
    internal Button BtnExtendTop = new();
    internal Button BtnJoinChainTop = new();
    internal Button BtnBreakSplitTop = new();
    internal Button BtnRemoveDuplicatesTop = new();
    internal Button BtnTestArcFitTop = new();
    internal ToggleButton BtnDeleteModeTop = new();
    internal Button BtnFilletTop = new();
    internal Button BtnChamferTop = new();
    internal Button BtnBoundingBoxTop = new();
    internal Button BtnSnapTop = new();
    internal Button BtnVarTaperTop = new();
    internal Button BtnSyncLineTop = new();
    internal Button BtnNoCoreTop = new();
    internal Button BtnPartialNoCoreTop = new();
    internal ToggleButton Btn4AxisNoCoreTop = new();
    internal Button BtnGearAddTop = new();
    internal Button BtnNewDocument = new();
    internal Button BtnRenameDocument = new();
    internal Button BtnCloseDocument = new();
    /// <summary>
    /// TabDocuments reports tab switches through TabDocuments_SelectionChanged; because
    /// SelectionChanged is a bubbling routed event, a selection change in any ComboBox or other
    /// Selector inside a tab's content also reaches that handler.
    /// </summary>
    internal TabControl TabDocuments = new();
    internal Grid WorkspaceRootGrid = new();
    /// <summary>
    /// LeftToolBarPanel is a Border whose MouseEnter and MouseLeave are wired below;
    /// LeftToolBarPanelTranslate moves nothing until it is assigned as a RenderTransform, and
    /// BtnLeftToolbarPin is a toggle whose state has already flipped when its Click handler runs.
    /// </summary>
    internal Border LeftToolBarPanel = new();
    internal TranslateTransform LeftToolBarPanelTranslate = new();
    internal ScrollViewer LeftToolBarScrollViewer = new();
    internal ToggleButton BtnLeftToolbarPin = new();
    internal StackPanel LeftToolBarHost = new();
    /// <summary>
    /// The 3D view: a HelixViewport3D with a directional light, a ModelVisual3D container, a
    /// LinesVisual3D and a SphereVisual3D; only viewPort's mouse wheel is wired in
    /// WireLayoutEvents.
    /// </summary>
    internal HelixToolkit.Wpf.HelixViewport3D viewPort = new();
    internal System.Windows.Media.Media3D.DirectionalLight ViewportHeadLight = new();
    internal System.Windows.Media.Media3D.ModelVisual3D modelContainer = new();
    internal HelixToolkit.Wpf.LinesVisual3D NcPathVisual = new();
    internal HelixToolkit.Wpf.SphereVisual3D WireHeadVisual = new();
    /// <summary>
    /// Overlay shapes and canvases drawn over the viewport; WireLayoutEvents attaches no events to
    /// any of them, so they only change when code sets their properties.
    /// </summary>
    internal Canvas selectionCanvas = new();
    internal System.Windows.Shapes.Rectangle selectionBox = new();
    internal System.Windows.Shapes.Line measureGuideLine = new();
    internal System.Windows.Shapes.Ellipse arcCenterDot = new();
    internal Border measureTextBorder = new();
    internal TextBlock measureText = new();
    internal ItemsControl EventOverlay = new();
    internal Canvas EventCanvas = new();
    internal Canvas ArrowCanvas = new();
    internal Border OperationGuidePanel = new();
    internal ScrollViewer OperationGuideScrollViewer = new();
    internal Border ConsoleGuideBorder = new();
    internal TextBlock ConsoleGuideDetailTitle = new();
    internal TextBlock ConsoleGuideDetailContent = new();
    internal Canvas CoordTriad = new();
    internal RotateTransform CoordTriadRotate = new();
    internal System.Windows.Shapes.Line TriadAxisX = new();
    internal System.Windows.Shapes.Line TriadAxisY = new();
    internal Border LogOverlay = new();
    internal TextBlock TxtLog = new();
    internal Grid QuickGenerateActivity = new();
    internal TextBlock TxtQuickGenerateActivity = new();
    internal Border TopWarningOverlay = new();
    internal TextBlock TxtTopWarning = new();
    /// <summary>
    /// EditPopup parts; key input is split between the container's KeyDown and the two parameter
    /// boxes' PreviewKeyDown, and dragging starts from EditPopupHeader only.
    /// </summary>
    internal Popup EditPopup = new();
    internal StackPanel EditPopupContainer = new();
    internal Grid EditPopupHeader = new();
    internal TextBlock LblEditModeTitle = new();
    internal TextBlock LblScaleMode = new();
    internal ComboBox CmbScaleMode = new();
    internal TextBlock LblParam1 = new();
    internal TextBox TxtParam1 = new();
    internal TextBlock LblParam2 = new();
    internal TextBox TxtParam2 = new();
    internal Button BtnApplyEdit = new();
    internal Button BtnCancelEdit = new();
    internal Popup SimSpeedPopup = new();
    internal Slider SldSimSpeed = new();
    internal Popup UKeyActionPopup = new();
    internal StackPanel UKeyPopupContainer = new();
    internal Grid UKeyPopupHeader = new();
    internal TextBlock TxtUKeyWizardTitle = new();
    internal Button BtnHelpUKeyWizard = new();
    internal TextBlock TxtUKeyStatus = new();
    internal TextBlock UKeyDeltaText = new();
    internal StackPanel UKeyStartReferencePanel = new();
    internal RadioButton RbUKeyManualReference = new();
    internal RadioButton RbUKeyAutoReference = new();
    internal CheckBox ChkUKeyReverse = new();
    internal CheckBox ChkUKeyAlignPhase = new();
    internal Button BtnUKeyGenerate = new();
    internal Button BtnUKeyCancel = new();
    /// <summary>
    /// ConfigPopup holds the parameter tabs; ConfigDragHeader, not ConfigBorder, receives the three
    /// drag mouse handlers despite their ConfigBorder_ names.
    /// </summary>
    internal Popup ConfigPopup = new();
    internal Border ConfigBorder = new();
    internal Border ConfigDragHeader = new();
    internal ToggleButton BtnPin = new();
    internal TabControl TabMainParams = new();
    internal Button BtnHelpParamTech = new();
    internal StackPanel GrpMatchId = new();
    internal TextBox TxtRawTechName = new();
    internal ComboBox CmbMaterial = new();
    internal TextBlock TxtLabelGuideState = new();
    internal ComboBox CmbGuideState = new();
    internal TextBox TxtHeight = new();
    internal TextBlock TxtLabelWireDia = new();
    internal TextBox TxtWireDia = new();
    internal Button BtnHelpCustomStop = new();
    internal StackPanel GrpCustomStop = new();
    internal TextBlock TxtCustomStopLength = new();
    internal ComboBox CmbCustomStopMode = new();
    internal TextBox TxtCustomStopValue = new();
    internal Button BtnAddCustomStop = new();
    internal ItemsControl LstCustomStops = new();
    internal Button BtnHelpTaperPanel = new();
    internal CheckBox ChkTaper = new();
    internal TextBox TxtTaper = new();
    internal CheckBox ChkTaperComp = new();
    internal TextBox TxtTaperComp = new();
    internal CheckBox ChkVariableTaper = new();
    internal Button BtnEditTaperZones = new();
    internal TextBlock TxtVarTaperSummary = new();
    /// <summary>
    /// Unlike the other check boxes, this one is wired through Click in WireLayoutEvents, which
    /// changes when its handler runs.
    /// </summary>
    internal CheckBox UseTaperCompCheckBox = new();
    internal ComboBox CmbUKeySyncMode = new();
    internal CheckBox ChkUKeySlantThreading = new();
    internal Button BtnHelpParamLead = new();
    internal TextBox TxtLeadLen = new();
    internal TextBox TxtExitLen = new();
    internal ComboBox CmbOpenLeadMode = new();
    internal CheckBox ChkOpenRecip = new();
    internal CheckBox ChkOpenEndPause = new();
    internal CheckBox ChkReturnToThreadingHole = new();
    internal Border BorderSkimPlanPanel = new();
    internal ComboBox CmbSkimCount = new();
    internal Button BtnHelpParamSkim = new();
    internal Button BtnHelpParamEvent = new();
    internal CheckBox ChkTabEnable = new();
    internal TextBox TxtStayLen = new();
    internal ComboBox CmbStayLengthMode = new();
    internal CheckBox ChkTabHandlingPause = new();
    internal StackPanel GrpTabCutoff = new();
    internal CheckBox ChkCutoffEnable = new();
    internal TextBox TxtResidualCutoffOffset = new();
    internal StackPanel GrpTabMain = new();
    internal ComboBox CmbTabShape = new();
    internal CheckBox ChkUseFinish = new();
    internal WrapPanel PanelTabWedge = new();
    internal TextBox TxtTabWedgeAngle = new();
    internal TextBox TxtTabWedgeLen = new();
    internal StackPanel PanelAntiDropToggle = new();
    internal CheckBox ChkAntiDropEnable = new();
    internal StackPanel PanelAntiDropDistance = new();
    internal TextBox TxtAntiDropDist = new();
    internal CheckBox ChkDieTakeSlugPauseEnable = new();
    internal Border BorderAngleTemplatePanel = new();
    internal ComboBox CmbAngleTemplate = new();
    internal Button BtnLoadAngleTemplate = new();
    internal Button BtnEditAngleTemplate = new();
    internal Button BtnHelpAngleTemplate = new();
    internal CheckBox ChkSelfIntersectionTrim = new();
    internal Button BtnHelpSelfIntersectTrim = new();
    internal CheckBox ChkShowSimSweep = new();
    internal ColumnDefinition ColStrategyGap = new();
    internal ColumnDefinition ColStrategyDetail = new();
    internal GroupBox GrpStrategyDetail = new();
    internal Grid GridBasicStrategy = new();
    internal TextBlock TxtHeaderExt = new();
    internal TextBlock TxtHeaderInt = new();
    /// <summary>
    /// Ext and Int rows pair a CheckBox with a TextBox for Main and 1 to 4; all twenty of these
    /// controls report to OnMachiningParamChanged.
    /// </summary>
    internal CheckBox ChkExtMain = new();
    internal TextBox TxtParamExtMain = new();
    internal CheckBox ChkIntMain = new();
    internal TextBox TxtParamIntMain = new();
    internal CheckBox ChkExt1 = new();
    internal TextBox TxtParamExt1 = new();
    internal CheckBox ChkInt1 = new();
    internal TextBox TxtParamInt1 = new();
    internal CheckBox ChkExt2 = new();
    internal TextBox TxtParamExt2 = new();
    internal CheckBox ChkInt2 = new();
    internal TextBox TxtParamInt2 = new();
    internal CheckBox ChkExt3 = new();
    internal TextBox TxtParamExt3 = new();
    internal CheckBox ChkInt3 = new();
    internal TextBox TxtParamInt3 = new();
    internal CheckBox ChkExt4 = new();
    internal TextBox TxtParamExt4 = new();
    internal CheckBox ChkInt4 = new();
    internal TextBox TxtParamInt4 = new();
    internal Button BtnHelpParamSmartIdentify = new();
    internal ComboBox CmbMachiningType = new();
    internal ComboBox CmbDefaultType = new();
    internal ComboBox CmbDefaultDirection = new();
    internal TextBox TxtMaxHoleDia = new();
    internal TextBox TxtHoleSearchRadius = new();
    internal CheckBox ChkShowThreadingHoleMarkers = new();
    internal ComboBox CmbOpenSide = new();
    internal Button BtnHelpParamSafety = new();
    internal CheckBox ChkLeadInterferenceCheck = new();
    internal CheckBox ChkCleanAndPreprocessImport = new();
    internal CheckBox ChkAutoFitImport = new();
    internal TextBox TxtAutoFitTol = new();
    internal CheckBox ChkAutoConnectImport = new();
    internal TextBox TxtAutoConnectTol = new();
    internal CheckBox ChkShowGapMarkers = new();
    internal TextBox TxtGapMarkerTol = new();
    internal CheckBox ChkAlertMicro = new();
    internal TextBox TxtAlertMicroTol = new();
    internal TextBox TxtAlertMicroCount = new();
    internal Button BtnHelpParamCoord = new();
    internal ComboBox CmbCoordSystem = new();
    internal Button BtnCoordAdd = new();
    internal Button BtnCoordRename = new();
    internal Button BtnCoordDelete = new();
    internal TextBox TxtCoordOriginX = new();
    internal TextBox TxtCoordOriginY = new();
    internal TextBox TxtCoordRotation = new();
    internal ComboBox CmbCoordWorkOffset = new();
    internal Button BtnCoordOriginZero = new();
    internal Button BtnCoordOriginMouse = new();
    internal Button BtnCoordApply = new();
    internal TextBlock TxtCoordStartToolPoint = new();
    internal Button BtnCoordStartToolPick = new();
    internal Button BtnCoordStartToolClear = new();
    internal Button BtnHelpParamNoCore = new();
    internal TextBox TxtNoCoreStepOver = new();
    internal TextBox TxtNoCoreFinish = new();
    internal TextBox TxtNoCoreKerf = new();
    internal TextBox TxtNoCoreAutoLW = new();
    internal ComboBox CmbNoCoreStart = new();
    internal ComboBox CmbNoCoreStitch = new();
    internal ComboBox CmbNoCorePattern = new();
    internal CheckBox ChkNoCoreAllowMultiHole = new();
    internal Button BtnHelpParamNest = new();
    internal Grid PanelNestLayoutParams = new();
    internal TextBox TxtNestSheetW = new();
    internal TextBox TxtNestSheetH = new();
    internal TextBox TxtNestMargin = new();
    internal TextBox TxtNestSpacing = new();
    internal TextBox TxtNestQty = new();
    internal CheckBox ChkNestRotate = new();
    internal CheckBox ChkNestShowSheet = new();
    internal Button BtnNestPreview = new();
    internal Button BtnNestReset = new();
    internal ComboBox CmbNcSortingMode = new();
    internal StackPanel PanelInterlaceParams = new();
    internal TextBox TxtInterlaceSkipFactor = new();
    internal ComboBox CmbCompensationMode = new();
    internal ComboBox CmbSubroutineMode = new();
    internal TextBlock LblRoughFinishNcOutputMode = new();
    internal ComboBox CmbRoughFinishNcOutputMode = new();
    /// <summary>
    /// The rotary tab inputs below mostly report to the single RotaryIndexingSettingChanged
    /// handler; the wiring block lists the exceptions.
    /// </summary>
    internal TabItem TabRotary = new();
    internal Button BtnHelpRotarySettings = new();
    internal ComboBox CmbRotaryTopology = new();
    internal TextBlock TxtRotaryAxis1Header = new();
    internal TextBox TxtRotaryTiltAddress = new();
    internal ComboBox CmbRotaryTiltDirection = new();
    internal ComboBoxItem ItemRotaryAxis1Positive = new();
    internal ComboBoxItem ItemRotaryAxis1Negative = new();
    internal TextBox TxtRotaryTiltMin = new();
    internal TextBox TxtRotaryTiltMax = new();
    internal CheckBox ChkRotarySpinUnlimited = new();
    internal TextBox TxtRotaryTiltZero = new();
    internal TextBox TxtRotaryTiltCenterX = new();
    internal TextBox TxtRotaryTiltCenterY = new();
    internal TextBox TxtRotaryTiltCenterZ = new();
    internal TextBox TxtRotarySpinDirX = new();
    internal TextBox TxtRotarySpinDirY = new();
    internal TextBox TxtRotarySpinDirZ = new();
    internal TextBlock TxtRotaryAxis2Header = new();
    internal TextBox TxtRotarySpinAddress = new();
    internal ComboBox CmbRotarySpinDirection = new();
    internal ComboBoxItem ItemRotaryAxis2Positive = new();
    internal ComboBoxItem ItemRotaryAxis2Negative = new();
    internal TextBox TxtRotarySpinMin = new();
    internal TextBox TxtRotarySpinMax = new();
    internal CheckBox ChkRotaryAxis2Unlimited = new();
    internal TextBox TxtRotarySpinZero = new();
    internal TextBox TxtRotarySpinPointX = new();
    internal TextBox TxtRotarySpinPointY = new();
    internal TextBox TxtRotarySpinPointZ = new();
    internal TextBox TxtRotaryTiltToSpinX = new();
    internal TextBox TxtRotaryTiltToSpinY = new();
    internal TextBox TxtRotaryTiltToSpinZ = new();
    internal TextBox TxtRotaryMountX = new();
    internal TextBox TxtRotaryMountY = new();
    internal TextBox TxtRotaryMountZ = new();
    internal StackPanel PanelRotaryMountAngle = new();
    internal TextBox TxtRotaryMountAngle = new();
    internal TextBox TxtRotaryLowerGuideZ = new();
    internal TextBox TxtRotaryUpperGuideZ = new();
    internal CheckBox ChkRotaryWireVertical = new();
    internal Button BtnHelpRotaryFunction = new();
    internal ComboBox CmbRotaryFunctionMode = new();
    internal Button BtnCylindricalWrapPreview = new();
    internal StackPanel PanelRotaryIndexingSettings = new();
    internal Grid PanelRotaryIndexingParameters = new();
    internal ComboBox CmbRotaryApplyMode = new();
    internal TextBox TxtRotaryPoseTilt = new();
    internal TextBox TxtRotaryPoseSpin = new();
    internal StackPanel PanelRotaryArraySettings = new();
    internal TextBox TxtRotaryArrayStart = new();
    internal TextBox TxtRotaryArrayStep = new();
    internal TextBox TxtRotaryArrayCount = new();
    internal TextBox TxtRotaryCylinderDiameter = new();
    internal ComboBox CmbRotaryProcessMode = new();
    internal Button BtnRotaryApplyPose = new();
    internal Button BtnRotaryClearPose = new();
    internal TextBlock TxtRotarySelectedPose = new();
    internal Border PanelCylindricalWrapSettings = new();
    /// <summary>
    /// The field has the same name as its type; C# resolves CylindricalWrapPanel by context, so
    /// inside MainWindow the identifier can mean either this field or a static member of the type.
    /// </summary>
    internal CylindricalWrapPanel CylindricalWrapPanel = new();
    internal StackPanel PanelPunchTitle = new();
    internal Grid HeaderGridHB = new();
    internal Grid HeaderGridBQ = new();
    internal ItemsControl IcParamsPunch = new();
    internal StackPanel PanelDieSection = new();
    internal ItemsControl IcParamsDie = new();
    internal Button BtnHelpSysEnv = new();
    internal Button BtnImportLib = new();
    internal ComboBox CmbFactory = new();
    internal CheckBox ChkSupportsAwt = new();
    internal CheckBox ChkRotaryAxisPageEnabled = new();
    internal Button BtnEditRules = new();
    internal TextBlock LblManualPauseCode = new();
    internal TextBox TxtManualPauseCode = new();
    internal TextBox TxtAwtPauseCode = new();
    internal TextBox TxtAwtRethreadCode = new();
    internal TextBlock LblAwtResumeCode = new();
    internal TextBox TxtAwtResumeCode = new();
    internal ComboBox CmbToolbarLayout = new();
    internal Button BtnLicense = new();
    internal Button BtnCheckUpdate = new();
    internal CheckBox ChkAutoCheckUpdates = new();
    internal TabItem TabDebugSettings = new();
    internal CheckBox ChkUKeyDieCenterReference = new();
    internal TextBox TxtNoCoreTopStepOver = new();
    /// <summary>
    /// SortPopup parts; the four fixed-order buttons each have their own handler and key presses go
    /// through SortPopupPanel.
    /// </summary>
    internal Popup SortPopup = new();
    internal Border SortPopupBorder = new();
    internal StackPanel SortPopupPanel = new();
    internal Button BtnFixedOrderAuto = new();
    internal Button BtnFixedOrderShortest = new();
    internal Button BtnFixedOrderPick = new();
    internal Button BtnFixedOrderInsert = new();
    internal TextBlock TxtFixedOrderStatus = new();
    /// <summary>
    /// GearPopup parts; the six gear text boxes share one TextChanged handler rather than the
    /// LostFocus pattern used for most boxes.
    /// </summary>
    internal Popup GearPopup = new();
    internal StackPanel GearPopupContainer = new();
    internal Button BtnHelpParamGear = new();
    internal TextBox TxtGearTeeth = new();
    internal TextBox TxtGearModule = new();
    internal TextBox TxtGearPressure = new();
    internal TextBox TxtGearAddendum = new();
    internal TextBox TxtGearDedendum = new();
    internal TextBox TxtGearSamples = new();
    internal TextBlock TxtCoord = new();
    internal TextBlock TxtSnapIndicator = new();
    internal TextBlock TxtBuildVersion = new();
    internal Grid ImportProgressOverlay = new();
    internal TextBlock TxtImportProgressTitle = new();
    internal TextBlock TxtImportProgressStage = new();
    internal ProgressBar ImportProgressBar = new();
    internal TextBlock TxtImportProgressDetail = new();

    /// <summary>
    /// Run this once, after the field initializers: every line uses +=, so a second call subscribes
    /// each handler again and each event then runs it twice. A control assigned to a field after
    /// this call gets none of these subscriptions.
    /// </summary>
    private void WireLayoutEvents()
    {
        // PreviewMouseDown tunnels from the window down to the pressed element, so
        // MainWindow_PreviewMouseDown sees each press inside the window before the target control
        // handles it, including presses the control later marks handled.
        PreviewMouseDown += MainWindow_PreviewMouseDown;

        // Tunneling PreviewMouseWheel runs before the ScrollViewer's own wheel scrolling; if the
        // handler sets e.Handled, the viewer does not scroll.
        ToolBarScrollViewer.PreviewMouseWheel += ToolBarScrollViewer_PreviewMouseWheel;
        BtnHelpCenter.Click += BtnHelpCenter_Click;
        BtnToggleGuide.Click += BtnToggleGuide_Click;
        BtnOpenDxfTop.Click += BtnOpenDxf_Click;
        BtnExportDxfTop.Click += BtnExportDxf_Click;
        BtnSaveNcTop.Click += BtnSaveNc_Click;
        BtnSortTop.Click += BtnSortTop_Click;
        // BtnNestPreviewTop and BtnNestResetTop share BtnNestPreview_Click and BtnNestReset_Click
        // with BtnNestPreview and BtnNestReset, so one change to either handler affects both
        // buttons.
        BtnNestPreviewTop.Click += BtnNestPreview_Click;
        BtnNestResetTop.Click += BtnNestReset_Click;
        BtnOpenNcViewer.Click += BtnOpenNcViewer_Click;
        BtnSimulateTop.Click += BtnSimulate_Click;
        BtnSimStepTop.Click += BtnSimStep_Click;
        BtnMeasure.Click += BtnMeasure_Click;
        BtnDrawPointTop.Click += BtnDrawPointTop_Click;
        BtnDrawLineTop.Click += BtnDrawLineTop_Click;
        BtnDrawCircleTop.Click += BtnDrawCircleTop_Click;
        // Click on a ToggleButton fires after IsChecked has flipped, so the handler reads the new
        // state; setting IsChecked from code flips the state without raising Click, so these
        // handlers do not run then.
        BtnDrawCustomLeadTop.Click += BtnDrawCustomLeadTop_Click;
        BtnSerialPunchTop.Click += BtnSerialPunchTop_Click;
        BtnLineCutTop.Click += BtnLineCutTop_Click;
        BtnLocalSkimTop.Click += BtnLocalSkimTop_Click;
        BtnTrimTop.Click += BtnTrimTop_Click;
        BtnExtendTop.Click += BtnExtendTop_Click;
        BtnJoinChainTop.Click += BtnJoinChain_Click;
        BtnBreakSplitTop.Click += BtnBreakSplit_Click;
        BtnRemoveDuplicatesTop.Click += BtnRemoveDuplicates_Click;
        BtnTestArcFitTop.Click += BtnTestArcFitTop_Click;
        BtnDeleteModeTop.Click += BtnDeleteModeTop_Click;
        BtnFilletTop.Click += BtnFilletTop_Click;
        BtnChamferTop.Click += BtnChamferTop_Click;
        BtnBoundingBoxTop.Click += BtnBoundingBox_Click;
        BtnSnapTop.Click += BtnSnapTop_Click;
        // BtnVarTaperTop and BtnEditTaperZones both call BtnEditTaperZones_Click, so the toolbar
        // button and the taper group reach one handler.
        BtnVarTaperTop.Click += BtnEditTaperZones_Click;
        BtnSyncLineTop.Click += BtnSyncLineEdit_Click;
        BtnNoCoreTop.Click += BtnNoCoreTop_Click;
        BtnPartialNoCoreTop.Click += BtnPartialNoCore_Click;
        // Btn4AxisNoCoreTop is a ToggleButton while BtnNoCoreTop and BtnPartialNoCoreTop are plain
        // Buttons, so only this one carries a checked state into its handler.
        Btn4AxisNoCoreTop.Click += Btn4AxisNoCoreTop_Click;
        BtnGearAddTop.Click += BtnGearAddTop_Click;
        BtnNewDocument.Click += BtnNewDocument_Click;
        BtnRenameDocument.Click += BtnRenameDocument_Click;
        BtnCloseDocument.Click += BtnCloseDocument_Click;
        TabDocuments.SelectionChanged += TabDocuments_SelectionChanged;
        // SizeChanged fires after layout whenever WorkspaceRootGrid's actual width or height
        // changes, including the first layout pass when it grows from zero to its initial size.
        WorkspaceRootGrid.SizeChanged += WorkspaceRootGrid_SizeChanged;
        // MouseEnter and MouseLeave are direct events on LeftToolBarPanel itself; moving the
        // pointer between its child elements stays inside its bounds and does not raise
        // MouseLeave.
        LeftToolBarPanel.MouseEnter += LeftToolBarPanel_MouseEnter;
        LeftToolBarPanel.MouseLeave += LeftToolBarPanel_MouseLeave;
        LeftToolBarScrollViewer.PreviewMouseWheel += LeftToolBarScrollViewer_PreviewMouseWheel;
        BtnLeftToolbarPin.Click += BtnLeftToolbarPin_Click;
        // viewPort's PreviewMouseWheel runs before HelixViewport3D processes the wheel for
        // zooming, so ViewPort_PreviewMouseWheel acts on each wheel step first and can stop it by
        // marking it handled.
        viewPort.PreviewMouseWheel += ViewPort_PreviewMouseWheel;
        // OperationGuideScrollViewer reuses the left toolbar's wheel handler, so
        // LeftToolBarScrollViewer_PreviewMouseWheel runs for two different scroll viewers and its
        // sender tells which one raised the event.
        OperationGuideScrollViewer.PreviewMouseWheel += LeftToolBarScrollViewer_PreviewMouseWheel;

        // KeyDown on EditPopupContainer bubbles up from focused children, so it only sees keys
        // that TxtParam1, TxtParam2 or other children did not mark handled.
        EditPopupContainer.KeyDown += EditPopup_Container_KeyDown;
        EditPopupHeader.MouseLeftButtonDown += EditPopup_MouseLeftButtonDown;
        CmbScaleMode.SelectionChanged += CmbScaleMode_SelectionChanged;
        // PreviewKeyDown tunnels, so EditPopup_PreviewKeyDown sees each key on the two parameter
        // boxes before the TextBox handles it; both boxes share one handler.
        TxtParam1.PreviewKeyDown += EditPopup_PreviewKeyDown;
        TxtParam2.PreviewKeyDown += EditPopup_PreviewKeyDown;
        BtnApplyEdit.Click += BtnApplyEdit_Click;
        BtnCancelEdit.Click += BtnCancelEdit_Click;

        // Closed fires whenever the popup's IsOpen turns false, whether set by code or by a
        // StaysOpen false dismissal, so UKeyActionPopup_Closed runs on every way out.
        UKeyActionPopup.Closed += UKeyActionPopup_Closed;
        UKeyPopupContainer.KeyDown += UKeyPopup_KeyDown;
        // Loaded can be raised more than once for the same element, as WPF raises it again after
        // each Unloaded, so UKeyPopup_Loaded may run repeatedly.
        UKeyPopupContainer.Loaded += UKeyPopup_Loaded;
        UKeyPopupHeader.MouseLeftButtonDown += UKeyPopupHeader_MouseLeftButtonDown;
        BtnHelpUKeyWizard.Click += BtnHelpUKeyWizard_Click;
        BtnUKeyGenerate.Click += BtnUKeyGenerate_Click;
        BtnUKeyCancel.Click += BtnUKeyCancel_Click;

        // Opened and Closed bracket each display of ConfigPopup, firing on every IsOpen change in
        // the matching direction.
        ConfigPopup.Opened += ConfigPopup_Opened;
        ConfigPopup.Closed += ConfigPopup_Closed;
        // Down, Move and Up form one drag sequence on ConfigDragHeader; MouseMove only reaches the
        // header while the pointer is over it unless the down handler captures the mouse.
        ConfigDragHeader.MouseLeftButtonDown += ConfigBorder_MouseLeftButtonDown;
        ConfigDragHeader.MouseMove += ConfigBorder_MouseMove;
        ConfigDragHeader.MouseLeftButtonUp += ConfigBorder_MouseLeftButtonUp;
        // BtnPin is a ToggleButton, so BtnPin_Click runs after IsChecked has changed and can read
        // the new state from it.
        BtnPin.Click += BtnPin_Click;
        // SelectionChanged bubbles, so TabMainParams_SelectionChanged also receives selection
        // changes from any ComboBox placed inside its tab pages, not only tab switches.
        TabMainParams.SelectionChanged += TabMainParams_SelectionChanged;
        BtnHelpParamTech.Click += BtnHelpParamTech_Click;
        // CmbMaterial, CmbGuideState, TxtHeight, TxtWireDia and, further down, CmbSkimCount feed
        // OnSearchCriteriaChanged rather than OnMachiningParamChanged, so these five go through a
        // separate path.
        CmbMaterial.SelectionChanged += OnSearchCriteriaChanged;
        CmbGuideState.SelectionChanged += OnSearchCriteriaChanged;
        // LostFocus fires when focus leaves the box, not per keystroke, so a typed height or wire
        // diameter is reported only after focus moves elsewhere.
        TxtHeight.LostFocus += OnSearchCriteriaChanged;
        TxtWireDia.LostFocus += OnSearchCriteriaChanged;
        BtnHelpCustomStop.Click += BtnHelpCustomStop_Click;
        // OnMachiningParamChanged is subscribed to LostFocus, Checked, Unchecked and
        // SelectionChanged alike, so its argument parameter must be RoutedEventArgs or a base type
        // for one method to fit both RoutedEventHandler and SelectionChangedEventHandler, and its
        // sender may be a check box, text box or combo box.
        CmbCustomStopMode.SelectionChanged += OnMachiningParamChanged;
        TxtCustomStopValue.LostFocus += OnMachiningParamChanged;
        BtnAddCustomStop.Click += BtnAddCustomStop_Click;

        BtnHelpTaperPanel.Click += BtnHelpTaperPanel_Click;
        // A check box raises Checked and Unchecked separately, so both are subscribed to the same
        // handler, which tells the two apart by IsChecked or by the routed event.
        ChkTaper.Checked += ChkTaper_CheckedChanged;
        ChkTaper.Unchecked += ChkTaper_CheckedChanged;
        TxtTaper.LostFocus += OnMachiningParamChanged;
        ChkTaperComp.Checked += ChkTaperComp_CheckedChanged;
        ChkTaperComp.Unchecked += ChkTaperComp_CheckedChanged;
        TxtTaperComp.LostFocus += OnMachiningParamChanged;
        ChkVariableTaper.Checked += ChkVariableTaper_CheckedChanged;
        ChkVariableTaper.Unchecked += ChkVariableTaper_CheckedChanged;
        BtnEditTaperZones.Click += BtnEditTaperZones_Click;
        // Click fires only on user interaction and after IsChecked has flipped, so setting
        // IsChecked from code does not run UseTaperCompCheckBox_Click, unlike the Checked and
        // Unchecked subscriptions used for the other check boxes.
        UseTaperCompCheckBox.Click += UseTaperCompCheckBox_Click;
        // CmbUKeySyncMode has its own handler, while ChkUKeySlantThreading falls back to the
        // general OnMachiningParamChanged.
        CmbUKeySyncMode.SelectionChanged += CmbUKeySyncMode_SelectionChanged;
        ChkUKeySlantThreading.Checked += OnMachiningParamChanged;
        ChkUKeySlantThreading.Unchecked += OnMachiningParamChanged;

        BtnHelpParamLead.Click += BtnHelpParamLead_Click;
        TxtLeadLen.LostFocus += OnMachiningParamChanged;
        TxtExitLen.LostFocus += OnMachiningParamChanged;
        CmbOpenLeadMode.SelectionChanged += OnMachiningParamChanged;
        ChkOpenRecip.Checked += OnMachiningParamChanged;
        ChkOpenRecip.Unchecked += OnMachiningParamChanged;
        ChkOpenEndPause.Checked += OnMachiningParamChanged;
        ChkOpenEndPause.Unchecked += OnMachiningParamChanged;
        ChkReturnToThreadingHole.Checked += OnMachiningParamChanged;
        ChkReturnToThreadingHole.Unchecked += OnMachiningParamChanged;
        // CmbSkimCount goes to OnSearchCriteriaChanged, matching the search inputs above, not the
        // machining-parameter handler.
        CmbSkimCount.SelectionChanged += OnSearchCriteriaChanged;
        BtnHelpParamSkim.Click += BtnHelpParamSkim_Click;
        BtnHelpParamEvent.Click += BtnHelpParamEvent_Click;

        // ChkTabEnable, ChkCutoffEnable, CmbTabShape, ChkUseFinish and ChkAntiDropEnable have
        // dedicated handlers, while the text boxes and other check boxes beside them use
        // OnMachiningParamChanged.
        ChkTabEnable.Checked += OnTabSettingsChanged;
        ChkTabEnable.Unchecked += OnTabSettingsChanged;
        TxtStayLen.LostFocus += OnMachiningParamChanged;
        CmbStayLengthMode.SelectionChanged += OnMachiningParamChanged;
        ChkTabHandlingPause.Checked += OnMachiningParamChanged;
        ChkTabHandlingPause.Unchecked += OnMachiningParamChanged;
        ChkCutoffEnable.Checked += OnCutoffToggleChanged;
        ChkCutoffEnable.Unchecked += OnCutoffToggleChanged;
        TxtResidualCutoffOffset.LostFocus += OnMachiningParamChanged;
        CmbTabShape.SelectionChanged += OnTabShapeChanged;
        ChkUseFinish.Checked += OnUseFinishChanged;
        ChkUseFinish.Unchecked += OnUseFinishChanged;
        TxtTabWedgeAngle.LostFocus += OnMachiningParamChanged;
        TxtTabWedgeLen.LostFocus += OnMachiningParamChanged;
        ChkAntiDropEnable.Checked += OnAntiDropToggleChanged;
        ChkAntiDropEnable.Unchecked += OnAntiDropToggleChanged;
        TxtAntiDropDist.LostFocus += OnMachiningParamChanged;
        ChkDieTakeSlugPauseEnable.Checked += OnMachiningParamChanged;
        ChkDieTakeSlugPauseEnable.Unchecked += OnMachiningParamChanged;

        // The angle template combo and its load, edit and help buttons each have a dedicated
        // handler; ChkSelfIntersectionTrim joins the general parameter path.
        CmbAngleTemplate.SelectionChanged += CmbAngleTemplate_SelectionChanged;
        BtnLoadAngleTemplate.Click += BtnLoadAngleTemplate_Click;
        BtnEditAngleTemplate.Click += BtnEditAngleTemplate_Click;
        BtnHelpAngleTemplate.Click += BtnHelpAngleTemplate_Click;
        ChkSelfIntersectionTrim.Checked += OnMachiningParamChanged;
        ChkSelfIntersectionTrim.Unchecked += OnMachiningParamChanged;
        BtnHelpSelfIntersectTrim.Click += BtnHelpSelfIntersectTrim_Click;
        // ChkShowSimSweep goes to SimSweepVisibilityChanged instead of OnMachiningParamChanged.
        ChkShowSimSweep.Checked += SimSweepVisibilityChanged;
        ChkShowSimSweep.Unchecked += SimSweepVisibilityChanged;

        // Each check box here subscribes Checked and Unchecked and each text box LostFocus, so
        // adding a level means three subscriptions per side, all to OnMachiningParamChanged.
        ChkExtMain.Checked += OnMachiningParamChanged;
        ChkExtMain.Unchecked += OnMachiningParamChanged;
        TxtParamExtMain.LostFocus += OnMachiningParamChanged;
        ChkIntMain.Checked += OnMachiningParamChanged;
        ChkIntMain.Unchecked += OnMachiningParamChanged;
        TxtParamIntMain.LostFocus += OnMachiningParamChanged;
        ChkExt1.Checked += OnMachiningParamChanged;
        ChkExt1.Unchecked += OnMachiningParamChanged;
        TxtParamExt1.LostFocus += OnMachiningParamChanged;
        ChkInt1.Checked += OnMachiningParamChanged;
        ChkInt1.Unchecked += OnMachiningParamChanged;
        TxtParamInt1.LostFocus += OnMachiningParamChanged;
        ChkExt2.Checked += OnMachiningParamChanged;
        ChkExt2.Unchecked += OnMachiningParamChanged;
        TxtParamExt2.LostFocus += OnMachiningParamChanged;
        ChkInt2.Checked += OnMachiningParamChanged;
        ChkInt2.Unchecked += OnMachiningParamChanged;
        TxtParamInt2.LostFocus += OnMachiningParamChanged;
        ChkExt3.Checked += OnMachiningParamChanged;
        ChkExt3.Unchecked += OnMachiningParamChanged;
        TxtParamExt3.LostFocus += OnMachiningParamChanged;
        ChkInt3.Checked += OnMachiningParamChanged;
        ChkInt3.Unchecked += OnMachiningParamChanged;
        TxtParamInt3.LostFocus += OnMachiningParamChanged;
        ChkExt4.Checked += OnMachiningParamChanged;
        ChkExt4.Unchecked += OnMachiningParamChanged;
        TxtParamExt4.LostFocus += OnMachiningParamChanged;
        ChkInt4.Checked += OnMachiningParamChanged;
        ChkInt4.Unchecked += OnMachiningParamChanged;
        TxtParamInt4.LostFocus += OnMachiningParamChanged;

        BtnHelpParamSmartIdentify.Click += BtnHelpParamSmartIdentify_Click;
        CmbMachiningType.SelectionChanged += OnMachiningParamChanged;
        CmbDefaultType.SelectionChanged += OnMachiningParamChanged;
        CmbDefaultDirection.SelectionChanged += OnMachiningParamChanged;
        TxtMaxHoleDia.LostFocus += OnMachiningParamChanged;
        TxtHoleSearchRadius.LostFocus += OnMachiningParamChanged;
        // ChkShowThreadingHoleMarkers has its own handler, unlike the hole-size and search-radius
        // boxes around it.
        ChkShowThreadingHoleMarkers.Checked += OnThreadingHoleMarkerOptionChanged;
        ChkShowThreadingHoleMarkers.Unchecked += OnThreadingHoleMarkerOptionChanged;
        CmbOpenSide.SelectionChanged += OnMachiningParamChanged;

        BtnHelpParamSafety.Click += BtnHelpParamSafety_Click;
        // ChkLeadInterferenceCheck goes to OnLeadInterferenceCheckChanged; the import and gap
        // options that follow go to OnMachiningParamChanged.
        ChkLeadInterferenceCheck.Checked += OnLeadInterferenceCheckChanged;
        ChkLeadInterferenceCheck.Unchecked += OnLeadInterferenceCheckChanged;
        ChkCleanAndPreprocessImport.Checked += OnMachiningParamChanged;
        ChkCleanAndPreprocessImport.Unchecked += OnMachiningParamChanged;
        ChkAutoFitImport.Checked += OnMachiningParamChanged;
        ChkAutoFitImport.Unchecked += OnMachiningParamChanged;
        TxtAutoFitTol.LostFocus += OnMachiningParamChanged;
        ChkAutoConnectImport.Checked += OnMachiningParamChanged;
        ChkAutoConnectImport.Unchecked += OnMachiningParamChanged;
        TxtAutoConnectTol.LostFocus += OnMachiningParamChanged;
        ChkShowGapMarkers.Checked += OnMachiningParamChanged;
        ChkShowGapMarkers.Unchecked += OnMachiningParamChanged;
        TxtGapMarkerTol.LostFocus += OnMachiningParamChanged;
        ChkAlertMicro.Checked += OnMachiningParamChanged;
        ChkAlertMicro.Unchecked += OnMachiningParamChanged;
        TxtAlertMicroTol.LostFocus += OnMachiningParamChanged;
        TxtAlertMicroCount.LostFocus += OnMachiningParamChanged;

        BtnHelpParamCoord.Click += BtnHelpParamCoord_Click;
        // Coordinate-system combos and buttons each have a handler; TxtCoordOriginX,
        // TxtCoordOriginY and TxtCoordRotation get no subscription here, unlike most text boxes.
        CmbCoordSystem.SelectionChanged += CmbCoordSystem_SelectionChanged;
        BtnCoordAdd.Click += BtnCoordAdd_Click;
        BtnCoordRename.Click += BtnCoordRename_Click;
        BtnCoordDelete.Click += BtnCoordDelete_Click;
        CmbCoordWorkOffset.SelectionChanged += CmbCoordWorkOffset_SelectionChanged;
        BtnCoordOriginZero.Click += BtnCoordOriginZero_Click;
        BtnCoordOriginMouse.Click += BtnCoordOriginMouse_Click;
        BtnCoordApply.Click += BtnCoordApply_Click;
        BtnCoordStartToolPick.Click += BtnCoordStartToolPick_Click;
        BtnCoordStartToolClear.Click += BtnCoordStartToolClear_Click;

        BtnHelpParamNoCore.Click += BtnHelpParamNoCore_Click;
        TxtNoCoreStepOver.LostFocus += OnMachiningParamChanged;
        TxtNoCoreFinish.LostFocus += OnMachiningParamChanged;
        TxtNoCoreKerf.LostFocus += OnMachiningParamChanged;
        TxtNoCoreAutoLW.LostFocus += OnMachiningParamChanged;
        CmbNoCoreStart.SelectionChanged += OnMachiningParamChanged;
        CmbNoCoreStitch.SelectionChanged += OnMachiningParamChanged;
        CmbNoCorePattern.SelectionChanged += OnMachiningParamChanged;
        ChkNoCoreAllowMultiHole.Checked += OnMachiningParamChanged;
        ChkNoCoreAllowMultiHole.Unchecked += OnMachiningParamChanged;

        BtnHelpParamNest.Click += BtnHelpParamNest_Click;
        TxtNestSheetW.LostFocus += OnMachiningParamChanged;
        TxtNestSheetH.LostFocus += OnMachiningParamChanged;
        TxtNestMargin.LostFocus += OnMachiningParamChanged;
        TxtNestSpacing.LostFocus += OnMachiningParamChanged;
        TxtNestQty.LostFocus += OnMachiningParamChanged;
        ChkNestRotate.Checked += OnMachiningParamChanged;
        ChkNestRotate.Unchecked += OnMachiningParamChanged;
        // ChkNestShowSheet uses OnNestSheetVisualOptionChanged, while the other nest inputs use
        // OnMachiningParamChanged.
        ChkNestShowSheet.Checked += OnNestSheetVisualOptionChanged;
        ChkNestShowSheet.Unchecked += OnNestSheetVisualOptionChanged;
        BtnNestPreview.Click += BtnNestPreview_Click;
        BtnNestReset.Click += BtnNestReset_Click;
        // Sorting mode, subroutine mode and rough/finish output mode each have their own
        // SelectionChanged handler; TxtInterlaceSkipFactor and CmbCompensationMode use the general
        // one.
        CmbNcSortingMode.SelectionChanged += CmbNcSortingMode_SelectionChanged;
        TxtInterlaceSkipFactor.LostFocus += OnMachiningParamChanged;
        CmbCompensationMode.SelectionChanged += OnMachiningParamChanged;
        CmbSubroutineMode.SelectionChanged += CmbSubroutineMode_SelectionChanged;
        CmbRoughFinishNcOutputMode.SelectionChanged += CmbRoughFinishNcOutputMode_SelectionChanged;

        BtnHelpRotarySettings.Click += BtnHelpRotarySettings_Click;
        // The rotary inputs wired here report to RotaryIndexingSettingChanged, with
        // CmbRotaryFunctionMode and the help, preview, apply-pose and clear-pose buttons as the
        // exceptions.
        CmbRotaryTopology.SelectionChanged += RotaryIndexingSettingChanged;
        TxtRotaryTiltAddress.LostFocus += RotaryIndexingSettingChanged;
        CmbRotaryTiltDirection.SelectionChanged += RotaryIndexingSettingChanged;
        TxtRotaryTiltMin.LostFocus += RotaryIndexingSettingChanged;
        TxtRotaryTiltMax.LostFocus += RotaryIndexingSettingChanged;
        // ChkRotarySpinUnlimited and ChkRotaryAxis2Unlimited both subscribe Checked and Unchecked,
        // so either toggle direction runs the same rotary handler.
        ChkRotarySpinUnlimited.Checked += RotaryIndexingSettingChanged;
        ChkRotarySpinUnlimited.Unchecked += RotaryIndexingSettingChanged;
        TxtRotaryTiltZero.LostFocus += RotaryIndexingSettingChanged;
        TxtRotaryTiltCenterX.LostFocus += RotaryIndexingSettingChanged;
        TxtRotaryTiltCenterY.LostFocus += RotaryIndexingSettingChanged;
        TxtRotaryTiltCenterZ.LostFocus += RotaryIndexingSettingChanged;
        TxtRotarySpinDirX.LostFocus += RotaryIndexingSettingChanged;
        TxtRotarySpinDirY.LostFocus += RotaryIndexingSettingChanged;
        TxtRotarySpinDirZ.LostFocus += RotaryIndexingSettingChanged;
        TxtRotarySpinAddress.LostFocus += RotaryIndexingSettingChanged;
        CmbRotarySpinDirection.SelectionChanged += RotaryIndexingSettingChanged;
        TxtRotarySpinMin.LostFocus += RotaryIndexingSettingChanged;
        TxtRotarySpinMax.LostFocus += RotaryIndexingSettingChanged;
        ChkRotaryAxis2Unlimited.Checked += RotaryIndexingSettingChanged;
        ChkRotaryAxis2Unlimited.Unchecked += RotaryIndexingSettingChanged;
        TxtRotarySpinZero.LostFocus += RotaryIndexingSettingChanged;
        TxtRotarySpinPointX.LostFocus += RotaryIndexingSettingChanged;
        TxtRotarySpinPointY.LostFocus += RotaryIndexingSettingChanged;
        TxtRotarySpinPointZ.LostFocus += RotaryIndexingSettingChanged;
        TxtRotaryTiltToSpinX.LostFocus += RotaryIndexingSettingChanged;
        TxtRotaryTiltToSpinY.LostFocus += RotaryIndexingSettingChanged;
        TxtRotaryTiltToSpinZ.LostFocus += RotaryIndexingSettingChanged;
        TxtRotaryMountX.LostFocus += RotaryIndexingSettingChanged;
        TxtRotaryMountY.LostFocus += RotaryIndexingSettingChanged;
        TxtRotaryMountZ.LostFocus += RotaryIndexingSettingChanged;
        TxtRotaryMountAngle.LostFocus += RotaryIndexingSettingChanged;
        TxtRotaryLowerGuideZ.LostFocus += RotaryIndexingSettingChanged;
        TxtRotaryUpperGuideZ.LostFocus += RotaryIndexingSettingChanged;
        ChkRotaryWireVertical.Checked += RotaryIndexingSettingChanged;
        ChkRotaryWireVertical.Unchecked += RotaryIndexingSettingChanged;
        BtnHelpRotaryFunction.Click += BtnHelpRotaryFunction_Click;
        CmbRotaryFunctionMode.SelectionChanged += CmbRotaryFunctionMode_SelectionChanged;
        BtnCylindricalWrapPreview.Click += BtnCylindricalWrapPreview_Click;
        CmbRotaryApplyMode.SelectionChanged += RotaryIndexingSettingChanged;
        TxtRotaryArrayStart.LostFocus += RotaryIndexingSettingChanged;
        TxtRotaryArrayStep.LostFocus += RotaryIndexingSettingChanged;
        TxtRotaryArrayCount.LostFocus += RotaryIndexingSettingChanged;
        TxtRotaryCylinderDiameter.LostFocus += RotaryIndexingSettingChanged;
        CmbRotaryProcessMode.SelectionChanged += RotaryIndexingSettingChanged;
        BtnRotaryApplyPose.Click += BtnRotaryApplyPose_Click;
        BtnRotaryClearPose.Click += BtnRotaryClearPose_Click;

        BtnHelpSysEnv.Click += BtnHelpSysEnv_Click;
        // BtnImportLib and CmbFactory use OnImportLibClicked and OnFactoryChanged; ChkSupportsAwt
        // and the pause and AWT code boxes use the general parameter handler.
        BtnImportLib.Click += OnImportLibClicked;
        CmbFactory.SelectionChanged += OnFactoryChanged;
        ChkSupportsAwt.Checked += OnMachiningParamChanged;
        ChkSupportsAwt.Unchecked += OnMachiningParamChanged;
        // ChkRotaryAxisPageEnabled has its own handler rather than RotaryIndexingSettingChanged.
        ChkRotaryAxisPageEnabled.Checked += ChkRotaryAxisPageEnabled_CheckedChanged;
        ChkRotaryAxisPageEnabled.Unchecked += ChkRotaryAxisPageEnabled_CheckedChanged;
        BtnEditRules.Click += BtnEditRules_Click;
        TxtManualPauseCode.LostFocus += OnMachiningParamChanged;
        TxtAwtPauseCode.LostFocus += OnMachiningParamChanged;
        TxtAwtRethreadCode.LostFocus += OnMachiningParamChanged;
        TxtAwtResumeCode.LostFocus += OnMachiningParamChanged;
        CmbToolbarLayout.SelectionChanged += CmbToolbarLayout_SelectionChanged;
        BtnLicense.Click += BtnLicense_Click;
        BtnCheckUpdate.Click += BtnCheckUpdate_Click;
        ChkAutoCheckUpdates.Checked += ChkAutoCheckUpdates_CheckedChanged;
        ChkAutoCheckUpdates.Unchecked += ChkAutoCheckUpdates_CheckedChanged;
        ChkUKeyDieCenterReference.Checked += OnMachiningParamChanged;
        ChkUKeyDieCenterReference.Unchecked += OnMachiningParamChanged;
        // TxtNoCoreTopStepOver is declared among the debug-settings fields and wired here, apart
        // from the other no-core boxes, but to the same general handler.
        TxtNoCoreTopStepOver.LostFocus += OnMachiningParamChanged;

        // SortPopupPanel.KeyDown only receives keys while focus is inside the panel; with nothing
        // focused there, no key reaches SortPopup_KeyDown.
        SortPopupPanel.KeyDown += SortPopup_KeyDown;
        BtnFixedOrderAuto.Click += BtnFixedOrderAuto_Click;
        BtnFixedOrderShortest.Click += BtnFixedOrderShortest_Click;
        BtnFixedOrderPick.Click += BtnFixedOrderPick_Click;
        BtnFixedOrderInsert.Click += BtnFixedOrderInsert_Click;

        // GearPopup_Closed runs whenever GearPopup closes, and GearPopup_KeyDown only sees keys
        // bubbling from focused elements inside GearPopupContainer.
        GearPopup.Closed += GearPopup_Closed;
        GearPopupContainer.KeyDown += GearPopup_KeyDown;
        BtnHelpParamGear.Click += BtnHelpParamGear_Click;
        // TextChanged fires on every edit, including each keystroke and any Text assignment from
        // code, so GearParam_TextChanged runs far more often than the LostFocus handlers and sees
        // partly typed numbers.
        TxtGearTeeth.TextChanged += GearParam_TextChanged;
        TxtGearModule.TextChanged += GearParam_TextChanged;
        TxtGearPressure.TextChanged += GearParam_TextChanged;
        TxtGearAddendum.TextChanged += GearParam_TextChanged;
        TxtGearDedendum.TextChanged += GearParam_TextChanged;
        TxtGearSamples.TextChanged += GearParam_TextChanged;

        // TextBlock has no Click event, so the left-button release serves as one;
        // MouseLeftButtonUp fires even when the press began outside the indicator.
        TxtSnapIndicator.MouseLeftButtonUp += TxtSnapIndicator_Click;
    }
}
