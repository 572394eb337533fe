/*
 * Orders cut parts for an IToolpathSorter. The passthrough sorter returns a copy in input order.
 * The hole-first sorter counts how many other closed source outlines contain each part's centroid,
 * groups parts by that depth deepest first, so inner parts come before the outlines around them,
 * and chains each group greedily to the nearest order point. With a fixed start point one route is
 * built; otherwise each part of the deepest group is tried as the first and the route with the
 * smallest sum of squared hops wins, ties going to the lowest input index.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalneDex;

public sealed class PassthroughToolpathSorter : IToolpathSorter
{
    public IReadOnlyList<CamPart> Sort(IReadOnlyList<CamPart> parts, JobConfig config)
    {
        return parts.ToList();
    }
}

public sealed class HoleFirstToolpathSorter : IToolpathSorter
{
    /// <summary>
    /// Distances within this margin count as equal, so ties fall to input index and the order stays
    /// deterministic.
    /// </summary>
    private const double Tolerance = 1e-9;

    private readonly CamVector2? _fixedStartPoint;

    public HoleFirstToolpathSorter(CamVector2? fixedStartPoint = default)
    {
        _fixedStartPoint = fixedStartPoint;
    }

    public IReadOnlyList<CamPart> Sort(IReadOnlyList<CamPart> parts, JobConfig config)
    {
        // Null yields an empty list and a single part a one-element copy; neither needs depth or
        // routing.
        if (parts == null || parts.Count <= 1)
        {
            return parts?.ToList() ?? new List<CamPart>();
        }

        List<PartSortInfo> infos = new List<PartSortInfo>(parts.Count);
        for (int i = 0; i < parts.Count; i++)
        {
            CamPart part = parts[i];
            CamVector2 centroid = GetPartCentroid(part);
            infos.Add(new PartSortInfo
            {
                Part = part,
                Index = i,
                Centroid = centroid,
                OrderPoint = GetPartOrderPoint(part, centroid),
                SourceEntity = part.SourceBottom,
                Depth = 0
            });
        }

        // Nesting depth: how many other closed outlines contain this part's centroid.
        for (int i = 0; i < infos.Count; i++)
        {
            // A part's own outline is skipped by the i == j check; a slug whose centroid lies
            // inside a part's outline and a sheet outline gets depth 2.
            int depth = 0;
            for (int j = 0; j < infos.Count; j++)
            {
                if (i == j)
                {
                    continue;
                }

                PartSortInfo other = infos[j];
                if (other.SourceEntity != null && other.SourceEntity.IsClosed &&
                    GeometryHelper.IsPointInsidePolyline(other.SourceEntity, infos[i].Centroid))
                {
                    depth++;
                }
            }
            infos[i].Depth = depth;
        }

        // Deepest group first, each sorted by input index, which is also the tie-break order
        // BuildRoute relies on.
        List<List<PartSortInfo>> groups = infos
            .GroupBy(p => p.Depth)
            .OrderByDescending(g => g.Key)
            .Select(g => g.OrderBy(p => p.Index).ToList())
            .ToList();

        if (_fixedStartPoint.HasValue)
        {
            return BuildRoute(groups, _fixedStartPoint.Value, null, out _);
        }

        // GroupBy emits only non-empty groups, so this is the deepest group whenever any parts
        // exist.
        List<PartSortInfo>? firstGroup = groups.FirstOrDefault(g => g.Count > 0);
        if (firstGroup == null)
        {
            return new List<CamPart>();
        }

        // Builds one full route per candidate in the first group, so cost grows roughly with the
        // cube of the part count.
        List<CamPart>? bestRoute = null;
        double bestDistance = double.MaxValue;
        int bestIndex = int.MaxValue;
        foreach (PartSortInfo candidate in firstGroup)
        {
            List<CamPart> route = BuildRoute(groups, null, candidate, out double distance);
            // Example: candidate routes summing 50 and 50.0000000001 are equal within tolerance,
            // so the lower-index candidate is kept.
            if (distance < bestDistance - Tolerance ||
                (Math.Abs(distance - bestDistance) <= Tolerance && candidate.Index < bestIndex))
            {
                bestRoute = route;
                bestDistance = distance;
                bestIndex = candidate.Index;
            }
        }

        return bestRoute ?? new List<CamPart>();
    }

    /// <summary>
    /// Sums squared hop lengths, not true path length; with no fixed start, the first hop adds
    /// nothing.
    /// </summary>
    private static List<CamPart> BuildRoute(IReadOnlyList<List<PartSortInfo>> groups, CamVector2? fixedStartPoint, PartSortInfo? forcedFirst, out double totalDistanceSquared)
    {
        List<CamPart> route = new List<CamPart>();
        CamVector2 current = fixedStartPoint ?? CamVector2.Zero;
        bool hasCurrent = fixedStartPoint.HasValue;
        totalDistanceSquared = 0.0;

        foreach (List<PartSortInfo> group in groups)
        {
            List<PartSortInfo> remaining = group.ToList();

            // Remove succeeds only in the group holding forcedFirst, so it is placed first in that
            // group and ignored in every other group.
            if (forcedFirst != null && remaining.Remove(forcedFirst))
            {
                if (hasCurrent)
                {
                    totalDistanceSquared += CamVector2.DistanceSquared(current, forcedFirst.OrderPoint);
                }
                route.Add(forcedFirst.Part);
                current = forcedFirst.OrderPoint;
                hasCurrent = true;
            }

            while (remaining.Count > 0)
            {
                int bestIdx = 0;
                // With no current point every distance is 0, so the scan keeps index 0, the
                // lowest-index part of the index-sorted group.
                double minDist = hasCurrent ? double.MaxValue : 0.0;

                for (int k = 0; k < remaining.Count; k++)
                {
                    double dist = hasCurrent ? CamVector2.DistanceSquared(current, remaining[k].OrderPoint) : 0.0;
                    if (dist < minDist - Tolerance ||
                        (Math.Abs(dist - minDist) <= Tolerance && remaining[k].Index < remaining[bestIdx].Index))
                    {
                        minDist = dist;
                        bestIdx = k;
                    }
                }

                PartSortInfo best = remaining[bestIdx];
                if (hasCurrent)
                {
                    totalDistanceSquared += minDist;
                }
                route.Add(best.Part);
                current = best.OrderPoint;
                hasCurrent = true;
                remaining.RemoveAt(bestIdx);
            }
        }

        return route;
    }

    /// <summary>
    /// Prefers the bottom source outline and falls back to the first toolpath; Zero when neither
    /// has vertices.
    /// </summary>
    private static CamVector2 GetPartCentroid(CamPart part)
    {
        CamPolyline? source = part.SourceBottom;
        if (source != null && source.NumberOfVertices > 0)
        {
            return CalculateCentroid(source);
        }

        if (part.Paths.Count > 0 && part.Paths[0].NumberOfVertices > 0)
        {
            return CalculateCentroid(part.Paths[0]);
        }

        return CamVector2.Zero;
    }

    /// <summary>
    /// Uses the threading hole point when set, else the first vertex of the first path, then of the
    /// source outline, then the centroid.
    /// </summary>
    private static CamVector2 GetPartOrderPoint(CamPart part, CamVector2 fallback)
    {
        if (part.ThreadingHolePoint.HasValue)
        {
            return part.ThreadingHolePoint.Value;
        }

        if (part.Paths.Count > 0 && part.Paths[0].NumberOfVertices > 0)
        {
            return part.Paths[0].GetPointAt(0);
        }

        if (part.SourceBottom != null && part.SourceBottom.NumberOfVertices > 0)
        {
            return part.SourceBottom.GetPointAt(0);
        }

        return fallback;
    }

    /// <summary>
    /// Averages vertices, not area, and ignores bulges: square (0,0),(10,0),(10,10),(0,10) gives
    /// (5,5), but extra vertices along one edge pull the result toward that edge.
    /// </summary>
    private static CamVector2 CalculateCentroid(CamPolyline poly)
    {
        if (poly.NumberOfVertices == 0)
        {
            return CamVector2.Zero;
        }

        double sumX = 0.0;
        double sumY = 0.0;
        for (int i = 0; i < poly.NumberOfVertices; i++)
        {
            CamVector2 pt = poly.GetPointAt(i);
            sumX += pt.X;
            sumY += pt.Y;
        }

        return new CamVector2(sumX / poly.NumberOfVertices, sumY / poly.NumberOfVertices);
    }

    /// <summary>
    /// A class, not a struct, so Depth can be updated in place and List.Remove matches forcedFirst
    /// by reference.
    /// </summary>
    private sealed class PartSortInfo
    {
        public CamPart Part { get; set; } = null!;
        public int Index { get; set; }
        public CamVector2 Centroid { get; set; }
        public CamVector2 OrderPoint { get; set; }
        public CamPolyline? SourceEntity { get; set; }
        public int Depth { get; set; }
    }
}
