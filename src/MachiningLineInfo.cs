/*
 * Holds one parsed line of an angle template: its number and type, the send, mid and receive
 * points, the raw text, marker flags, an optional stacked 5-axis pose and optional modal U/V
 * values. AbsAngleDeg works out the direction from the send point to the receive point.
 */
using System;
using System.Collections.Generic;

namespace CalneDex
{
    /// <summary>
    /// 角度模板中的一条加工行：起点 (XxSend, YySend)、中点 (XxMid, YyMid)、终点 (XxRec, YyRec)
    /// 以及行上的停点、测量、注释等标记。
    /// </summary>
    public class MachiningLineInfo
    {
        /// <summary>
        /// These nullable backing fields are the only record of whether U or V was ever set.
        /// </summary>
        private double? _modalU;
        private double? _modalV;

        public int LineNo { get; set; }
        public int MachiningType { get; set; }
        public double XxSend { get; set; }
        public double YySend { get; set; }
        public double XxMid { get; set; }
        public double YyMid { get; set; }
        public double XxRec { get; set; }
        public double YyRec { get; set; }
        public string? OriginalLine { get; set; }
        public bool Vu { get; set; }
        public bool Vv { get; set; }
        public string? AngleStr { get; set; }
        public bool IsJump { get; set; }
        public bool ExpiredMark { get; set; }
        public int StopType { get; set; }
        public int Deleted { get; set; }
        public bool Measure { get; set; }
        public bool Comment { get; set; }
        public bool UserPause { get; set; }
        public IReadOnlyList<double>? Stacked5AxisPose { get; set; }

        // 模态 U/V 只有赋过值才算有，0 本身不能说明是否设置过
        public double ModalU { get => _modalU ?? 0; set => _modalU = value; }
        public double ModalV { get => _modalV ?? 0; set => _modalV = value; }
        /// <summary>
        /// Setting ModalU to 0 still makes HasModalU true, while a ModalU that was never set also
        /// reads as 0.
        /// </summary>
        public bool HasModalU => _modalU.HasValue;
        public bool HasModalV => _modalV.HasValue;

        /// <summary>
        /// 行从起点到终点的方向角（度，0~360，X 正向为 0，逆时针为正）；起终点重合时为 0。
        /// </summary>
        public double AbsAngleDeg
        {
            get
            {
                double dx = XxRec - XxSend;
                double dy = YyRec - YySend;
                // Both deltas must be below 1e-12 to count as coincident points. A line that is
                // only vertical or only horizontal still gets a real angle.
                if (Math.Abs(dx) < 1e-12 && Math.Abs(dy) < 1e-12) return 0;
                double deg = Math.Atan2(dy, dx) * 180.0 / Math.PI;
                // Atan2 returns values from -180 to 180, and negative values are moved up by 360.
                // For example, dx = 0 and dy = -1 give -90, which becomes 270.
                return deg < 0 ? deg + 360.0 : deg;
            }
        }
    }
}
