/*
 * Holds one placement record as plain settable properties with no logic or checks, pairing a
 * source part and a placed part with an offset, a rotation value and a bounding rectangle.
 */
using System.Runtime.CompilerServices;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.VisualBasic;
using System.Runtime.Versioning;

using netDxf;
using netDxf.Header;
using netDxf.Tables;
using netDxf.Entities;
using netDxf.Objects;

using netDxf.Collections;

using System.Windows;
using System.Windows.Controls;

using HelixToolkit.Wpf;

using System.Security.Cryptography;
using System.Text.Json;

using Microsoft.Win32;


using Clipper2Lib;

using System.Collections.Concurrent;




using WireEdmAlgo;

namespace CalneDex
{
    /// <summary>
    /// No property is derived from another, so callers must set each one and keep them consistent.
    /// </summary>
    public sealed class NestingPlacement
    {
        public CamPart SourcePart { get; set; }

        public CamPart PlacedPart { get; set; }

        /// <summary>
        /// Starts as an empty string rather than null, though the setter still accepts null.
        /// </summary>
        public string Name { get; set; } = "";

        public CamVector2 Offset { get; set; }

        public double RotationDeg { get; set; }

        public Rect2D Bounds { get; set; }
    }
}
