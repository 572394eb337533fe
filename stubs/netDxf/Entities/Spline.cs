// Stand-in for the netDxf library, written from its callers and the DXF format.
namespace netDxf.Entities;

/// <summary>
/// SPLINE: a NURBS curve of Degree (71) over control points (10/20/30), knots (40) and weights
/// (41), or only fit points (11/21/31); flag 70 bit 1 marks it closed. Points are in world
/// coordinates.
/// </summary>
public sealed class Spline : EntityObject
{
    internal int Degree { get; set; } = 3;
    internal bool IsClosed { get; set; }
    internal List<Vector3> ControlPoints { get; } = new();
    internal List<double> Knots { get; } = new();
    internal List<double> Weights { get; } = new();
    internal List<Vector3> FitPoints { get; } = new();
    internal Vector3 Normal { get; set; } = Vector3.UnitZ;

    /// <summary>
    /// Samples the curve at precision equal parameter steps (a closed spline drops the repeated end
    /// point); with no control points the polyline runs through the fit points. Null when the
    /// spline holds too little to draw.
    /// </summary>
    public Polyline2D ToPolyline2D(int precision)
    {
        if (precision < 2) precision = 2;
        List<Vector3> points;
        int p = Degree, n = ControlPoints.Count;
        if (p >= 1 && n > p)
        {
            var knots = Knots.Count == n + p + 1 ? Knots : ClampedUniformKnots(n, p);
            double u0 = knots[p], u1 = knots[n];
            points = new List<Vector3>();
            int count = IsClosed ? precision : precision + 1;
            for (int i = 0; i < count; i++)
                points.Add(Evaluate(knots, u0 + (u1 - u0) * i / precision));
        }
        else
        {
            points = FitPoints;
        }
        if (points.Count < 2)
            return null;

        var pl = Polyline2D.FromWorldPoints(points, IsClosed, Normal);
        CopyAttributesTo(pl);
        return pl;
    }

    private static List<double> ClampedUniformKnots(int n, int p)
    {
        var knots = new List<double>();
        for (int i = 0; i < n + p + 1; i++)
            knots.Add(Math.Clamp(i - p, 0, n - p));
        return knots;
    }

    /// <summary>De Boor's algorithm on weighted (homogeneous) control points.</summary>
    private Vector3 Evaluate(List<double> knots, double u)
    {
        int p = Degree, n = ControlPoints.Count;
        int k = n - 1;
        while (k > p && knots[k] > u) k--;

        bool weighted = Weights.Count == n;
        var d = new Vector3[p + 1];
        var w = new double[p + 1];
        for (int j = 0; j <= p; j++)
        {
            w[j] = weighted ? Weights[j + k - p] : 1.0;
            d[j] = ControlPoints[j + k - p].Scale(w[j]);
        }
        for (int r = 1; r <= p; r++)
        {
            for (int j = p; j >= r; j--)
            {
                int i = j + k - p;
                double span = knots[i + p - r + 1] - knots[i];
                double a = span > 0 ? (u - knots[i]) / span : 0;
                d[j] = d[j - 1].Scale(1 - a).Add(d[j].Scale(a));
                w[j] = w[j - 1] * (1 - a) + w[j] * a;
            }
        }
        return w[p] != 0 ? d[p].Scale(1.0 / w[p]) : d[p];
    }
}
