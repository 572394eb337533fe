/*
 * Picks corner-handling strategies for a sharp corner from its angle and pass index, stores those
 * rules as JSON, and turns the chosen strategy into G-code lines. A config holds pass overrides,
 * angle zones and defaults. The evaluator walks them in that order and returns the first match as
 * a selection tagged with where it came from. The post bridge reads that selection together with a
 * post config and emits an outer (EXT) and an inner (INT) command, or comment lines when no code
 * is mapped. The IO class round-trips the config with enums written as names, and the zone view
 * model copies zone rules to and from an editable, change-notifying form.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalneDex {

/// <summary>
/// 单个角度区间的规则
/// </summary>
public sealed class AngleZoneRule {
    /// <summary>规则名称（可选，用于显示和日志）</summary>
    public string   Name           { get; set; } = "";

    /// <summary>角度下限（包含），单位度，0=尖锐角，180=直线</summary>
    public double   MinAngleDeg    { get; set; }

    /// <summary>角度上限（包含），单位度</summary>
    public double   MaxAngleDeg    { get; set; } = 180;

    /// <summary>外角策略</summary>
    public CornerStrategy  OuterStrategy { get; set; } = CornerStrategy.None;

    /// <summary>内角策略</summary>
    public ReliefStrategy  InnerStrategy { get; set; } = ReliefStrategy.None;

    /// <summary>外角参数</summary>
    public double   OuterParam       { get; set; }

    /// <summary>内角参数</summary>
    public double   InnerParam       { get; set; }

    /// <summary>这个区间是否启用外角补偿</summary>
    public bool     OuterEnabled   { get; set; } = true;

    /// <summary>这个区间是否启用内角补偿</summary>
    public bool     InnerEnabled   { get; set; } = true;
}

/// <summary>
/// 某一行（PassIndex）的特殊策略覆盖。
/// PassIndex 是 0-based，0=第一行（主轮廓）。
/// </summary>
public sealed class AnglePassOverride {
    /// <summary>要覆盖的行索引（0=主轮廓，1=第二行，类推）。-1=未指定（不匹配任何行）</summary>
    public int           PassIndex      { get; set; } = -1;

    /// <summary>
    /// Unlike a zone rule, an override has no angle range: once its PassIndex equals the requested
    /// pass, these six values are used for every angle on that pass. The strategy enums have no
    /// initializer, so a JSON entry that omits them gets the enum's default value.
    /// </summary>
    public bool          OuterEnabled   { get; set; } = true;
    public bool          InnerEnabled   { get; set; } = true;
    public CornerStrategy OuterStrategy { get; set; }
    public ReliefStrategy InnerStrategy { get; set; }
    public double        OuterParam     { get; set; }
    public double        InnerParam     { get; set; }
}

/// <summary>
/// 角策略完整配置（对应一个 JSON 模板文件）
/// </summary>
public sealed class AngleStrategyConfig {
    /// <summary>模板名称（显示用）</summary>
    public string Name    { get; set; } = "DefaultAngleStrategy";
    public string Version { get; set; } = "1.0";

    /// <summary>按角度区间定义的规则（优先级：第一条命中的区间生效）</summary>
    public List<AngleZoneRule>   Zones        { get; set; } = new();

    /// <summary>按行（Pass）的特殊覆盖（优先级高于 Zones）</summary>
    public List<AnglePassOverride> PassOverrides { get; set; } = new();

    /// <summary>默认外角策略（无区间命中时）</summary>
    public CornerStrategy DefaultOuterStrategy { get; set; } = CornerStrategy.None;

    /// <summary>默认内角策略（无区间命中时）</summary>
    public ReliefStrategy DefaultInnerStrategy { get; set; } = ReliefStrategy.None;

    /// <summary>默认外角参数</summary>
    public double DefaultOuterParam { get; set; }

    /// <summary>默认内角参数</summary>
    public double DefaultInnerParam { get; set; }
}

/// <summary>
/// 角策略选择结果
/// </summary>
public sealed class AngleStrategySelection {
    /// <summary>
    /// Values are copied straight from whichever override, zone or default the evaluator chose; the
    /// two Enabled flags let the bridge skip the outer or inner command whatever the strategy is.
    /// </summary>
    public CornerStrategy OuterStrategy { get; set; }
    public ReliefStrategy InnerStrategy { get; set; }
    public double         OuterParam    { get; set; }
    public double         InnerParam    { get; set; }
    public bool           OuterEnabled  { get; set; }
    public bool           InnerEnabled  { get; set; }

    /// <summary>命中的规则来源（用于 G 代码注释）</summary>
    public string         Source        { get; set; } = "";
}

/// <summary>
/// 角策略求值引擎。
/// 根据角度（AngleDeg）和行索引（PassIndex）从 AngleStrategyConfig 中选出对应策略。
/// </summary>
public static class AngleStrategyEvaluator {

    /// <summary>
    /// 根据尖角度和行号选择角策略参数。
    /// 优先级：PassOverride > Zone 区间 > Default。
    /// </summary>
    /// <param name="angleDeg">尖角度，单位度</param>
    /// <param name="cfg">角策略配置</param>
    /// <param name="passIndex">行索引（0=主轮廓，1=第二行…）。-1=不关联行</param>
    public static AngleStrategySelection Select(double angleDeg, AngleStrategyConfig cfg,
                                                int passIndex = -1) {
        // A null config yields the "Empty" selection with both sides disabled, so the bridge emits
        // nothing for it.
        if (cfg == null) return DefaultSelection();

        // 1. 行级覆盖（最高优先级）
        if (passIndex >= 0 && cfg.PassOverrides != null) {
            // Only reached when passIndex is 0 or more, so the default -1 skips overrides, and an
            // override left at PassIndex -1 can never match. If several overrides share an index,
            // the first in list order wins and the angle is not looked at.
            foreach (var ov in cfg.PassOverrides) {
                if (ov.PassIndex == passIndex) {
                    return new AngleStrategySelection {
                        OuterStrategy = ov.OuterStrategy,
                        InnerStrategy = ov.InnerStrategy,
                        OuterParam    = ov.OuterParam,
                        InnerParam    = ov.InnerParam,
                        OuterEnabled  = ov.OuterEnabled,
                        InnerEnabled  = ov.InnerEnabled,
                        Source        = $"PassOverride:{passIndex}",
                    };
                }
            }
        }

        // 2. 角度区间匹配
        if (cfg.Zones != null) {
            foreach (var zone in cfg.Zones) {
                // Both bounds are inclusive and zones are tried in list order, so on a shared
                // boundary the earlier zone wins: with zones [0,45] and [45,90], an angle of 45
                // returns the first. Nothing checks that Min is at most Max; a zone with Min
                // greater than Max matches no angle.
                if (angleDeg >= zone.MinAngleDeg && angleDeg <= zone.MaxAngleDeg) {
                    // Source falls back to the literal "Zone" when the rule has no name, so
                    // unnamed zones all report the same source.
                    return new AngleStrategySelection {
                        OuterStrategy = zone.OuterStrategy,
                        InnerStrategy = zone.InnerStrategy,
                        OuterParam    = zone.OuterParam,
                        InnerParam    = zone.InnerParam,
                        OuterEnabled  = zone.OuterEnabled,
                        InnerEnabled  = zone.InnerEnabled,
                        Source        = string.IsNullOrWhiteSpace(zone.Name) ? "Zone" : zone.Name,
                    };
                }
            }
        }

        // 3. 默认策略
        return new AngleStrategySelection {
            OuterStrategy = cfg.DefaultOuterStrategy,
            InnerStrategy = cfg.DefaultInnerStrategy,
            OuterParam    = cfg.DefaultOuterParam,
            InnerParam    = cfg.DefaultInnerParam,
            OuterEnabled  = true,
            InnerEnabled  = true,
            Source        = "Default",
        };
    }

    /// <summary>
    /// 无角度信息时的回退：使用配置中的默认策略。
    /// </summary>
    public static AngleStrategySelection SelectDefault(AngleStrategyConfig cfg) {
        // Gives the same result as Select's final branch: the config defaults with both sides
        // enabled, unlike the null-config case, which disables both.
        if (cfg == null) return DefaultSelection();
        return new AngleStrategySelection {
            OuterStrategy = cfg.DefaultOuterStrategy,
            InnerStrategy = cfg.DefaultInnerStrategy,
            OuterParam    = cfg.DefaultOuterParam,
            InnerParam    = cfg.DefaultInnerParam,
            OuterEnabled  = true,
            InnerEnabled  = true,
            Source        = "Default",
        };
    }

    /// <summary>
    /// Fallback for a null config; Source "Empty" tells it apart from the "Default" branch, which
    /// enables both sides.
    /// </summary>
    private static AngleStrategySelection DefaultSelection() => new() {
        OuterStrategy = CornerStrategy.None,
        InnerStrategy = ReliefStrategy.None,
        OuterParam    = 0,
        InnerParam    = 0,
        OuterEnabled  = false,
        InnerEnabled  = false,
        Source        = "Empty",
    };
}

/// <summary>
/// 角策略 JSON 模板 IO
/// </summary>
public static class AngleStrategyIO {
    /// <summary>
    /// Shared by load and save, so enums are written and read as their names rather than numbers,
    /// and the output is indented.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOpt = new() {
        WriteIndented        = true,
        Converters           = { new JsonStringEnumConverter() },
    };

    /// <summary>从 JSON 文件读取角策略配置</summary>
    public static AngleStrategyConfig LoadJson(string path) {
        // A missing file is not an error: it gives a fresh config with no zones or overrides,
        // which Select resolves entirely to the None defaults.
        if (!File.Exists(path)) return new AngleStrategyConfig();
        string json = File.ReadAllText(path, System.Text.Encoding.UTF8);
        // Deserialize returns null for a JSON literal null, and that is replaced by a fresh
        // config. Malformed JSON or an unknown enum name throws JsonException to the caller.
        return JsonSerializer.Deserialize<AngleStrategyConfig>(json, _jsonOpt)
               ?? new AngleStrategyConfig();
    }

    /// <summary>将角策略配置保存为 JSON 文件</summary>
    public static void SaveJson(AngleStrategyConfig cfg, string path) {
        // Overwrites any existing file at path; IO errors propagate to the caller, and the editor
        // window's save buttons catch them.
        string json = JsonSerializer.Serialize(cfg, _jsonOpt);
        File.WriteAllText(path, json, System.Text.Encoding.UTF8);
    }
}

/// <summary>
/// 角策略 → G 代码桥接：
/// 将 AngleStrategySelection 按 Post 配置中的角控制设置转成 G 代码行。
/// </summary>
public static class AngleStrategyPostBridge {

    /// <summary>
    /// 根据角策略选择结果和 Post 配置，发射对应的 G 代码角处理命令。
    /// </summary>
    public static List<string> EmitCornerControl(AngleStrategySelection sel,
                                                  PostConfig postCfg) {
        // Returns zero, one or two lines, outer first, then inner. A null post config gives an
        // empty list.
        var lines = new List<string>();
        if (postCfg == null) return lines;

        // 外角命令
        if (sel.OuterEnabled) {
            // A strategy becomes a machine command only when the post config maps it to a
            // non-blank code. Otherwise it goes to the comment branch, or is dropped when
            // EmitAsCommentIfUnknown is off.
            if (postCfg.CornerControl.ExtStrategyCodes.TryGetValue(sel.OuterStrategy,
                    out string? outerCode) && !string.IsNullOrWhiteSpace(outerCode)) {
                // The param format is applied with the invariant culture, so decimals use a
                // period; for a format such as "P{0:F3}" and OuterParam 0.5, this gives "P0.500".
                string exParam = string.Format(CultureInfo.InvariantCulture, postCfg.CornerControl.ExtParamFormat, sel.OuterParam);
                // The line is the command prefix, the EXT keyword, the mapped code and the
                // formatted parameter, ended by a semicolon.
                lines.Add($"{postCfg.CornerControl.CommandPrefix} EXT {outerCode} {exParam};");
            } else if (postCfg.CornerControl.EmitAsCommentIfUnknown) {
                // The comment fallback prints the enum name and the parameter to three decimals
                // between the post's comment prefix and suffix, so the choice still shows in the
                // output without a machine code.
                lines.Add($"{postCfg.CommentPrefix}EXT {sel.OuterStrategy} P={sel.OuterParam:F3}{postCfg.CommentSuffix}");
            }
        }

        // 内角命令
        if (sel.InnerEnabled) {
            // Follows the same mapping rule as the outer side, using the inner code table and the
            // inner parameter format.
            if (postCfg.CornerControl.IntStrategyCodes.TryGetValue(sel.InnerStrategy,
                    out string? innerCode) && !string.IsNullOrWhiteSpace(innerCode)) {
                string inParam = string.Format(CultureInfo.InvariantCulture, postCfg.CornerControl.IntParamFormat, sel.InnerParam);
                lines.Add($"{postCfg.CornerControl.CommandPrefix} INT {innerCode} {inParam};");
            } else if (postCfg.CornerControl.EmitAsCommentIfUnknown) {
                // Inner comments label the parameter Q, where outer ones use P.
                lines.Add($"{postCfg.CommentPrefix}INT {sel.InnerStrategy} Q={sel.InnerParam:F3}{postCfg.CommentSuffix}");
            }
        }

        return lines;
    }
}

/// <summary>
/// 角策略区间编辑器 ViewModel（用于 WPF 编辑器窗口绑定）
/// </summary>
public class ZoneViewModel : System.ComponentModel.INotifyPropertyChanged {
    /// <summary>
    /// Backing fields start at the same values as AngleZoneRule's initializers, so a new row equals
    /// a fresh rule.
    /// </summary>
    private string         _name          = "";
    private double         _minAngleDeg;
    private double         _maxAngleDeg   = 180;
    private CornerStrategy _outerStrategy = CornerStrategy.None;
    private ReliefStrategy _innerStrategy = ReliefStrategy.None;
    private double         _outerParam;
    private double         _innerParam;
    private bool           _outerEnabled  = true;
    private bool           _innerEnabled  = true;

    /// <summary>
    /// Each setter stores the value and raises PropertyChanged with the property's name, without
    /// comparing it to the old value.
    /// </summary>
    public string Name           { get { return _name; }          set { _name = value;          OnPropertyChanged(nameof(Name)); } }
    public double MinAngleDeg    { get { return _minAngleDeg; }   set { _minAngleDeg = value;   OnPropertyChanged(nameof(MinAngleDeg)); } }
    public double MaxAngleDeg    { get { return _maxAngleDeg; }   set { _maxAngleDeg = value;   OnPropertyChanged(nameof(MaxAngleDeg)); } }
    public CornerStrategy OuterStrategy { get { return _outerStrategy; } set { _outerStrategy = value; OnPropertyChanged(nameof(OuterStrategy)); } }
    public ReliefStrategy InnerStrategy { get { return _innerStrategy; } set { _innerStrategy = value; OnPropertyChanged(nameof(InnerStrategy)); } }
    public double OuterParam     { get { return _outerParam; }    set { _outerParam = value;    OnPropertyChanged(nameof(OuterParam)); } }
    public double InnerParam     { get { return _innerParam; }    set { _innerParam = value;    OnPropertyChanged(nameof(InnerParam)); } }
    public bool   OuterEnabled   { get { return _outerEnabled; }  set { _outerEnabled = value;  OnPropertyChanged(nameof(OuterEnabled)); } }
    public bool   InnerEnabled   { get { return _innerEnabled; }  set { _innerEnabled = value;  OnPropertyChanged(nameof(InnerEnabled)); } }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged(string name)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));

    /// <summary>
    /// Copies all nine fields, and ToRule copies the same nine back, so a rule that is not edited
    /// comes back unchanged.
    /// </summary>
    public static ZoneViewModel FromRule(AngleZoneRule rule) => new() {
        Name = rule.Name, MinAngleDeg = rule.MinAngleDeg, MaxAngleDeg = rule.MaxAngleDeg,
        OuterStrategy = rule.OuterStrategy, InnerStrategy = rule.InnerStrategy,
        OuterParam = rule.OuterParam, InnerParam = rule.InnerParam,
        OuterEnabled = rule.OuterEnabled, InnerEnabled = rule.InnerEnabled,
    };

    public AngleZoneRule ToRule() => new() {
        Name = Name, MinAngleDeg = MinAngleDeg, MaxAngleDeg = MaxAngleDeg,
        OuterStrategy = OuterStrategy, InnerStrategy = InnerStrategy,
        OuterParam = OuterParam, InnerParam = InnerParam,
        OuterEnabled = OuterEnabled, InnerEnabled = InnerEnabled,
    };
}

} // namespace CalneDex
