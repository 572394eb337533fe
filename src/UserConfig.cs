/*
 * Holds user settings as a flat set of mutable properties, each with its default given inline. No
 * property checks its value or refers to another property. Any ranges, and the meanings of the
 * integer index fields, are enforced only by whatever reads them; inline comments give the
 * encodings for several of those fields.
 */
using System;
using System.Collections.Generic;

namespace CalneDex
{
    public class UserConfig
    {
        public int GuideStateIndex { get; set; } = 0; // 0: Closed, 1: Open, 2: Shrinking
        public int PartTypeIndex { get; set; } = 0; // 0: Die, 1: Punch, 2: Open
        public double Taper { get; set; } = 0.0; // e.g. 2.5
        /// <summary>
        /// The switch is stored apart from Taper and TaperAngle, so non-zero taper values can be
        /// kept while it is false. UseTaperComp and TaperCompValue below are a similar pair.
        /// </summary>
        public bool IsTaperEnabled { get; set; } = false;
        public double TaperAngle { get; set; } = 0.0;
        public bool UseTaperComp { get; set; } = false;
        public double TaperCompValue { get; set; } = 0.0;
        public bool Use4Axis { get; set; } = false;
        /// <summary>
        /// The default material string is the same one VendorDbLoader uses as its first material
        /// and as its fallback.
        /// </summary>
        public string Material { get; set; } = "钢";
        /// <summary>
        /// A Height of 40 and a WireDia of 0.18 match the fallback height and the first wire
        /// diameter that VendorDbLoader assigns.
        /// </summary>
        public double Height { get; set; } = 40.0;
        public double WireDia { get; set; } = 0.18;

        // Spark & Contact
        public double LeadLen { get; set; } = 8.0;
        public double ExitLen { get; set; } = 2.0;
        /// <summary>
        /// This flag does not overwrite ExitLen; the stored length is kept either way.
        /// </summary>
        public bool ExitLenUsesMainOffsetDefault { get; set; } = false;
        public double StayLen { get; set; } = 15.0;
        public int StayLengthModeIndex { get; set; } = 0; // 0=手动，1=按孔径

        public bool UseFinish { get; set; } = true;
        public int TabShapeIndex { get; set; } = 0; // 0=Square, 1=Triangle

        public bool CutoffEnabled { get; set; } = false;
        /// <summary>
        /// Tab protection defaults on while CutoffEnabled defaults off. The wedge angle and length
        /// next to it keep their values whichever way the switch is set.
        /// </summary>
        public bool EnableTabProtection { get; set; } = true;
        public double TabWedgeAngle { get; set; } = 30.0;
        public double TabWedgeLength { get; set; } = 2.0;

        public double? ResidualCutoffOffset { get; set; } = null; // null means use LeadLen
        public double AntiDropDistance { get; set; } = 1.0;
        /// <summary>
        /// AntiDropDistance keeps its 1.0 even while this switch is false.
        /// </summary>
        public bool AntiDropEnabled { get; set; } = false;

        public bool TabHandlingPauseEnabled { get; set; } = true;
        public bool DieTakeSlugPauseEnabled { get; set; } = true;
        public bool SupportsAutoThreading { get; set; } = false;
        public bool RotaryAxisPageEnabled { get; set; } = false;

        // Exterior Corners
        public int ExtCornerIndex { get; set; } = 1;
        /// <summary>
        /// Both corner settings are plain ints (interior 0, exterior 1 by default). Nothing here
        /// ties them to CornerStrategy's values.
        /// </summary>
        public int IntCornerIndex { get; set; } = 0;

        // Templates
        public string AngleTemplateFileName { get; set; } = "default_corner.json";

        // Holes
        public double MaxHoleDiameter { get; set; } = 5.0;
        /// <summary>
        /// By default the search radius of 8 exceeds the maximum hole diameter of 5; nothing
        /// enforces that relation.
        /// </summary>
        public double HoleSearchRadius { get; set; } = 8.0;
        public int SkimCountIndex { get; set; } = 0;
        /// <summary>
        /// With no initializer, FactoryIndex starts at 0 like the index defaults around it.
        /// </summary>
        public int FactoryIndex { get; set; }
        /// <summary>
        /// The manual pause code starts as M00, while the three automatic-threading codes start as
        /// empty strings.
        /// </summary>
        public string ManualPauseCode { get; set; } = "M00";
        public string AwtPauseCode { get; set; } = string.Empty;
        public string AwtRethreadCode { get; set; } = string.Empty;
        public string AwtResumeCode { get; set; } = string.Empty;

