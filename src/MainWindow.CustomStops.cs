using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace CalneDex
{
    public partial class MainWindow
    {
        // 停点面板（LstCustomStops）的行，以及当前绑定到添加/删除按钮的工序、图元和主割总长
        private readonly ObservableCollection<CustomStopUiItem> _customStopUiItems = new ObservableCollection<CustomStopUiItem>();
        private CamOperation? _activeStopOperation;
        private CamPolyline? _activeStopEntity;
        private double _activeStopMainLength;

        /// <summary>
        /// Rewrites the custom-stop pause events of the part's main cut (Paths[0]) from the stop list.
        /// Old custom-stop events are removed first, so a removed stop leaves no pause behind.
        /// </summary>
        private void ApplyCustomStopsToPart(CamPart part, IEnumerable<CustomStopPoint> stops)
        {
            if (part?.Paths == null || part.Paths.Count == 0 || part.Paths[0] == null)
                return;

            CamPolyline main = part.Paths[0];
            main.Events.RemoveAll(ev => ev.Reason == MachineEventReason.CustomStop);
            double total = main.Length;
            if (stops == null || total <= 1e-6 || main.NumberOfVertices < 2)
                return;

            // Distances are measured along the same path whose length the panel shows.
            List<double> stopParams = stops
                .Select(s => main.GetParameterAtDistance(ComputeCustomStopDistance(s, total)))
                .OrderBy(p => p)
                .ToList();
            if (stopParams.Count == 0)
                return;

            // Pauses are emitted at vertices, so a stop inside a segment gets a vertex of its own.
            List<double> splits = stopParams.Where(p => Math.Abs(p - Math.Round(p)) > 1e-6).Distinct().ToList();
            if (splits.Count > 0)
            {
                // The top path of a four-axis part is paired vertex by vertex with the bottom one,
                // so it is split at the same parameters to keep the pairing.
                CamPolyline? top = part.TopPaths != null && part.TopPaths.Count > 0 ? part.TopPaths[0] : null;
                if (top != null && top != main && top.NumberOfVertices == main.NumberOfVertices)
                    SplitPathAtParamsInPlace(top, splits);
                SplitPathAtParamsInPlace(main, splits);
            }

            int count = main.NumberOfVertices;
            foreach (double p in stopParams)
            {
                // An original vertex moves up by the splits before it; a split point sits right
                // after the vertex that starts its segment.
                bool isSplit = Math.Abs(p - Math.Round(p)) > 1e-6;
                int before = splits.Count(s => s < p - 1e-9);
                int index = (isSplit ? (int)Math.Floor(p) + 1 : (int)Math.Round(p)) + before;
                index = main.IsClosed ? index % count : Math.Min(index, count - 1);
                main.Events.Add(new MachineEvent
                {
                    Position = main.GetPointAt(index),
                    Code = "M00",
                    Description = "自定义停点",
                    VertexIndex = index,
                    Reason = MachineEventReason.CustomStop
                });
            }
        }

        /// <summary>
        /// Inserts vertices at the given parameters while keeping the path object, since the part,
        /// the maps and the simulation refer to it.
        /// </summary>
        private static void SplitPathAtParamsInPlace(CamPolyline path, List<double> splitParams)
        {
            int openPauseIndex = path.OpenPauseIndex;
            CamPolyline rebuilt = GeometryHelper.InsertParamsPreservingTargetBulges(path, splitParams);

            path.Clear();
            for (int i = 0; i < rebuilt.NumberOfVertices; i++)
            {
                CamVector2 pt = rebuilt.GetPointAt(i);
                path.AddVertex(pt.X, pt.Y, rebuilt.GetBulgeAt(i));
                if (rebuilt.TryGetJoinPairAt(i, out CamVector2 prev, out CamVector2 next))
                    path.SetJoinPairAt(i, prev, next);
            }
            path.ContourStartIndex = rebuilt.ContourStartIndex;
            path.ContourEndIndex = rebuilt.ContourEndIndex;
            // The rebuild keeps the open pause index as it was; it shifts like any other vertex.
            if (openPauseIndex >= 0)
                path.OpenPauseIndex = openPauseIndex + splitParams.Count(s => s < openPauseIndex);
            path.Events.Clear();
            path.Events.AddRange(rebuilt.Events);
            path.LocalSkimSegmentIndices.Clear();
            foreach (int seg in rebuilt.LocalSkimSegmentIndices)
                path.LocalSkimSegmentIndices.Add(seg);
        }
    }
}
