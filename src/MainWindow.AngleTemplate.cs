/*
 * Converts machining lines to and from angle-template nodes. FromLine copies every field the node
 * shares with a MachiningLineInfo and stores the line's absolute angle from
 * GetMachiningLineAbsAngle. ToMachiningLineInfo builds a fresh line with MachiningType 0 and
 * writes ModalU or ModalV only when the matching Has flag is set. Both directions copy
 * Stacked5AxisPose into a new List, so a node and a line never share one pose list.
 */
using Clipper2Lib;
using System.Collections.Generic;
using System.Windows.Media.Media3D;
using WireEdmAlgo;
using Microsoft.Win32;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace CalneDex;

public partial class MainWindow : Window
{
    private sealed class AngleTemplateNode
    {
        public int LineNo;
        /// <summary>
        /// Filled by FromLine but not written back by ToMachiningLineInfo; only the AngleStr text
        /// travels back to the line.
        /// </summary>
        public double Angle;
        public bool Vu;
        public bool Vv;
        public double XxSend;
        public double YySend;
        public double XxMid;
        public double YyMid;
        public double XxRec;
        public double YyRec;
        public string? AngleStr;
        public string? LineNoStr;
        public bool ExpiredMark;
        public string? OriginalLine;
        public bool IsJump;
        public int StopType;
        public int Deleted;
        public bool Measure;
        public bool Comment;
        public bool UserPause;
        /// <summary>
        /// ModalU and ModalV count only while HasModalU or HasModalV is true; ToMachiningLineInfo
        /// ignores the value otherwise.
        /// </summary>
        public double ModalU;
        public double ModalV;
        public bool HasModalU;
        public bool HasModalV;
        public IReadOnlyList<double>? Stacked5AxisPose;

        public MachiningLineInfo ToMachiningLineInfo()
        {
            var line = new MachiningLineInfo
                {
                    LineNo = LineNo,
                    MachiningType = 0,
                    XxSend = XxSend,
                    YySend = YySend,
                    XxMid = XxMid,
                    YyMid = YyMid,
                    XxRec = XxRec,
                    YyRec = YyRec,
                    OriginalLine = OriginalLine,
                    Vu = Vu,
                    Vv = Vv,
                    AngleStr = AngleStr,
                    IsJump = IsJump,
                    ExpiredMark = ExpiredMark,
                    StopType = StopType,
                    Deleted = Deleted,
                    Measure = Measure,
                    Comment = Comment,
                    UserPause = UserPause,
                    Stacked5AxisPose = Stacked5AxisPose is null ? null : new List<double>(Stacked5AxisPose)
                };
            // The node's ModalU reaches the line only when HasModalU marks it as set; otherwise
            // the new line's ModalU is left untouched.
            if (HasModalU) line.ModalU = ModalU;
            if (HasModalV) line.ModalV = ModalV;
            return line;
        }

        /// <summary>
        /// Example: a line with HasModalU false and ModalU 3 gives a node that keeps both values,
        /// and converting that node back leaves ModalU unassigned on the new line, so the 3 is
        /// dropped.
        /// </summary>
        public static AngleTemplateNode FromLine(MachiningLineInfo line)
        {
            return new AngleTemplateNode
            {
                LineNo = line.LineNo,
                Angle = GetMachiningLineAbsAngle(line),
                Vu = line.Vu,
                Vv = line.Vv,
                XxSend = line.XxSend,
                YySend = line.YySend,
                XxMid = line.XxMid,
                YyMid = line.YyMid,
                XxRec = line.XxRec,
                YyRec = line.YyRec,
                AngleStr = line.AngleStr,
                ExpiredMark = line.ExpiredMark,
                OriginalLine = line.OriginalLine,
                IsJump = line.IsJump,
                StopType = line.StopType,
                Deleted = line.Deleted,
                Measure = line.Measure,
                Comment = line.Comment,
                UserPause = line.UserPause,
                ModalU = line.ModalU,
                ModalV = line.ModalV,
                HasModalU = line.HasModalU,
                HasModalV = line.HasModalV,
                Stacked5AxisPose = line.Stacked5AxisPose is null
                    ? null
                    : new List<double>(line.Stacked5AxisPose)
            };
        }
    }
}
