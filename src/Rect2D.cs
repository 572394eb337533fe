/*
 * Axis-aligned box stored as min/max corners. The constructor orders each pair, so the corners may
 * be given in any order. Empty uses inverted infinities and acts as the starting value for Union.
 */
using System;

namespace CalneDex
{
    public struct Rect2D
    {
        public double MinX;
        public double MinY;
        public double MaxX;
        public double MaxY;

        /// <summary>
        /// Width and Height of Empty come out as negative infinity, not zero.
        /// </summary>
        public static Rect2D Empty => new Rect2D { MinX = double.PositiveInfinity, MinY = double.PositiveInfinity, MaxX = double.NegativeInfinity, MaxY = double.NegativeInfinity };

        public Rect2D(double x1, double y1, double x2, double y2)
        {
            MinX = Math.Min(x1, x2);
            MinY = Math.Min(y1, y2);
            MaxX = Math.Max(x1, x2);
            MaxY = Math.Max(y1, y2);
        }

        public double Width => MaxX - MinX;

        public double Height => MaxY - MinY;

        public static Rect2D Union(Rect2D a, Rect2D b)
        {
            // Union tests only MinX for infinity to recognize an empty operand, and returns the
            // other box unchanged.
            if (double.IsInfinity(a.MinX))
            {
                return b;
            }

            if (double.IsInfinity(b.MinX))
            {
                return a;
            }

            return new Rect2D(Math.Min(a.MinX, b.MinX), Math.Min(a.MinY, b.MinY), Math.Max(a.MaxX, b.MaxX), Math.Max(a.MaxY, b.MaxY));
        }
    }
}