        // Workspace
        public int ToolbarLayoutIndex { get; set; } = 1; // Horizontal
        public bool LeftToolbarPinned { get; set; } = true;
        public bool AutoCheckForUpdates { get; set; } = true;
        /// <summary>
        /// 更新源清单地址（http/https）。为空时不检查更新。
        /// </summary>
        public string UpdateFeedUrl { get; set; } = string.Empty;
        public bool OpenReciprocating { get; set; } = true;
        /// <summary>
        /// Tolerances here and below are plain doubles with no lower bound enforced. By default the
        /// unrepaired-gap tolerance of 0.05 is five times the auto-connect tolerance of 0.01.
        /// </summary>
        public double DxfZCheckTolerance { get; set; } = 1e-6;
        public string NcViewerPath { get; set; } = string.Empty;
        public string OdaFileConverterPath { get; set; } = string.Empty;
        public double CurveFitTolerance { get; set; } = 0.001;
        public double AutoConnectOpenSegmentsTolerance { get; set; } = 0.01;
        public double UnrepairedGapMarkerTolerance { get; set; } = 0.05;
        public bool EnableLeadInterferenceCheck { get; set; } = true;
        public bool AlertOnMicroSegments { get; set; } = true;
        /// <summary>
        /// Defaults pair a 0.02 threshold with a count limit of 3 beside the AlertOnMicroSegments
        /// switch.
        /// </summary>
        public double MicroSegmentThreshold { get; set; } = 0.02;
        public int MicroSegmentCountLimit { get; set; } = 3;

        // U-Key
        public int MachiningTypeIndex { get; set; } = 0;
        public int DefaultTypeIndex { get; set; } = 0;
        public int DefaultDirectionIndex { get; set; } = 0;
        public int OpenSideIndex { get; set; } = 0;
        public int OpenLeadModeIndex { get; set; } = 0;
        public bool ReturnToThreadingHoleBeforeCut { get; set; } = false;
        public bool OpenEndPause { get; set; } = false;
        public bool CleanAndPreprocessOnImport { get; set; } = false;
        public bool AutoFitOnImport { get; set; } = false;
        public bool AutoConnectOpenSegmentsOnImport { get; set; } = false;
        public bool ShowUnrepairedGapMarkers { get; set; } = false;
        public bool UKeyAlignPhase { get; set; } = true;
        public bool UKeyReverse { get; set; } = false;
        public bool UKeySmartFill { get; set; } = true;
        /// <summary>
        /// Starts at -1, while the other U-key indexes start at 0, so a reader sees a value below
        /// zero until one is chosen.
        /// </summary>
        public int UKeySyncModeIndex { get; set; } = -1;
        public bool UKeySlantThreading { get; set; } = false;

        public bool UKeyDieCenterReference { get; set; } = false;


        // Custom Stops
        public int CustomStopModeIndex { get; set; } = 0;
        public double CustomStopValue { get; set; } = 0.0;

        // NoCore (Holes)
        public bool Ext1Enabled { get; set; } = false;
        /// <summary>
        /// Each numbered exterior switch pairs with the exterior parameter of the same number
        /// below; only the main switches default to on.
        /// </summary>
        public bool Ext2Enabled { get; set; } = false;
        public bool Ext3Enabled { get; set; } = false;
        public bool Ext4Enabled { get; set; } = false;
        public bool ExtMainEnabled { get; set; } = true;

        /// <summary>
        /// The interior switches mirror the exterior set: only IntMainEnabled defaults to true.
        /// </summary>
        public bool Int1Enabled { get; set; } = false;
        public bool Int2Enabled { get; set; } = false;
        public bool Int3Enabled { get; set; } = false;
        public bool Int4Enabled { get; set; } = false;
        public bool IntMainEnabled { get; set; } = true;

        public bool EnableSelfIntersectionTrim { get; set; } = false;

        /// <summary>
        /// Defaults fall from the main value 1.0 through 0.4, 0.2 and 0.1 to 0.04 for the fourth.
        /// The interior set below repeats the same numbers.
        /// </summary>
        public double ExtMainParam { get; set; } = 1.0;
        public double Ext1Param { get; set; } = 0.4;
        public double Ext2Param { get; set; } = 0.2;
        public double Ext3Param { get; set; } = 0.1;
        public double Ext4Param { get; set; } = 0.04;

