/*
 * Carries every setting of one machining job as mutable properties, grouped into process library,
 * taper, exit and residual handling, open contours, corners, no-core and NC output. Most values
 * start at fixed defaults or empty lists, so a new instance can be used before the UI fills it.
 * Clone is the only logic: it gives a copy whose lists can be changed without touching the source.
 */
using System.Collections.Generic;
using System.Linq;

namespace CalneDex
{
    /// <summary>
    /// 一次加工的参数：主窗口从界面读出，零件生成、排序、NC 输出与分度都读它。
    /// Defaults follow UserConfig where the names match.
    /// </summary>
    public class JobConfig
    {
        // 工艺库
        public string Factory { get; set; } = "HB";
        public string Material { get; set; } = "钢";
        public string GuideState { get; set; } = string.Empty;
        /// <summary>
        /// Height starts at 40.0 and WireDia at 0.18; both are plain numbers with no unit checks or
        /// range checks here.
        /// </summary>
        public double Height { get; set; } = 40.0;
        public double WireDia { get; set; } = 0.18;
        public PartType Type { get; set; }
        public int SkimCount { get; set; }
        /// <summary>每刀偏移量，下标 0 为主割。</summary>
        public List<double> Offsets { get; set; } = new List<double>();
        /// <summary>每刀条件，下标 0 为引入/主割条件。</summary>
        public List<ConditionParams> PassDetails { get; set; } = new List<ConditionParams>();
        public PathCompensationMode CompensationMode { get; set; }

        // 锥度 / 四轴
        public double Taper { get; set; }
        public bool UseTaperComp { get; set; }
        public double TaperCompValue { get; set; }
        public List<TaperZone>? TaperZones { get; set; }
        public bool Use4Axis { get; set; }

        // 引出、停留与残料
        public double ExitLen { get; set; } = 2.0;
        /// <summary>
        /// Unlike ExitLen, which defaults to 2.0, ActualExitLen has no default and starts at 0.
        /// </summary>
        public double ActualExitLen { get; set; }
        public double StayLen { get; set; } = 15.0;
        /// <summary>
        /// With the default AbsoluteMm mode, the StayLen default of 15.0 is read as an absolute
        /// length.
        /// </summary>
        public StayLengthMode StayLengthMode { get; set; } = StayLengthMode.AbsoluteMm;
        /// <summary>
        /// UseFinishCut, EnableTabProtection and both pause flags default to true, so a new config
        /// turns them on unless the UI clears them.
        /// </summary>
        public bool UseFinishCut { get; set; } = true;
        public bool CutoffEnabled { get; set; }
        public bool EnableTabProtection { get; set; } = true;
        /// <summary>null 表示按引线长度。</summary>
        public double? ResidualCutoffOffset { get; set; }
        public bool AntiDropEnabled { get; set; }
        public bool TabHandlingPauseEnabled { get; set; } = true;
        public bool DieTakeSlugPauseEnabled { get; set; } = true;
        public bool ReturnToThreadingHoleBeforeCut { get; set; }
        public bool EnableSelfIntersectionTrim { get; set; }

        // 开口
        public OpenLeadMode OpenLeadMode { get; set; } = OpenLeadMode.Default;
        public OpenSkimMode OpenSkimMode { get; set; }
        public OpenOffsetSide OpenDefaultSide { get; set; }
        public OpenStopMode OpenStopMode { get; set; }

        // 角部：Global* 为界面所选，*CornerType 为当前刀次实际生效
        public CornerStrategy GlobalExtStrategy { get; set; }
        public ReliefStrategy GlobalIntStrategy { get; set; }
        public CornerStrategy ExtCornerType { get; set; }
        public ReliefStrategy IntCornerType { get; set; }
        public List<bool> PassExtEnabled { get; set; } = new List<bool>();
        public List<bool> PassIntEnabled { get; set; } = new List<bool>();

        // 无芯
        public bool EnableNoCore { get; set; }
        public NoCorePattern NoCorePattern { get; set; }
        public NoCoreStartPoint NoCoreStartPoint { get; set; }
        public NoCoreStitchMode NoCoreStitchMode { get; set; }
        /// <summary>
        /// NoCoreStepOver defaults to 0.2 and NoCoreAutoLwThreshold to 4.0, while
        /// NoCoreFinishAllowance and NoCoreKerf start at 0.
        /// </summary>
        public double NoCoreStepOver { get; set; } = 0.2;
        public double NoCoreFinishAllowance { get; set; }
        public double NoCoreAutoLwThreshold { get; set; } = 4.0;
        public bool NoCoreAllowMultiThreadingHoles { get; set; } = true;
        public double NoCoreKerf { get; set; }

        // NC 输出
        public NcSortingMode NcSortingMode { get; set; }
        public NcPassOutputScope NcPassOutputScope { get; set; }
        public RoughFinishNcOutputMode RoughFinishNcOutputMode { get; set; }
        /// <summary>
        /// Defaults to 2 and is an int, so only whole skip factors can be stored.
        /// </summary>
        public int InterlaceSkipFactor { get; set; } = 2;
        public bool AllowSerialPunchCut { get; set; }
        public bool SupportsAutoThreading { get; set; }
        /// <summary>
        /// Defaults to the M00 code, the same code MachineEvent uses for a pause.
        /// </summary>
        public string ManualPauseCode { get; set; } = "M00";
        public string AwtResumeCode { get; set; } = string.Empty;
        /// <summary>空白时输出 G54。</summary>
        public string WorkOffset { get; set; } = string.Empty;
        public string NcPartStartCodes { get; set; } = string.Empty;
        public string NcProgramEndCodes { get; set; } = string.Empty;
        /// <summary>null 表示不走起刀点。</summary>
        public CamVector2? StartToolPoint { get; set; }

        /// <summary>
        /// Lists are copied (taper zones one by one), so a clone can be changed per pass or per
        /// part without touching the source.
        /// </summary>
        public JobConfig Clone()
        {
            // MemberwiseClone copies every value field and every string reference, and strings
            // cannot change. The nullable StartToolPoint is a struct value, so it is copied as
            // well. Only the list fields need new instances after this call.
            var copy = (JobConfig)MemberwiseClone();
            // If the source list is null, the copy's list also stays null. The ! only silences the
            // nullable warning and adds no check.
            copy.Offsets = Offsets?.ToList()!;
            copy.PassDetails = PassDetails?.ToList()!;
            copy.PassExtEnabled = PassExtEnabled?.ToList()!;
            copy.PassIntEnabled = PassIntEnabled?.ToList()!;
            // ConvertAll builds a new list, and each zone in it is a Clone of the source zone. If
            // TaperZones is null, it stays null in the copy.
            copy.TaperZones = TaperZones?.ConvertAll(z => z.Clone());
            return copy;
        }
    }
}
