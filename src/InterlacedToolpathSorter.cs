using System;
using System.Collections.Generic;
using System.Linq;

namespace CalneDex
{
    /// <summary>
    /// Sorts CAM parts by grouping distinct product toolpaths and running them in an interlaced pattern.
    /// Product groups are taken every k-th in turn to spread heat evenly across the bed.
    /// </summary>
    public sealed class InterlacedToolpathSorter : IToolpathSorter
    {
        /// <summary>
        /// Values below 2 are raised to 2 in the constructor, so the interlace stride is always at
        /// least 2.
        /// </summary>
        private readonly int _skipFactor;
        private readonly CamVector2? _fixedStartPoint;

        public InterlacedToolpathSorter(int skipFactor = 2, CamVector2? fixedStartPoint = null)
        {
            _skipFactor = Math.Max(2, skipFactor);
            _fixedStartPoint = fixedStartPoint;
        }

        public IReadOnlyList<CamPart> Sort(IReadOnlyList<CamPart> parts, JobConfig config)
        {
            if (parts == null || parts.Count <= 1)
            {
                // A single part or an empty list comes back as a new list, and null input gives an
                // empty list rather than null.
                return parts?.ToList() ?? new List<CamPart>();
            }

            // First use HoleFirstToolpathSorter to organically cluster regions and form valid toolpaths
            var holeFirst = new HoleFirstToolpathSorter(_fixedStartPoint);
            var clustered = holeFirst.Sort(parts, config);

            // Group by Product: A product encompasses all inner small holes (small circles) and the outer profile.
            // When we process an outer profile, we immediately fetch all its dependent entities in this group.
            var visited = new HashSet<CamPart>();
            var outerProductToolpaths = new List<List<CamPart>>();

            foreach (var part in clustered)
            {
                if (visited.Contains(part)) continue;

                bool handled = false;
                // Only groups with more than one member are gathered as a unit; a lone part falls
                // through to the single-part branch below.
                if (part.Group != null && part.Group.Parts.Count > 1)
                {
                    // Members are taken in the clustered order, so the hole-first sequence inside
                    // a product is kept even though the whole group is pulled forward to the first
                    // member's slot.
                    var productParts = clustered.Where(p => p.Group == part.Group && !visited.Contains(p)).ToList();
                    foreach (var pp in productParts) visited.Add(pp);
                    outerProductToolpaths.Add(productParts);
                    handled = true;
                }

                if (!handled)
                {
                    visited.Add(part);
                    outerProductToolpaths.Add(new List<CamPart> { part });
                }
            }

            // Once clustered, interlace the product groups in the original HoleFirst ordering
            if (outerProductToolpaths.Count <= 2)
            {
                // With two or fewer units the clustered order is returned unchanged, since any
                // stride of 2 or more would leave them in the same order anyway.
                return clustered.ToList(); // Not enough outer profiles to benefit from interlacing
            }

            var interlacedUnits = InterlaceList(outerProductToolpaths, _skipFactor);

            // Flatten into a final part list
            var finalOrder = new List<CamPart>(clustered.Count);
            foreach (var unit in interlacedUnits)
            {
                finalOrder.AddRange(unit);
            }

            return finalOrder;
        }

        private static List<T> InterlaceList<T>(List<T> source, int k)
        {
            // With source.Count no greater than k, every start index yields at most one item, so
            // the result would only copy the input.
            if (source.Count <= k) return new List<T>(source);
            var result = new List<T>(source.Count);
            // Indices are taken start, start+k, start+2k and so on for each start. For example, 7
            // units with k = 2 give 0,2,4,6,1,3,5, and with k = 3 they give 0,3,6,1,4,2,5.
            for (int start = 0; start < k; start++)
            {
                for (int i = start; i < source.Count; i += k)
                {
                    result.Add(source[i]);
                }
            }
            return result;
        }

        private static CamVector2 CalculateCentroid(CamPolyline poly)
        {
            if (poly.NumberOfVertices == 0) return CamVector2.Zero;
            double sumX = 0, sumY = 0;
            for (int i = 0; i < poly.NumberOfVertices; i++)
            {
                var p = poly.GetPointAt(i);
                sumX += p.X;
                sumY += p.Y;
            }
            return new CamVector2(sumX / poly.NumberOfVertices, sumY / poly.NumberOfVertices);
        }
    }
}
