using System;
using System.Collections.Generic;

namespace CalneDex
{
    /// <summary>
    /// Polyline of vertices with bulges. The bulge at vertex i shapes the segment from i to i + 1
    /// (bulge = tan(theta / 4), positive sweeps counter-clockwise); on a closed polyline the last
    /// vertex's bulge shapes the closing segment.
    /// </summary>
    public class CamPolyline
    {
        private readonly List<CamVector2> _points = new List<CamVector2>();
        private readonly List<double> _bulges = new List<double>();
        // Per-vertex join trims (end of the previous segment, start of the next), set only where
        // an offset corner was trimmed or a caller stored one.
        private readonly List<(CamVector2 Prev, CamVector2 Next)?> _joinPairs = new List<(CamVector2 Prev, CamVector2 Next)?>();

        public bool IsClosed { get; set; }
        public bool IsAuxiliaryGraphic { get; set; }

        public System.Windows.Media.Color? CadColor { get; set; }
        public string? CadLinetype { get; set; }
        public double[]? CadLinetypePattern { get; set; }

        /// <summary>
        /// Vertex range of the contour proper inside a path that also carries leads; -1 is unset.
        /// </summary>
        public int ContourStartIndex { get; set; } = -1;
        public int ContourEndIndex { get; set; } = -1;
        public bool? ContourDirIsCCW { get; set; }

        public bool? OpenCompIsLeft { get; set; }
        public bool OpenPauseAtEnd { get; set; }
        public int OpenPauseIndex { get; set; } = -1;
        public PathAnchor OpenPauseAnchor { get; set; }
        public int OpenLogicalIndex { get; set; } = -1;
        public bool OpenUseLeadCondition { get; set; }
        public bool SuppressPause { get; set; }

        public bool HasLocalNoCoreBody { get; set; }
        public bool HasPreDrawnLead { get; set; }
        public CamVector2? ExplicitThreadingHole { get; set; }
        public CamVector2? ExplicitCutInPoint { get; set; }
        public CamVector2? ControllerEntryOuterPoint { get; set; }
        public CamVector2? ControllerExitOuterPoint { get; set; }
        public bool PreserveThreadGuideLeadInForNc { get; set; }

        public List<CamVector2>? SyncOriginalVertexPoints { get; set; }
        public FitBaselineState? FitBaseline { get; set; }
        public List<MachineEvent> Events { get; } = new List<MachineEvent>();
        public HashSet<int> LocalSkimSegmentIndices { get; } = new HashSet<int>();

        public int NumberOfVertices => _points.Count;

        public int JoinPairCount => _joinPairs.Count;

        public double Length
        {
            get
            {
                int count = NumberOfVertices;
                int segments = IsClosed ? count : count - 1;
                double length = 0.0;
                for (int i = 0; i < segments; i++)
                {
                    length += GeometryHelper.GetSegmentLength(GetPointAt(i), GetPointAt(i + 1), GetBulgeAt(i));
                }
                return length;
            }
        }

        /// <summary>
        /// Signed: positive for counter-clockwise.
        /// </summary>
        public double Area => GeometryHelper.CalculateSignedArea(this);

        public void AddVertex(double x, double y, double bulge = 0.0)
        {
            _points.Add(new CamVector2(x, y));
            _bulges.Add(bulge);
        }

        public void Clear()
        {
            _points.Clear();
            _bulges.Clear();
            _joinPairs.Clear();
        }

        /// <summary>
        /// Indices wrap around the vertex count, so the closing segment can read vertex count.
        /// </summary>
        public CamVector2 GetPointAt(int index) => _points[Wrap(index)];

        public void SetPointAt(int index, CamVector2 point) => _points[Wrap(index)] = point;

        public double GetBulgeAt(int index) => _bulges[Wrap(index)];

        public void SetBulgeAt(int index, double bulge) => _bulges[Wrap(index)] = bulge;

        public void SetJoinPairAt(int index, CamVector2 prev, CamVector2 next)
        {
            while (_joinPairs.Count <= index)
            {
                _joinPairs.Add(null);
            }
            _joinPairs[index] = (prev, next);
        }

        public bool TryGetJoinPairAt(int index, out CamVector2 prev, out CamVector2 next)
        {
            var pair = index >= 0 && index < _joinPairs.Count ? _joinPairs[index] : null;
            prev = pair?.Prev ?? default;
            next = pair?.Next ?? default;
            return pair.HasValue;
        }

        public CamVector2 GetClosestPointTo(CamVector2 point) => GeometryHelper.GetClosestPointToPolyline(this, point, out _);

        public double GetParameterAtPoint(CamVector2 point)
        {
            GeometryHelper.GetClosestPointToPolyline(this, point, out double param);
            return param;
        }

        public double GetParameterAtDistance(double distance) => this.GetParamAtDist(distance);

        public double GetDistanceAtParameter(double param) => this.GetDistAtParam(param);

        /// <summary>
        /// Reverses the vertex order in place (see GeometryHelper.ReversePolyline). Segment k
        /// becomes segment count - 2 - k (a closed polyline's closing segment stays last), and
        /// the local-skim marks move with their segments.
        /// </summary>
        public void Reverse()
        {
            var reversed = GeometryHelper.ReversePolyline(this);
            var marks = new List<int>(LocalSkimSegmentIndices);
            Clear();
            LocalSkimSegmentIndices.Clear();
            for (int i = 0; i < reversed.NumberOfVertices; i++)
            {
                var p = reversed.GetPointAt(i);
                AddVertex(p.X, p.Y, reversed.GetBulgeAt(i));
                if (reversed.TryGetJoinPairAt(i, out var prev, out var next))
                {
                    SetJoinPairAt(i, prev, next);
                }
            }
            foreach (int k in marks)
            {
                LocalSkimSegmentIndices.Add(Wrap(NumberOfVertices - 2 - k));
            }
        }

        private int Wrap(int index)
        {
            int count = _points.Count;
            int i = index % count;
            return i < 0 ? i + count : i;
        }
    }
}
