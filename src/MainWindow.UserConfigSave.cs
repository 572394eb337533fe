/*
 * Saves the main window's current settings to an XML file. SaveUserConfig reads every relevant
 * control and a few window fields into one new UserConfig object. Where a control is null or its
 * text does not parse, it substitutes a fixed default. It then lets the cylindrical wrap panel add
 * its own values, makes sure the target folder exists, and serializes the object with
 * XmlSerializer. The method does nothing while the _isApplyingUserConfig or _isInitializingUi
 * flags are set. Any failure is shown to the user in a message box and is not passed on to the
 * caller.
 */
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Media.Effects;
using System.Xml.Serialization;
using System.Net.Http;
using System.Security.Cryptography;
using Clipper2Lib;
using HelixToolkit.Wpf;
using netDxf;
using netDxf.Tables;
using WireEdmAlgo;

namespace CalneDex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds the config in one object initializer, so every value is captured from the UI in a
        /// single pass before anything is written. Each control is reached through a
        /// null-conditional, and each number is parsed with TryParse, so a missing control and bad
        /// input behave the same way: the default after the colon is saved. For example, Height
        /// text "abc" saves 40.0. Checkbox reads differ on purpose. "== true" turns an absent or
        /// indeterminate box into false, while "!= false" turns it into true.
        /// </summary>
        private void SaveUserConfig()
        {
            // A single catch covers path resolution, control reads, folder creation and
            // serialization, so a failure at any of these stages ends the save without writing the
            // debug log.
            try
            {
                // Change handlers can fire while saved values are being pushed into the controls
                // or while the UI is still being set up. Returning here keeps such a save from
                // writing a half-filled set of controls back over the stored file.
                if (_isApplyingUserConfig || _isInitializingUi)
                    return;

                // The path is resolved before any UI is read, so a resolution failure goes
                // straight to the catch block.
                var path = ResolveWritableUserConfigPath();
                // Read once and reused below, so both AWT codes depend on the same snapshot of the
                // checkbox. When auto threading is off, both pause codes are stored as empty
                // strings, but the resume code is saved either way.
                bool supportsAwt = ChkSupportsAwt?.IsChecked == true;
                var cfg = new UserConfig
                {
                    Material = (CmbMaterial?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "钢",
                    Height = double.TryParse(TxtHeight?.Text, out double h) ? h : 40.0,
                    WireDia = double.TryParse(TxtWireDia?.Text, out double w) ? w : 0.18,
                    FactoryIndex = CmbFactory?.SelectedIndex ?? 0,
                    SupportsAutoThreading = supportsAwt,
                    ManualPauseCode = string.IsNullOrWhiteSpace(TxtManualPauseCode?.Text) ? "M00" : TxtManualPauseCode.Text.Trim(),
                    AwtPauseCode = supportsAwt ? AwtWireCutCode : string.Empty,
                    AwtRethreadCode = supportsAwt ? AwtWireThreadCode : string.Empty,
                    AwtResumeCode = TxtAwtResumeCode?.Text?.Trim() ?? string.Empty,
                    RotaryAxisPageEnabled = ChkRotaryAxisPageEnabled?.IsChecked == true,
                    ToolbarLayoutIndex = Math.Clamp(CmbToolbarLayout?.SelectedIndex ?? 0, 0, 1),
                    LeftToolbarPinned = _isLeftToolbarPinned,
                    AutoCheckForUpdates = ChkAutoCheckUpdates?.IsChecked != false,
                    UpdateFeedUrl = _updateFeedUrl,
                    GuideStateIndex = CmbGuideState?.SelectedIndex ?? 0,
                    IsTaperEnabled = ChkTaper?.IsChecked == true,
                    TaperAngle = double.TryParse(TxtTaper?.Text, out double ta) ? ta : 0.0,
                    UseTaperComp = ChkTaperComp?.IsChecked == true,
                    TaperCompValue = double.TryParse(TxtTaperComp?.Text, out double tc) ? tc : 0.0,
                    Use4Axis = UseTaperCompCheckBox?.IsChecked == true,
                    LeadLen = double.TryParse(TxtLeadLen?.Text, out double ll) ? ll : 4.0,
                    ExitLen = double.TryParse(TxtExitLen?.Text, out double el) ? el : 2.0,
                    ExitLenUsesMainOffsetDefault = _uiExitLenUsesMainOffsetDefault,
                    StayLen = double.TryParse(TxtStayLen?.Text, out double sl) ? sl : 0.0,
                    StayLengthModeIndex = CmbStayLengthMode?.SelectedIndex ?? 0,
                    UseFinish = ChkUseFinish?.IsChecked == true,
                    EnableTabProtection = ChkTabEnable?.IsChecked == true,
                    TabShapeIndex = CmbTabShape?.SelectedIndex ?? 0,
                    TabWedgeAngle = double.TryParse(TxtTabWedgeAngle?.Text, out double twa) ? twa : 30.0,
                    TabWedgeLength = double.TryParse(TxtTabWedgeLen?.Text, out double twl) ? twl : 2.0,
                    CutoffEnabled = ChkCutoffEnable?.IsChecked == true,
                    ResidualCutoffOffset = string.IsNullOrWhiteSpace(TxtResidualCutoffOffset?.Text)
                        ? (double?)null
                        : (double.TryParse(TxtResidualCutoffOffset.Text, out double rco) ? rco : (double?)null),
                    AntiDropEnabled = ChkAntiDropEnable?.IsChecked == true,
                    AntiDropDistance = double.TryParse(TxtAntiDropDist?.Text, out double ad) ? ad : 1.0,
                    TabHandlingPauseEnabled = ChkTabHandlingPause?.IsChecked != false,
                    DieTakeSlugPauseEnabled = ChkDieTakeSlugPauseEnable?.IsChecked != false,
                    SkimCountIndex = CmbSkimCount?.SelectedIndex ?? 0,
                    ExtCornerIndex = 0,
                    IntCornerIndex = 0,
                    AngleTemplateFileName = _requestedAngleTemplateFileName,
                    MachiningTypeIndex = Math.Clamp(CmbMachiningType?.SelectedIndex ?? 0, 0, 1),
                    DefaultTypeIndex = Math.Clamp(CmbDefaultType?.SelectedIndex ?? 0, 0, 1),
                    MaxHoleDiameter = double.TryParse(TxtMaxHoleDia?.Text, out double mhd) ? mhd : 5.0,
                    HoleSearchRadius = double.TryParse(TxtHoleSearchRadius?.Text, out double hsr) ? hsr : 8.0,
                    DefaultDirectionIndex = CmbDefaultDirection?.SelectedIndex ?? 0,
                    OpenSideIndex = CmbOpenSide?.SelectedIndex ?? 0,
                    OpenLeadModeIndex = GetOpenLeadModeIndexFromUi(),
                    OpenReciprocating = ChkOpenRecip?.IsChecked == true,
                    ReturnToThreadingHoleBeforeCut = ChkReturnToThreadingHole?.IsChecked == true,
                    OpenEndPause = ChkOpenEndPause?.IsChecked == true,
                    DxfZCheckTolerance = _dxfZCheckTolerance,
                    NcViewerPath = _ncViewerPath,
                    OdaFileConverterPath = _odaFileConverterPath,
                    UKeyReverse = ChkUKeyReverse?.IsChecked == true,
                    UKeyAlignPhase = ChkUKeyAlignPhase?.IsChecked == true,
                    UKeySmartFill = GetUKeySyncModeFromUi() != UKeySyncMode.None,
                    UKeySyncModeIndex = (int)GetUKeySyncModeFromUi(),
                    UKeySlantThreading = ChkUKeySlantThreading?.IsChecked == true,
                    UKeyDieCenterReference = ChkUKeyDieCenterReference?.IsChecked == true,
                    EnableSelfIntersectionTrim = ChkSelfIntersectionTrim?.IsChecked == true,
                    CustomStopModeIndex = CmbCustomStopMode?.SelectedIndex ?? 0,
                    CustomStopValue = double.TryParse(TxtCustomStopValue?.Text, out double csv) ? csv : 0.0,
                    ExtMainEnabled = ChkExtMain?.IsChecked == true,
                    Ext1Enabled = ChkExt1?.IsChecked == true,
                    Ext2Enabled = ChkExt2?.IsChecked == true,
                    Ext3Enabled = ChkExt3?.IsChecked == true,
                    Ext4Enabled = ChkExt4?.IsChecked == true,
                    IntMainEnabled = ChkIntMain?.IsChecked == true,
                    Int1Enabled = ChkInt1?.IsChecked == true,
                    Int2Enabled = ChkInt2?.IsChecked == true,
                    Int3Enabled = ChkInt3?.IsChecked == true,
                    Int4Enabled = ChkInt4?.IsChecked == true,
                    ExtMainParam = double.TryParse(TxtParamExtMain?.Text, out double epm) ? epm : 1.0,
                    Ext1Param = double.TryParse(TxtParamExt1?.Text, out double e1) ? e1 : 0.4,
                    Ext2Param = double.TryParse(TxtParamExt2?.Text, out double e2) ? e2 : 0.2,
                    Ext3Param = double.TryParse(TxtParamExt3?.Text, out double e3) ? e3 : ExitLenHoleSafetyMargin,
                    Ext4Param = double.TryParse(TxtParamExt4?.Text, out double e4) ? e4 : 0.04,
                    IntMainParam = double.TryParse(TxtParamIntMain?.Text, out double ipm) ? ipm : 1.0,
                    Int1Param = double.TryParse(TxtParamInt1?.Text, out double i1) ? i1 : 0.4,
                    Int2Param = double.TryParse(TxtParamInt2?.Text, out double i2) ? i2 : 0.2,
                    Int3Param = double.TryParse(TxtParamInt3?.Text, out double i3) ? i3 : ExitLenHoleSafetyMargin,
                    Int4Param = double.TryParse(TxtParamInt4?.Text, out double i4) ? i4 : 0.04,
                    NoCorePatternIndex = CmbNoCorePattern?.SelectedIndex ?? 0,
                    NoCoreStartIndex = CmbNoCoreStart?.SelectedIndex ?? 0,
                    NoCoreStitchIndex = CmbNoCoreStitch?.SelectedIndex ?? 0,
                    NoCoreAllowMultiThreadingHoles = ChkNoCoreAllowMultiHole?.IsChecked != false,
                    NoCoreStepOver = double.TryParse(TxtNoCoreStepOver?.Text, out double ns) ? ns : 0.2,
                    NoCoreTopStepOver = TryParseDoubleFlexible(TxtNoCoreTopStepOver?.Text ?? string.Empty, out double nts) ? nts : 0.0,
                    EnableLeadInterferenceCheck = ChkLeadInterferenceCheck?.IsChecked.GetValueOrDefault() ?? true,
                    CleanAndPreprocessOnImport = ChkCleanAndPreprocessImport?.IsChecked == true,
                    AutoFitOnImport = ChkAutoFitImport?.IsChecked == true,
                    CurveFitTolerance = double.TryParse(TxtAutoFitTol?.Text, out double aft) ? aft : 0.001,
                    AutoConnectOpenSegmentsOnImport = ChkAutoConnectImport?.IsChecked == true,
                    AutoConnectOpenSegmentsTolerance = double.TryParse(TxtAutoConnectTol?.Text, out double act) ? act : 0.01,
                    ShowUnrepairedGapMarkers = ChkShowGapMarkers?.IsChecked == true,
                    UnrepairedGapMarkerTolerance = double.TryParse(TxtGapMarkerTol?.Text, out double gmt) ? gmt : DefaultGapMarkerTolerance,
                    AlertOnMicroSegments = ChkAlertMicro?.IsChecked == true,
                    MicroSegmentThreshold = double.TryParse(TxtAlertMicroTol?.Text, out double mst) ? mst : 0.02,
                    MicroSegmentCountLimit = int.TryParse(TxtAlertMicroCount?.Text, out int mscl) ? mscl : 3,
                    NoCoreFinishAllowance = double.TryParse(TxtNoCoreFinish?.Text, out double nfa) ? nfa : 0.0,
                    NoCoreKerf = double.TryParse(TxtNoCoreKerf?.Text, out double nk) ? nk : 0.0,
                    NoCoreAutoLwThreshold = double.TryParse(TxtNoCoreAutoLW?.Text, out double nsa) ? nsa : 4.0,
                    LastNoCoreStepOver = _lastNoCoreStepOver > ExitLenConstraintTolerance
                        ? _lastNoCoreStepOver
                        : (double.TryParse(TxtNoCoreStepOver?.Text, out double lso) ? lso : 0.2),
                    LastNoCoreFinish = _lastNoCoreFinish >= 0d
                        ? _lastNoCoreFinish
                        : (double.TryParse(TxtNoCoreFinish?.Text, out double lnf) ? lnf : 0.0),
                    ExportHoleList = _exportHoleList,
                    HoleListFormatIndex = _holeListFormatIndex,
                    NestSheetW = double.TryParse(TxtNestSheetW?.Text, out double nsw) ? nsw : _safetyClipperScale,
                    NestSheetH = double.TryParse(TxtNestSheetH?.Text, out double nsh) ? nsh : 500.0,
                    NestMargin = double.TryParse(TxtNestMargin?.Text, out double nmm) ? nmm : 5.0,
                    NestSpacing = double.TryParse(TxtNestSpacing?.Text, out double nsp) ? nsp : 2.0,
                    NestQty = int.TryParse(TxtNestQty?.Text, out int nqty) ? nqty : 1,
                    NestAllowRotate = ChkNestRotate?.IsChecked == true,
                    NestShowSheet = ChkNestShowSheet?.IsChecked.GetValueOrDefault() ?? true,
                    ShowThreadingHoleMarkers = ChkShowThreadingHoleMarkers?.IsChecked.GetValueOrDefault() ?? true,
                    ShowSimSweep = ChkShowSimSweep?.IsChecked != false,
                    NcSortingModeIndex = StoredNcSortingIndexFromUiIndex(CmbNcSortingMode?.SelectedIndex ?? 0),
                    RoughFinishNcOutputModeIndex = Math.Clamp(CmbRoughFinishNcOutputMode?.SelectedIndex ?? 0, 0, 1),
                    InterlaceSkipFactor = int.TryParse(TxtInterlaceSkipFactor?.Text, out int isf) && isf >= 2 ? isf : 2,
                    SubroutineModeIndex = System.Math.Max(0, CmbSubroutineMode?.SelectedIndex ?? 0),
                    CompensationModeIndex = System.Math.Max(0, CmbCompensationMode?.SelectedIndex ?? 0),
                    RotaryIndexingEnabled = IsRotaryIndexingEnabledFromUi(),
                    CylindricalWrapModeIndex = Math.Clamp((CmbRotaryFunctionMode?.SelectedIndex ?? 1) - 1, 0, 1),
                    RotaryTopologyIndex = Math.Clamp(CmbRotaryTopology?.SelectedIndex ?? 0, 0, 1),
                    RotaryAddressTilt = TxtRotaryTiltAddress?.Text?.Trim() ?? "W",
                    RotaryAddressSpin = TxtRotarySpinAddress?.Text?.Trim() ?? "W",
                    RotaryTiltMinDeg = ReadRotaryDouble(TxtRotaryTiltMin, -360.0),
                    RotaryTiltMaxDeg = ReadRotaryDouble(TxtRotaryTiltMax, 360.0),
                    RotarySpinMinDeg = ReadRotaryDouble(TxtRotarySpinMin, -360.0),
                    RotarySpinMaxDeg = ReadRotaryDouble(TxtRotarySpinMax, 360.0),
                    RotarySpinUnlimited = ChkRotarySpinUnlimited?.IsChecked == true,
                    RotaryAxis2Unlimited = ChkRotaryAxis2Unlimited?.IsChecked == true,
                    RotaryTiltDirectionIndex = Math.Clamp(CmbRotaryTiltDirection?.SelectedIndex ?? 0, 0, 1),
                    RotarySpinDirectionIndex = Math.Clamp(CmbRotarySpinDirection?.SelectedIndex ?? 0, 0, 1),
                    RotaryTiltZeroOffsetDeg = ReadRotaryDouble(TxtRotaryTiltZero, 0.0),
                    RotarySpinZeroOffsetDeg = ReadRotaryDouble(TxtRotarySpinZero, 0.0),
                    RotaryTiltCenterX = ReadRotaryDouble(TxtRotaryTiltCenterX, 0.0),
                    RotaryTiltCenterY = ReadRotaryDouble(TxtRotaryTiltCenterY, 0.0),
                    RotaryTiltCenterZ = ReadRotaryDouble(TxtRotaryTiltCenterZ, 0.0),
                    RotarySpinPointX = ReadRotaryDouble(TxtRotarySpinPointX, 0.0),
                    RotarySpinPointY = ReadRotaryDouble(TxtRotarySpinPointY, 0.0),
                    RotarySpinPointZ = ReadRotaryDouble(TxtRotarySpinPointZ, 0.0),
                    RotarySpinDirX = ReadRotaryDouble(TxtRotarySpinDirX, 0.0),
                    RotarySpinDirY = ReadRotaryDouble(TxtRotarySpinDirY, 0.0),
                    RotarySpinDirZ = ReadRotaryDouble(TxtRotarySpinDirZ, 1.0),
                    RotaryTiltToSpinX = ReadRotaryDouble(TxtRotaryTiltToSpinX, 0.0),
                    RotaryTiltToSpinY = ReadRotaryDouble(TxtRotaryTiltToSpinY, 0.0),
                    RotaryTiltToSpinZ = ReadRotaryDouble(TxtRotaryTiltToSpinZ, 0.0),
                    RotaryLowerGuidePlaneZ = ReadRotaryDouble(TxtRotaryLowerGuideZ, 0.0),
                    RotaryUpperGuidePlaneZ = ReadRotaryDouble(TxtRotaryUpperGuideZ, double.TryParse(TxtHeight?.Text, out double rup) ? rup : 40.0),
                    RotaryMountOffsetX = ReadRotaryDouble(TxtRotaryMountX, 0.0),
                    RotaryMountOffsetY = ReadRotaryDouble(TxtRotaryMountY, 0.0),
                    RotaryMountOffsetZ = ReadRotaryDouble(TxtRotaryMountZ, 0.0),
                    RotaryMountAngleDeg = ReadRotaryDouble(TxtRotaryMountAngle, 0.0),
                    RotaryWireVertical = ChkRotaryWireVertical?.IsChecked != false,
                    RotaryApplyModeIndex = Math.Clamp(CmbRotaryApplyMode?.SelectedIndex ?? 0, 0, 1),
                    RotaryProcessModeIndex = Math.Clamp(CmbRotaryProcessMode?.SelectedIndex ?? 0, 0, 2),
                    RotaryArrayStartDeg = ReadRotaryDouble(TxtRotaryArrayStart, 0.0),
                    RotaryArrayStepDeg = ReadRotaryDouble(TxtRotaryArrayStep, 90.0),
                    RotaryArrayCount = int.TryParse(TxtRotaryArrayCount?.Text, out int racN) && racN >= 1 ? racN : 4,
                    RotaryIndexingCylinderDiameter = _rotaryCylinderDiameterAuto
                        ? 0.0
                        : Math.Max(ReadRotaryDouble(TxtRotaryCylinderDiameter, ExitLenHoleSafetyMargin), ExitLenHoleSafetyMargin),
                    RotaryIndexingCylinderDiameterAuto = _rotaryCylinderDiameterAuto,
                    VariableTaperEnabled = ChkVariableTaper?.IsChecked == true,
                    VariableTaperZones = _pendingTaperZones == null || _pendingTaperZones.Count == 0
                        ? string.Empty
                        : string.Join(", ", _pendingTaperZones.Select(static z =>
                            InvariantFormattableString(z.FromZ, z.ToZ, z.Angle,
                                static (f, t, a) => $"{f}-{t}:{a}"))),

                    // 齿轮参数：从 TextBox 读，读不到用默认值
                    GearTeeth = int.TryParse(TxtGearTeeth?.Text, out int gt) ? gt : 20,
                    GearModule = double.TryParse(TxtGearModule?.Text, out double gm) ? gm : 2.0,
                    GearPressure = double.TryParse(TxtGearPressure?.Text, out double gpr) ? gpr : 20.0,
                    GearAddendum = double.TryParse(TxtGearAddendum?.Text, out double gad) ? gad : 1.0,
                    GearDedendum = double.TryParse(TxtGearDedendum?.Text, out double ggd) ? ggd : 0.25,
                    GearSamples = int.TryParse(TxtGearSamples?.Text, out int gss) ? gss : 8

                };

                // Runs after the initializer, so any property the panel sets here replaces the
                // value assigned above. When the panel is null, the step is skipped and the
                // initializer's values stand.
                CylindricalWrapPanel?.CaptureUserConfig(cfg);

                // XmlSerializer writes the public settable properties of UserConfig, which is why
                // every value must already be on cfg at this point.
                var serializer = new XmlSerializer(typeof(UserConfig));
                // GetFullPath resolves a relative path against the current working directory
                // before the folder name is taken. A bare file name therefore yields that
                // directory rather than an empty string.
                var dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path));
                // Creates the folder only when it is missing, because StreamWriter throws rather
                // than creating directories on the way to the file.
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                // This StreamWriter constructor creates the file or overwrites an existing one.
                // The using block disposes it before the debug size check, so buffered output is
                // flushed to disk first.
                using (var writer = new StreamWriter(path))
                {
                    // The whole object is written in one call. If it throws, the exception goes to
                    // the catch block below and the debug log is not written.
                    serializer.Serialize(writer, cfg);
                }
                // Logging happens only after the writer has closed, so the size it reports
                // reflects the bytes actually written.
                if (_debugUserConfig)
                {
                    // Stays 0 when the file cannot be found, so the log still prints a size rather
                    // than throwing.
                    long length = 0;
                    // Guards the FileInfo length read, which throws when the file does not exist.
                    if (File.Exists(path))
                        length = new FileInfo(path).Length;
                    // Logs the resolved path and size together with four key values (height, wire
                    // diameter, cutoff flag and factory index), so a maintainer can check that the
                    // saved values matched the UI.
                    RuntimeDebugLog.WriteLine($"[UserConfig] Saved -> {path} (bytes={length}) H={cfg.Height} Wire={cfg.WireDia} Cutoff={cfg.CutoffEnabled} Factory={cfg.FactoryIndex}");
                }
            }
            catch (Exception ex)
            {
                // Shows the exception message after a fixed prefix and swallows the error. Callers
                // cannot tell that the save failed, and the previous file content may or may not
                // remain, depending on how far the write got.
                MessageBox.Show("保存配置失败: " + ex.Message);
            }
        }
    }
}
