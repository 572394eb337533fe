/*
 * Declares CylindricalWrapConnection, a pair of world-space Point3D values marking a start and an
 * end.
 */
using Clipper2Lib;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json.Serialization;
using System.Windows.Media.Media3D;
using WireEdmAlgo;
using System.Windows.Controls.Primitives;
using HelixToolkit.Wpf;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;

namespace CalneDex;

public partial class MainWindow : Window
{
    private sealed class CylindricalWrapConnection
    {
        /// <summary>
        /// Point3D is a struct, so both fields default to the origin until set and are copied on
        /// assignment.
        /// </summary>
        public Point3D StartWorld;
        public Point3D EndWorld;
    }
}
