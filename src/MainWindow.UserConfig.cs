/*
 * Settings are read once from an XML file at startup and written into the window's controls and
 * fields. The file location is the directory of the license key path, or the program directory
 * when that lookup throws InvalidOperationException. LoadUserConfig deserializes the file with
 * XmlSerializer, falls back to defaults on any failure, and applies the values while
 * _isApplyingUserConfig is true. The values are set in a fixed order because setting a control
 * runs its change handler. Small helpers skip missing controls, clamp combo indexes and match
 * combo items by text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Xml.Serialization;

namespace CalneDex;

public partial class MainWindow
{
    /// <summary>
    /// The file name is used for both locations, the default one and the one in the program's base
    /// directory.
    /// </summary>
    private const string UserConfigFileName = "AppUserConfig.xml";

    // 缺省位置在用户 AppData 的程序目录（与 license.key 同目录），旧版本放在程序目录下。
    private readonly string _userConfigPath = ResolveDefaultUserConfigPath();
    /// <summary>
    /// The same file name under the program's base directory.
    /// </summary>
    private readonly string _legacyUserConfigPath = Path.Combine(AppContext.BaseDirectory, UserConfigFileName);

    private static string ResolveDefaultUserConfigPath()
    {
        try
        {
            // Only InvalidOperationException leads to the fallback. Any other exception from the
            // license path lookup leaves this static call and, through the field initializer, the
            // window's construction.
            return Path.Combine(Path.GetDirectoryName(LicenseUtils.GetLicenseKeyPath())!, UserConfigFileName);
        }
        catch (InvalidOperationException)
        {
            // 没有 AppData 目录时只剩程序目录可用。
            return Path.Combine(AppContext.BaseDirectory, UserConfigFileName);
        }
    }

    /// <summary>
    /// 启动时读取 AppUserConfig.xml 并写入各控件（与 SaveUserConfig 一一对应）。文件不存在或无法读取时
    /// 使用 UserConfig 的缺省值，_hasLoadedUserConfig 保持 false。
    /// </summary>
    private void LoadUserConfig()
    {
        string path = GetUserConfigPathForLoad();
        // With no file at the load path, the defaults of a new UserConfig are applied.
        var cfg = new UserConfig();
        if (File.Exists(path))
        {
            try
            {
                using var reader = new StreamReader(path);
                // A null deserialization result also falls back to the defaults; the loaded flag
                // is set only after the file has been read without error.
                cfg = (UserConfig?)new XmlSerializer(typeof(UserConfig)).Deserialize(reader) ?? new UserConfig();
                _hasLoadedUserConfig = true;
            }
            catch (Exception ex)
            {
                // Any read or parse failure keeps the defaults and writes a line to the runtime
                // debug log; the user sees no message.
                cfg = new UserConfig();
                RuntimeDebugLog.WriteLine($"[UserConfig] Load failed <- {path}: {ex.Message}");
            }
        }

        // The flag is true only while the values are applied, and the finally block clears it even
        // if a setter throws.
        _isApplyingUserConfig = true;
        try
        {
            ApplyUserConfigToUi(cfg);
        }
        finally
        {
            _isApplyingUserConfig = false;
        }

        if (_debugUserConfig)
            RuntimeDebugLog.WriteLine($"[UserConfig] Loaded <- {path} (found={_hasLoadedUserConfig}) H={cfg.Height} Wire={cfg.WireDia} Factory={cfg.FactoryIndex}");
    }

    private void ApplyUserConfigToUi(UserConfig cfg)
    {
        // 厂家先切换：OnFactoryChanged 会换掉材料和工作方式的下拉项，之后再按名称选材料。
        SetConfigIndex(CmbFactory, cfg.FactoryIndex);
        // The material is matched by exact text against the items the factory switch has just put
        // into the list.
        SelectComboItemByContent(CmbMaterial, cfg.Material);
        SetConfigText(TxtHeight, cfg.Height);
        SetConfigText(TxtWireDia, cfg.WireDia);
        SetConfigIndex(CmbGuideState, cfg.GuideStateIndex);
        SetConfigCheck(ChkSupportsAwt, cfg.SupportsAutoThreading);
        // A blank or whitespace pause code becomes M00, and a null resume code becomes an empty
        // box.
        SetConfigText(TxtManualPauseCode, string.IsNullOrWhiteSpace(cfg.ManualPauseCode) ? "M00" : cfg.ManualPauseCode);
        SetConfigText(TxtAwtResumeCode, cfg.AwtResumeCode ?? string.Empty);

        SetConfigCheck(ChkRotaryAxisPageEnabled, cfg.RotaryAxisPageEnabled);
        // Visibility is updated right after the box is set, so the rotary page follows the loaded
        // value.
        ApplyRotaryAxisPageVisibility();
        SetConfigIndex(CmbToolbarLayout, cfg.ToolbarLayoutIndex);
        // The pinned state is stored in the field as well as on the pin button.
        _isLeftToolbarPinned = cfg.LeftToolbarPinned;
        SetConfigCheck(BtnLeftToolbarPin, cfg.LeftToolbarPinned);
        SetConfigCheck(ChkAutoCheckUpdates, cfg.AutoCheckForUpdates);
        _updateFeedUrl = cfg.UpdateFeedUrl?.Trim() ?? string.Empty;

        // The taper box's handler refuses fixed taper with an angle template on two axes, so the
        // template name and the 4-axis box are in place before it runs.
        // "" is the saved <无角策略> choice; an older file without the element keeps UserConfig's default template.
        _requestedAngleTemplateFileName = cfg.AngleTemplateFileName ?? string.Empty;
        SetConfigCheck(ChkTaperComp, cfg.UseTaperComp);
        SetConfigText(TxtTaperComp, cfg.TaperCompValue);
        SetConfigCheck(UseTaperCompCheckBox, cfg.Use4Axis);
        SetConfigCheck(ChkTaper, cfg.IsTaperEnabled);
        SetConfigText(TxtTaper, cfg.TaperAngle);
        // The zones come before the variable-taper box: its handler shows their count.
        _pendingTaperZones = TryParseTaperZoneText(cfg.VariableTaperZones ?? string.Empty, int.MaxValue, out var taperZones, out _) && taperZones != null
            ? taperZones.Select(z => new VariableTaperZone { FromZ = z.From, ToZ = z.To, Angle = z.Angle }).ToList()
            : new List<VariableTaperZone>();
        SetConfigCheck(ChkVariableTaper, cfg.VariableTaperEnabled);
        // The 4-axis box is set in code, so its click handler does not disable the taper boxes.
        UpdateTaperCornerMutualExclusion();

        SetConfigText(TxtLeadLen, cfg.LeadLen);
        SetConfigText(TxtExitLen, cfg.ExitLen);
        _uiExitLenUsesMainOffsetDefault = cfg.ExitLenUsesMainOffsetDefault;
        SetConfigText(TxtStayLen, cfg.StayLen);
        SetConfigIndex(CmbStayLengthMode, cfg.StayLengthModeIndex);
        SetConfigCheck(ChkUseFinish, cfg.UseFinish);
        SetConfigCheck(ChkTabEnable, cfg.EnableTabProtection);
        SetConfigIndex(CmbTabShape, cfg.TabShapeIndex);
        SetConfigText(TxtTabWedgeAngle, cfg.TabWedgeAngle);
        SetConfigText(TxtTabWedgeLen, cfg.TabWedgeLength);
        SetConfigCheck(ChkCutoffEnable, cfg.CutoffEnabled);
        // A null cutoff offset shows as an empty box.
        SetConfigText(TxtResidualCutoffOffset, cfg.ResidualCutoffOffset?.ToString() ?? string.Empty);
        SetConfigCheck(ChkAntiDropEnable, cfg.AntiDropEnabled);
        SetConfigText(TxtAntiDropDist, cfg.AntiDropDistance);
        SetConfigCheck(ChkTabHandlingPause, cfg.TabHandlingPauseEnabled);
        SetConfigCheck(ChkDieTakeSlugPauseEnable, cfg.DieTakeSlugPauseEnabled);
        SetConfigIndex(CmbSkimCount, cfg.SkimCountIndex);

        SetConfigIndex(CmbMachiningType, cfg.MachiningTypeIndex);
        SetConfigIndex(CmbDefaultType, cfg.DefaultTypeIndex);
        SetConfigText(TxtMaxHoleDia, cfg.MaxHoleDiameter);
        SetConfigText(TxtHoleSearchRadius, cfg.HoleSearchRadius);
        SetConfigIndex(CmbDefaultDirection, cfg.DefaultDirectionIndex);
        SetConfigIndex(CmbOpenSide, cfg.OpenSideIndex);
        // The stored open-lead index is normalized for the current context before it is applied.
        SetOpenLeadModeUiByModeIndex(NormalizeOpenLeadModeIndexForCurrentContext(cfg.OpenLeadModeIndex));
        SetConfigCheck(ChkOpenRecip, cfg.OpenReciprocating);
        SetConfigCheck(ChkReturnToThreadingHole, cfg.ReturnToThreadingHoleBeforeCut);
        SetConfigCheck(ChkOpenEndPause, cfg.OpenEndPause);

        _dxfZCheckTolerance = cfg.DxfZCheckTolerance;
        _ncViewerPath = cfg.NcViewerPath ?? string.Empty;
        _odaFileConverterPath = cfg.OdaFileConverterPath ?? string.Empty;

        SetConfigCheck(ChkUKeyReverse, cfg.UKeyReverse);
        SetConfigCheck(ChkUKeyAlignPhase, cfg.UKeyAlignPhase);
        // 旧配置没有同步方式序号（-1）时按“智能补点”开关还原。
        SetUKeySyncModeUi(cfg.UKeySyncModeIndex >= 0 && Enum.IsDefined(typeof(UKeySyncMode), cfg.UKeySyncModeIndex)
            ? (UKeySyncMode)cfg.UKeySyncModeIndex
            : (cfg.UKeySmartFill ? UKeySyncMode.AutoFill : UKeySyncMode.DefaultSync));
        SetConfigCheck(ChkUKeySlantThreading, cfg.UKeySlantThreading);
        SetConfigCheck(ChkUKeyDieCenterReference, cfg.UKeyDieCenterReference);
        SetConfigCheck(ChkSelfIntersectionTrim, cfg.EnableSelfIntersectionTrim);
        SetConfigIndex(CmbCustomStopMode, cfg.CustomStopModeIndex);
        SetConfigText(TxtCustomStopValue, cfg.CustomStopValue);

        SetConfigCheck(ChkExtMain, cfg.ExtMainEnabled);
        SetConfigCheck(ChkExt1, cfg.Ext1Enabled);
        SetConfigCheck(ChkExt2, cfg.Ext2Enabled);
        SetConfigCheck(ChkExt3, cfg.Ext3Enabled);
        SetConfigCheck(ChkExt4, cfg.Ext4Enabled);
        SetConfigCheck(ChkIntMain, cfg.IntMainEnabled);
        SetConfigCheck(ChkInt1, cfg.Int1Enabled);
        SetConfigCheck(ChkInt2, cfg.Int2Enabled);
        SetConfigCheck(ChkInt3, cfg.Int3Enabled);
        SetConfigCheck(ChkInt4, cfg.Int4Enabled);
        SetConfigText(TxtParamExtMain, cfg.ExtMainParam);
        SetConfigText(TxtParamExt1, cfg.Ext1Param);
        SetConfigText(TxtParamExt2, cfg.Ext2Param);
        SetConfigText(TxtParamExt3, cfg.Ext3Param);
        SetConfigText(TxtParamExt4, cfg.Ext4Param);
        SetConfigText(TxtParamIntMain, cfg.IntMainParam);
        SetConfigText(TxtParamInt1, cfg.Int1Param);
        SetConfigText(TxtParamInt2, cfg.Int2Param);
        SetConfigText(TxtParamInt3, cfg.Int3Param);
        SetConfigText(TxtParamInt4, cfg.Int4Param);

        SetConfigIndex(CmbNoCorePattern, cfg.NoCorePatternIndex);
        SetConfigIndex(CmbNoCoreStart, cfg.NoCoreStartIndex);
        SetConfigIndex(CmbNoCoreStitch, cfg.NoCoreStitchIndex);
        SetConfigCheck(ChkNoCoreAllowMultiHole, cfg.NoCoreAllowMultiThreadingHoles);
        SetConfigText(TxtNoCoreStepOver, cfg.NoCoreStepOver);
        // 0 表示未设置，与保存时空框读作 0 对应。
        SetConfigText(TxtNoCoreTopStepOver, cfg.NoCoreTopStepOver > 0 ? cfg.NoCoreTopStepOver.ToString() : string.Empty);
        SetConfigText(TxtNoCoreFinish, cfg.NoCoreFinishAllowance);
        SetConfigText(TxtNoCoreKerf, cfg.NoCoreKerf);
        SetConfigText(TxtNoCoreAutoLW, cfg.NoCoreAutoLwThreshold);
        _lastNoCoreStepOver = cfg.LastNoCoreStepOver;
        _lastNoCoreFinish = cfg.LastNoCoreFinish;

        SetConfigCheck(ChkLeadInterferenceCheck, cfg.EnableLeadInterferenceCheck);
        SetConfigCheck(ChkCleanAndPreprocessImport, cfg.CleanAndPreprocessOnImport);
        SetConfigCheck(ChkAutoFitImport, cfg.AutoFitOnImport);
        SetConfigText(TxtAutoFitTol, cfg.CurveFitTolerance);
        SetConfigCheck(ChkAutoConnectImport, cfg.AutoConnectOpenSegmentsOnImport);
        SetConfigText(TxtAutoConnectTol, cfg.AutoConnectOpenSegmentsTolerance);
        SetConfigCheck(ChkShowGapMarkers, cfg.ShowUnrepairedGapMarkers);
        SetConfigText(TxtGapMarkerTol, cfg.UnrepairedGapMarkerTolerance);
        SetConfigCheck(ChkAlertMicro, cfg.AlertOnMicroSegments);
        SetConfigText(TxtAlertMicroTol, cfg.MicroSegmentThreshold);
        // Counts are written as plain integers with ToString.
        SetConfigText(TxtAlertMicroCount, cfg.MicroSegmentCountLimit.ToString());

        _exportHoleList = cfg.ExportHoleList;
        _holeListFormatIndex = cfg.HoleListFormatIndex;
        SetConfigText(TxtNestSheetW, cfg.NestSheetW);
        SetConfigText(TxtNestSheetH, cfg.NestSheetH);
        SetConfigText(TxtNestMargin, cfg.NestMargin);
        SetConfigText(TxtNestSpacing, cfg.NestSpacing);
        SetConfigText(TxtNestQty, cfg.NestQty.ToString());
        SetConfigCheck(ChkNestRotate, cfg.NestAllowRotate);
        SetConfigCheck(ChkNestShowSheet, cfg.NestShowSheet);
        SetConfigCheck(ChkShowThreadingHoleMarkers, cfg.ShowThreadingHoleMarkers);
        SetConfigCheck(ChkShowSimSweep, cfg.ShowSimSweep);

        // The stored NC sorting index is converted to its combo position before it is applied.
        SetConfigIndex(CmbNcSortingMode, UiIndexFromStoredNcSortingIndex(cfg.NcSortingModeIndex));
        SetConfigIndex(CmbRoughFinishNcOutputMode, cfg.RoughFinishNcOutputModeIndex);
        // The skip factor is raised to at least 2, the same floor that ReadInterlaceSkipFactor
        // applies when it reads the box.
        SetConfigText(TxtInterlaceSkipFactor, Math.Max(2, cfg.InterlaceSkipFactor).ToString());
        SetConfigIndex(CmbSubroutineMode, cfg.SubroutineModeIndex);
        SetConfigIndex(CmbCompensationMode, cfg.CompensationModeIndex);

        // 旋转轴分度、功能选择和圆柱直径（含自动标志）由旋转轴配置统一写入。
        ApplyRotaryIndexingUserConfig(cfg);

        SetConfigText(TxtGearTeeth, cfg.GearTeeth.ToString());
        SetConfigText(TxtGearModule, cfg.GearModule);
        SetConfigText(TxtGearPressure, cfg.GearPressure);
        SetConfigText(TxtGearAddendum, cfg.GearAddendum);
        SetConfigText(TxtGearDedendum, cfg.GearDedendum);
        SetConfigText(TxtGearSamples, cfg.GearSamples.ToString());

        // The cylindrical wrap panel reads its own values from the same config object; if the
        // panel does not exist, this step is skipped.
        CylindricalWrapPanel?.ApplyUserConfig(cfg);
    }

    // 与 SaveUserConfig 的 double.TryParse 一样使用当前区域格式。
    private static void SetConfigText(TextBox? box, double value) => SetConfigText(box, value.ToString(CultureInfo.CurrentCulture));

    private static void SetConfigText(TextBox? box, string text)
    {
        // Missing controls are skipped, so the apply sequence runs through even when a control is
        // absent.
        if (box != null) box.Text = text;
    }

    private static void SetConfigCheck(System.Windows.Controls.Primitives.ToggleButton? box, bool value)
    {
        if (box != null) box.IsChecked = value;
    }

    // 存储的序号超出当前下拉项时取最后一项；没有下拉项时不改。
    private static void SetConfigIndex(ComboBox? combo, int index)
    {
        if (combo == null || combo.Items.Count == 0) return;
        // Example: a stored index of 5 with three items selects index 2, and a negative index
        // selects 0.
        combo.SelectedIndex = Math.Clamp(index, 0, combo.Items.Count - 1);
    }

    private static void SelectComboItemByContent(ComboBox? combo, string? content)
    {
        if (combo == null || combo.Items.Count == 0) return;
        // Only ComboBoxItem entries are compared, by their content's text with an ordinal match.
        // Without a match the current selection is kept, and if nothing is selected the first item
        // is chosen.
        var match = combo.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => string.Equals(item.Content?.ToString(), content, StringComparison.Ordinal));
        if (match != null) combo.SelectedItem = match;
        else if (combo.SelectedIndex < 0) combo.SelectedIndex = 0;
    }
}