        public double IntMainParam { get; set; } = 1.0;
        public double Int1Param { get; set; } = 0.4;
        public double Int2Param { get; set; } = 0.2;
        public double Int3Param { get; set; } = 0.1;
        public double Int4Param { get; set; } = 0.04;

        public bool NoCoreEnabled { get; set; } = false;
        /// <summary>
        /// The existing comment lists two patterns. Nothing limits the index to 0 or 1.
        /// </summary>
        public int NoCorePatternIndex { get; set; } = 0; // 0: OuterSpiral, 1: InnerSpiral
        public double NoCoreStepOver { get; set; } = 0.2;
        public double NoCoreFinishAllowance { get; set; } = 0.0;
        public double NoCoreAutoLwThreshold { get; set; } = 4.0;
        public bool NoCoreAllowMultiThreadingHoles { get; set; } = true;
        public int NoCoreStartIndex { get; set; } = 0;
        public int NoCoreStitchIndex { get; set; } = 0;
        public double NoCoreTopStepOver { get; set; } = 0.0;
        public double NoCoreKerf { get; set; } = 0.0;
        /// <summary>
        /// LastNoCoreStepOver and LastNoCoreFinish start equal to NoCoreStepOver and
        /// NoCoreFinishAllowance (0.2 and 0.0) but are separate properties and can differ.
        /// </summary>
        public double LastNoCoreStepOver { get; set; } = 0.2;
        public double LastNoCoreFinish { get; set; } = 0.0;

        // Nesting
        public double NestSheetW { get; set; } = 1000;
        /// <summary>
        /// The nesting sheet defaults to 1000 by 500, with margin 5, spacing 2 and quantity 1.
        /// </summary>
        public double NestSheetH { get; set; } = 500;
        public double NestMargin { get; set; } = 5;
        public double NestSpacing { get; set; } = 2;
        public int NestQty { get; set; } = 1;
        public bool NestShowSheet { get; set; } = true;
        public bool ShowThreadingHoleMarkers { get; set; } = true;
        public bool ShowSimSweep { get; set; } = true;
        /// <summary>
        /// Rotation in nesting defaults off, while the sheet, hole-marker and sweep display
        /// switches default on.
        /// </summary>
        public bool NestAllowRotate { get; set; } = false;
        public int NestModeIndex { get; set; } = 1;  // 0=独立套排列(每件独立轨迹/固定间距), 1=块内完成模式(两件共享轨迹/可调间距), 2=条材复制(铺满条材)
        public int InterlaceSkipFactor { get; set; } = 2;  // 条材复制-行间跳跃方式: 0=顺序, 1=交错, 2=高级交错(VWF条材)

        // Custom Output
        public int NcSortingModeIndex { get; set; } = 0;
        public int RoughFinishNcOutputModeIndex { get; set; } = 0;
        public int HoleListFormatIndex { get; set; } = 0;
        /// <summary>
        /// The hole list is exported by default. HoleListFormatIndex starts at 0.
        /// </summary>
        public bool ExportHoleList { get; set; } = true;

        // Subroutine output (主程序 + L9000系列子程序嵌套)
        // 0: 平铺输出（用户说的"先铺孔，再铺刀路，全铺到一个文件"（或 FileSplit=Separate 时按 A.NC/B.NC 分别输出）)
        // 1: 开孔孔 + 精加工刀路集中调用，粗加工刀路集中调用，其余平铺
        public int SubroutineModeIndex { get; set; } = 0;

        // Wire Compensation Mode
        // 0: 系统叠加（应用层套刀补偿 G41/G42 + 偏移量，预览/NC输出/3D可视化/避让/防撞撤刀均为等效刀路）
        // 1: EDM回应（输出 G40 空补偿直行 + 编程点翻转；机床内置模型按自身间隙响应并提示）
        public int CompensationModeIndex { get; set; } = 0;

