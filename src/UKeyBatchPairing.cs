/*
 * Pairs polylines into bottom/top couples by checking how closely one polyline's centroid, shifted
 * by a given offset, lands on another's centroid. It scores every ordered pair within tolerance,
 * then greedily accepts the lowest scores whose members are both still free. When the offset is
 * near zero, centroids cannot tell bottom from top, so template shape mismatch is added to the
 * score and both templates become required. Polylines left without a partner are returned through
 * the out list.
 */
using System.Collections.Generic;
using System.Linq;

namespace CalneDex;

internal static class UKeyBatchPairing
{
    internal sealed class Pair
    {
        public required CamPolyline Bottom { get; init; }
        public required CamPolyline Top { get; init; }
        public double Score { get; init; }
    }

    internal static List<Pair> PairByTemplateOffset(
        IReadOnlyList<CamPolyline> candidates,
        CamVector2 bottomToTop,
        out List<CamPolyline> unpaired,
        double? maxScoreOverride = null,
        CamPolyline? templateBottom = null,
        CamPolyline? templateTop = null)
    {
        // Removing nulls and duplicates first means each polyline is scored once and can join at
        // most one pair, and it keeps ToDictionary below from meeting a repeated key.
        var ordered = candidates
            .Where(static entity => entity != null)
            .Distinct()
            .ToList();

        unpaired = new List<CamPolyline>(ordered);
        double distance = bottomToTop.Length();
        bool useShapeMatch = distance <= 1e-6;
        if (ordered.Count < 2 || (useShapeMatch && (templateBottom == null || templateTop == null)))
        {
            return new List<Pair>();
        }

        // The default tolerance grows with the offset length but never drops below 5. An offset of
        // 40 gives 14, and an offset of 10 gives 5.
        double maxScore = maxScoreOverride ?? System.Math.Max(5.0, distance * 0.35);
        var centroids = ordered.ToDictionary(static entity => entity, entity => GeometryHelper.GetCentroid(entity));
        var possible = new List<Pair>();

        foreach (CamPolyline bottom in ordered)
        {
            CamVector2 expectedTop = centroids[bottom] + bottomToTop;
            foreach (CamPolyline top in ordered)
            {
                if (ReferenceEquals(bottom, top))
                {
                    continue;
                }

                double score = CamVector2.Distance(expectedTop, centroids[top]);
                if (score <= maxScore)
                {
                    if (useShapeMatch)
                    {
                        score += GetShapeMismatch(bottom, templateBottom!) + GetShapeMismatch(top, templateTop!);
                    }

                    possible.Add(new Pair { Bottom = bottom, Top = top, Score = score });
                }
            }
        }

        // Sorting by ascending score makes the greedy pass below take the closest matches first.
        possible.Sort((a, b) => a.Score.CompareTo(b.Score));

        var used = new HashSet<CamPolyline>();
        var pairs = new List<Pair>();
        foreach (Pair candidate in possible)
        {
            if (used.Contains(candidate.Bottom) || used.Contains(candidate.Top))
            {
                continue;
            }

            used.Add(candidate.Bottom);
            used.Add(candidate.Top);
            pairs.Add(candidate);
        }

        unpaired.RemoveAll(used.Contains);
        return pairs;
    }

    private static double GetShapeMismatch(CamPolyline candidate, CamPolyline template)
    {
        // Sums two relative errors. A candidate 10% longer than the template and 20% off in area
        // scores 0.3. The 1e-6 floor stops a zero-length or zero-area template from dividing by
        // zero.
        double lengthError = System.Math.Abs(candidate.Length - template.Length) / System.Math.Max(template.Length, 1e-6);
        double templateArea = System.Math.Abs(template.Area);
        double areaError = System.Math.Abs(System.Math.Abs(candidate.Area) - templateArea) / System.Math.Max(templateArea, 1e-6);
        return lengthError + areaError;
    }
}
