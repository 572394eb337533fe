using System;
using System.Text.Json;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using System.Security.Cryptography;
using System.Numerics;
using Microsoft.Win32;
using HelixToolkit.Wpf;
using System.Net.NetworkInformation;
using System.Net.Http;
using netDxf;
using netDxf.Entities;
using WireEdmAlgo;

// Aliased to avoid ambiguity
using Int = System.Int32;
using Float = System.Single;
using Double = System.Double;
using Boolean = System.Boolean;
using Matrix3D = System.Windows.Media.Media3D.Matrix3D;
using Point = System.Windows.Point;
using Vector = System.Windows.Vector;
using System.Windows.Threading;

namespace CalneDex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Settings for the U-key directional path wizard. Every field has a default, so a new instance
    /// is usable without any setup.
    /// </summary>
    public class UKeyDirectionalPathOptions
    {
        public bool ReverseFiveAxes { get; set; } = false;
        public bool AlignPhaseOnConnect { get; set; } = false;

        // U 轴上下源(phase key)支持两种来源,其余字段共用:
        //   • Auto(自动)=true  : 读每条 phase 自身的几何 U 位置(ModalU/LowerU)
        //   • Manual(自定义参考)=false: 直接用用户填入的 Manual* 文本框数值
        // 设计目的:解决"自动检测误判(如末点书写不规范被识别成 0°)导致上下源算反"的问题。
        // 同时把读取枢轴 Y(XsScrewA)下放到 Manual 文本框,顺带修复了该字段被误标为 DataBound
        // (自动化配置面板一键应用时会把它覆盖成系统配置的 Y89.0)的旧缺陷。
        public bool UseAutoReferenceU { get; set; } = true;
        /// <summary>
        /// Manual reference values are kept as raw text from the text boxes and are parsed wherever
        /// they are used. They only matter when UseAutoReferenceU is false.
        /// </summary>
        public string ManualUpperU { get; set; } = "0";
        public string ManualLowerU { get; set; } = "90";
        /// <summary>
        /// The pivot Y default of 89.0 lives here alongside the other Manual values.
        /// </summary>
        public string ManualXsScrewA { get; set; } = "89.0";
        // 用户主动填写上下源角度时(Manual 模式),尝试用现有数学/解析解直接推定旋转中心枢轴 XsScrewA(A)。
        // 勾选后穿孔起割点仅沿当前上源 X 轴方向微调(<=2.0mm),同时重新锚定 TZ 顶部导轮世界 Z 坐标。
        public bool AutoSolveXsScrewA { get; set; } = false;
    }

    /// <summary>
    /// Review playback runs at 5x by default.
    /// </summary>
    private double reviewPlaybackSpeedMultiplier = 5.0;
    /// <summary>
    /// DateTime.MinValue means "no manual camera interaction yet". Any elapsed-time check against
    /// it counts as long ago.
    /// </summary>
    private DateTime lastCameraManualInteractionUTC = DateTime.MinValue;
    /// <summary>
    /// DateTime.MinValue means no auto-view request has been made yet, so the first request is
    /// never throttled.
    /// </summary>
    private DateTime lastReviewAutoViewRequestUTC = DateTime.MinValue;
}
