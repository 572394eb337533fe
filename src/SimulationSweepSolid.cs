using System.Windows.Media.Media3D;

namespace CalneDex
{
    /// <summary>
    /// The finite craft cylinder the simulated wire sweep is clipped to, in display coordinates.
    /// </summary>
    public readonly struct SimulationSweepSolid
    {
        public SimulationSweepSolid(Point3D axisOrigin, Vector3D axisDirection, double radius, double minAxial, double maxAxial)
        {
            // Axial positions are measured along the unit axis, so the direction is normalised here.
            axisDirection.Normalize();
            AxisOrigin = axisOrigin;
            AxisDirection = axisDirection;
            Radius = radius;
            MinAxial = minAxial;
            MaxAxial = maxAxial;
        }

        public Point3D AxisOrigin { get; }

        public Vector3D AxisDirection { get; }

        public double Radius { get; }

        public double MinAxial { get; }

        public double MaxAxial { get; }

        /// <summary>
        /// The part of the segment a→b (t in 0..1) inside the solid; false when none is.
        /// </summary>
        public bool TryClipSegment(Point3D a, Point3D b, out double t0, out double t1)
        {
            t0 = 0;
            t1 = 1;
            Vector3D d = b - a;
            Vector3D rel = a - AxisOrigin;
            double axial0 = Vector3D.DotProduct(rel, AxisDirection);
            double axialRate = Vector3D.DotProduct(d, AxisDirection);
            if (!ClipLinear(axial0 - MinAxial, axialRate, ref t0, ref t1) ||
                !ClipLinear(MaxAxial - axial0, -axialRate, ref t0, ref t1))
            {
                return false;
            }

            // Radial distance squared along the segment: |q0 + t·qd|² <= r².
            Vector3D q0 = rel - (AxisDirection * axial0);
            Vector3D qd = d - (AxisDirection * axialRate);
            double qa = qd.LengthSquared;
            double qb = 2 * Vector3D.DotProduct(q0, qd);
            double qc = q0.LengthSquared - (Radius * Radius);
            if (qa <= 1e-12)
            {
                return qc <= 0 && t0 < t1;
            }

            double disc = (qb * qb) - (4 * qa * qc);
            if (disc < 0)
            {
                return false;
            }

            double root = Math.Sqrt(disc);
            t0 = Math.Max(t0, (-qb - root) / (2 * qa));
            t1 = Math.Min(t1, (-qb + root) / (2 * qa));
            return t1 - t0 > 1e-9;
        }

        // Keeps the t where value + rate·t >= 0.
        private static bool ClipLinear(double value, double rate, ref double t0, ref double t1)
        {
            if (Math.Abs(rate) <= 1e-12)
            {
                return value >= 0;
            }

            double t = -value / rate;
            if (rate > 0) t0 = Math.Max(t0, t);
            else t1 = Math.Min(t1, t);
            return t0 < t1;
        }
    }
}
