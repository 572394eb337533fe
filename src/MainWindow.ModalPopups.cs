/*
 * Declares two small types: SimulationHistoryPoint, a plain record of one recorded simulation step
 * with coordinate values, state flags, the source line number and text and an optional five-axis
 * pose list; and SortOption, which carries a single Action to run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Xml.Linq;
using Microsoft.Win32;
using netDxf;
using netDxf.Entities;
using netDxf.Tables;
using WireEdmAlgo;

namespace CalneDex;

public partial class MainWindow : Window
{
    private sealed class SimulationHistoryPoint
    {
        public double X;
        public double Y;
        public double XBot;
        public double YBot;
        public double XD;
        public double YD;
        public double XDBot;
        public double YDBot;
        public bool HasModalPose;
        public bool HasTopDelta;
        public bool PauseHold;
        public bool Measure;
        public bool Comment;
        public bool UserPause;
        public int StopType;
        public int LineNo;
        public string? Content;
        public IReadOnlyList<double>? Stacked5AxisPose;
    }

    public class SortOption
    {
        /// <summary>
        /// Non-nullable but without an initializer, so it holds null until assigned; invoking it
        /// before then throws NullReferenceException.
        /// </summary>
        public Action Action { get; set; }
    }
}
