/*
 * Holds a 2-D point or vector in two floats. Every constructor and operator narrows its result to
 * float, while lengths, dot products and distances are computed and returned as double.
 */
using System;

namespace CalneDex
{
    /// <summary>
    /// 2-D point/vector with float components (single precision, like System.Numerics.Vector2).
    /// </summary>
    public struct CamVector2
    {
        public float X;
        public float Y;

        /// <summary>
        /// Double arguments are narrowed to float.
        /// </summary>
        public CamVector2(double x, double y)
        {
            X = (float)x;
            Y = (float)y;
        }

        public static CamVector2 Zero => new CamVector2(0, 0);

        public static CamVector2 UnitX => new CamVector2(1, 0);

        public double Length() => Math.Sqrt(LengthSquared());

        /// <summary>
        /// Each component is widened before squaring, so the products keep double precision instead
        /// of float.
        /// </summary>
        public double LengthSquared() => (double)X * X + (double)Y * Y;

        public static double Dot(CamVector2 a, CamVector2 b) => (double)a.X * b.X + (double)a.Y * b.Y;

        public static double Distance(CamVector2 a, CamVector2 b) => (a - b).Length();

        public static double DistanceSquared(CamVector2 a, CamVector2 b) => (a - b).LengthSquared();

        /// <summary>
        /// A zero vector divides 0 by 0 and gives NaN components.
        /// </summary>
        public static CamVector2 Normalize(CamVector2 v) => v / v.Length();

        /// <summary>
        /// t = 0 gives a and t = 1 gives b; t = 0.5 between (0,0) and (4,2) gives (2,1).
        /// </summary>
        public static CamVector2 Lerp(CamVector2 a, CamVector2 b, double t) => a + (b - a) * t;

        public static CamVector2 operator +(CamVector2 a, CamVector2 b) => new CamVector2(a.X + b.X, a.Y + b.Y);

        public static CamVector2 operator -(CamVector2 a, CamVector2 b) => new CamVector2(a.X - b.X, a.Y - b.Y);

        public static CamVector2 operator -(CamVector2 v) => new CamVector2(-v.X, -v.Y);

        public static CamVector2 operator *(CamVector2 v, double s) => new CamVector2(v.X * s, v.Y * s);

        public static CamVector2 operator *(double s, CamVector2 v) => new CamVector2(v.X * s, v.Y * s);

        public static CamVector2 operator /(CamVector2 v, double s) => new CamVector2(v.X / s, v.Y / s);

        /// <summary>
        /// Both components copy across as floats with no rounding.
        /// </summary>
        public static explicit operator System.Numerics.Vector2(CamVector2 v) => new System.Numerics.Vector2(v.X, v.Y);
    }
}