        // 五轴分度夹具 / 定制放电机旋转轴 (RotaryIndexing)
        public bool RotaryIndexingEnabled { get; set; } = false;
        /// <summary>
        /// Both axis address letters default to W, so the tilt and spin addresses are equal until
        /// one is changed.
        /// </summary>
        public int RotaryTopologyIndex { get; set; } = 0;
        public string RotaryAddressTilt { get; set; } = "W";
        public string RotaryAddressSpin { get; set; } = "W";
        public bool RotarySpinUnlimited { get; set; } = false;
        /// <summary>
        /// Each angle range defaults to -360 through 360. The Unlimited flags are stored beside the
        /// ranges and do not alter them.
        /// </summary>
        public double RotaryTiltMinDeg { get; set; } = -360.0;
        public double RotaryTiltMaxDeg { get; set; } = 360.0;
        public bool RotaryAxis2Unlimited { get; set; } = false;
        public double RotarySpinMinDeg { get; set; } = -360.0;
        public double RotarySpinMaxDeg { get; set; } = 360.0;
        public int RotaryTiltDirectionIndex { get; set; } = 0;
        public int RotarySpinDirectionIndex { get; set; } = 0;
        /// <summary>
        /// Zero offsets for both axes default to 0 degrees.
        /// </summary>
        public double RotaryTiltZeroOffsetDeg { get; set; } = 0.0;
        public double RotarySpinZeroOffsetDeg { get; set; } = 0.0;
        /// <summary>
        /// The tilt centre, spin point, spin direction and tilt-to-spin offset are each kept as
        /// three separate doubles. Of these, only the spin direction starts non-zero, at (0, 0, 1).
        /// </summary>
        public double RotaryTiltCenterX { get; set; } = 0.0;
        public double RotaryTiltCenterY { get; set; } = 0.0;
        public double RotaryTiltCenterZ { get; set; } = 0.0;
        public double RotarySpinPointX { get; set; } = 0.0;
        public double RotarySpinPointY { get; set; } = 0.0;
        public double RotarySpinPointZ { get; set; } = 0.0;
        public double RotarySpinDirX { get; set; } = 0.0;
        public double RotarySpinDirY { get; set; } = 0.0;
        public double RotarySpinDirZ { get; set; } = 1.0;
        public double RotaryTiltToSpinX { get; set; } = 0.0;
        public double RotaryTiltToSpinY { get; set; } = 0.0;
        public double RotaryTiltToSpinZ { get; set; } = 0.0;
        public double RotaryLowerGuidePlaneZ { get; set; } = 0.0;
        /// <summary>
        /// The guide planes default to Z 0 and 40. The 40 equals the Height default, but the two
        /// properties are not linked.
        /// </summary>
        public double RotaryUpperGuidePlaneZ { get; set; } = 40.0;
        public double RotaryMountOffsetX { get; set; } = 0.0;
        public double RotaryMountOffsetY { get; set; } = 0.0;
        public double RotaryMountOffsetZ { get; set; } = 0.0;
        /// <summary>
        /// The mount offset and angle start at zero.
        /// </summary>
        public double RotaryMountAngleDeg { get; set; } = 0.0;
        public bool RotaryWireVertical { get; set; } = true;
        public int RotaryApplyModeIndex { get; set; } = 0;
        public int RotaryProcessModeIndex { get; set; } = 0;
        /// <summary>
        /// The array defaults are start 0, step 90 and count 4, and 90 × 4 = 360.
        /// </summary>
        public double RotaryArrayStartDeg { get; set; } = 0.0;
        public double RotaryArrayStepDeg { get; set; } = 90.0;
        public int RotaryArrayCount { get; set; } = 4;

        // 圆柱工件展开绕丝 (Cylindrical-surface Wrap CAM, CutNC-style C-channel)
        // 每个 RotaryIndex 通道在 UI 上的“输入旋转轴指定方式（分度时）”三个选项：
        // 0=直径和长度（推荐）；1=旋转进给系数；2=最大螺距误差
        public int CylindricalWrapModeIndex { get; set; } = 0;

        /// <summary>
        /// 较短的可选直径：直径和长度输入方式 / 用于计算旋转进给系数的有效直径(mm)。
        /// </summary>
        public double RotaryIndexingCylinderDiameter { get; set; } = 0.0;
        /// <summary>
        /// The Auto flag defaults to true while the diameter itself defaults to 0.0.
        /// </summary>
        public bool RotaryIndexingCylinderDiameterAuto { get; set; } = true;

        /// <summary>
        /// 较短的长度：展开轨迹的作用长度 = 平直YX工件投影给完整工件的展开轨迹
        /// </summary>
        public double CylindricalWrapOuterDiameter { get; set; } = 30.6;
        /// <summary>
        /// The wrap outer diameter (30.6) and length (33.4) have non-zero defaults, unlike
        /// RotaryIndexingCylinderDiameter's 0.0.
        /// </summary>
        public double CylindricalWrapLength { get; set; } = 33.4;

        /// <summary>
        /// 旋转进给系数：指定旋转轴与X轴相关环的旋转进给量相关的常数值。
        /// </summary>
        public double CylindricalWrapProfileRotaryScale { get; set; } = 1.0;
        /// <summary>
        /// The maximum spacing error defaults to 0.01, and the start linear position defaults to 0.
        /// </summary>
        public double CylindricalWrapProfileMaxSpacingError { get; set; } = 0.01;
        public double CylindricalWrapStartLinear { get; set; } = 0.0;

        public int CylindricalWrapPitchModeIndex { get; set; } = 2; // (0=螺距/PITCH 优选因CutNC 标准输入(螺距=Y 槽开槽距离)，1=导程，2=Helix角度)
        /// <summary>
        /// The pitch value and the helix angle are both stored whatever the pitch mode index holds.
        /// </summary>
        public double CylindricalWrapPitchValue { get; set; } = 2.3;
        public double CylindricalWrapHelixAngleDeg { get; set; } = 30.0; // 绕丝方向↔旋转轴旋转角
        /// <summary>
        /// Default slot width is 0.2, with a spark gap of 0.01 per side.
        /// </summary>
        public double CylindricalWrapSlotWidth { get; set; } = 0.2;
        public double CylindricalWrapSparkGapPerSide { get; set; } = 0.01;
        /// <summary>
        /// The safe and cut radial positions default to opposite signs: +2.0 and -0.3.
        /// </summary>
        public double CylindricalWrapSafeRadialPosition { get; set; } = 2.0;
        public double CylindricalWrapCutRadialPosition { get; set; } = -0.3; // 负坐标(工件内切入)

        /// <summary>
        /// 交替开槽移动值长度方向调整时的绕丝方向↔编程启动切入位置调整。
        /// X 轴切入/切出激光段之间的展开后匀速进给工作区（CutNC 式: 绕丝坐标相对工件轴上的角度偏移）
        /// </summary>
        public double CylindricalWrapStartAngleDeg { get; set; } = 0.0;
        /// <summary>
        /// The circumference offset and rotary angle offset start at zero.
        /// </summary>
        public double CylindricalWrapStartCircumferenceOffset { get; set; } = 0.0;
        public double CylindricalWrapProfileRotaryOffsetDeg { get; set; } = 0.0;

        /// <summary>
        /// 旋转进给系数：对齐轴（旋转系数）的旋转方向。
        /// </summary>
        public int CylindricalWrapProfileRotaryDirectionIndex { get; set; } = 0; // 0=跟随工件几何方向(B_base相同), 1=顺时针(-B_base)
        /// <summary>
        /// The pattern kind index, axial margins and alternate-line reversal all start at zero or
        /// false.
        /// </summary>
        public int CylindricalWrapPatternKindIndex { get; set; } = 0;
        public double CylindricalWrapAxialStartMargin { get; set; } = 0.0;
        public double CylindricalWrapAxialEndMargin { get; set; } = 0.0;
        public bool CylindricalWrapReverseCutAlternateLines { get; set; } = false;

        // 变锥度绕丝 (Variable Taper) — per-row segmented taper across Z
        public bool VariableTaperEnabled { get; set; } = false;
        /// <summary>JSON string of List&lt;VariableTaperZone&gt;. Empty = use current taper settings for the entire job.</summary>
        public string VariableTaperZones { get; set; } = string.Empty;

        // 齿轮工具 (Gear Math Generator) — involute gear polyline pack
        public double GearCenterX { get; set; } = 0.0;
        /// <summary>
        /// Gear defaults are 20 teeth, module 2, pressure 20, addendum 1, dedendum 0.25 and 8
        /// samples, centred on the origin by GearCenterX and GearCenterY.
        /// </summary>
        public double GearCenterY { get; set; } = 0.0;
        public int GearTeeth { get; set; } = 20;
        public double GearModule { get; set; } = 2.0;
        public double GearPressure { get; set; } = 20.0;
        public double GearAddendum { get; set; } = 1.0;
        public double GearDedendum { get; set; } = 0.25;
        public int GearSamples { get; set; } = 8;
    }
}
