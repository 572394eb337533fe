namespace CalneDex;

/// <summary>
/// 轮廓同步旋转计划器：已生成的刀次按母轮廓锁定旋转相位。
/// A point of a pass turns the rotary axis to RotaryOffset + RotaryScale·s, where s (mm) is the
/// distance along the mother profile to the point nearest it. Every pass of a part therefore turns
/// alike at the same place of the profile (on a closed profile, up to whole rounds of it), and the
/// passes keep their spacing. Plan coordinates are relative to job.Origin.
/// </summary>
public static class CylindricalProfileWrapPlanner
{
    private const int MaxSplitDepth = 10;

    public static bool TryBuildPlan(
        CylindricalProfileWrapJob job,
        out CylindricalProfileWrapPlan plan,
        out string error)
    {
        plan = new CylindricalProfileWrapPlan();
        if (!ValidateJob(job, out error))
        {
            return false;
        }

        var toolpaths = new List<CylindricalProfileWrapToolpath>();
        var segments = new List<CylindricalProfileWrapSegment>();
        // The last profile distance of each part, so the next pass goes on from it instead of
        // jumping a whole turn of a closed profile back.
        var lastDistanceByPart = new Dictionary<int, double>();
        double maxLoss = 0;
        foreach (var pass in job.Passes)
        {
            var source = pass.SourceProfile;
            double profileLength = source.Length;
            double Distance(CamVector2 point, double? near)
            {
                GeometryHelper.GetClosestPointToPolyline(source, point, out double param);
                double distance = source.GetDistAtParam(param);
                // On a closed profile any whole number of turns away is the same place; the one
                // nearest the previous point keeps the rotary angle continuous.
                if (source.IsClosed && near.HasValue && profileLength > 1e-9)
                {
                    distance += Math.Round((near.Value - distance) / profileLength) * profileLength;
                }
                return distance;
            }
            double Rotary(double distance) => job.RotaryOffset + job.RotaryScale * distance;

            var passSegments = new List<CylindricalProfileWrapSegment>();
            void AddSegment(CamVector2 start, double startDistance, CamVector2 end, double endDistance, double bulge, int depth)
            {
                CamVector2 mid;
                if (Math.Abs(bulge) <= 1e-6)
                {
                    mid = (start + end) / 2.0;
                }
                else
                {
                    var arc = GeometryHelper.GetArcParams(start, end, bulge);
                    double angle = arc.StartAngle + arc.SweepAngle / 2;
                    mid = arc.Center + new CamVector2(arc.Radius * Math.Cos(angle), arc.Radius * Math.Sin(angle));
                }
                // The controller turns the rotary axis evenly along the segment; the locked angle
                // at the middle may differ. The difference, as travel on the outer surface, is the
                // spacing the passes may lose there.
                double interpolated = (startDistance + endDistance) / 2;
                double midDistance = Distance(mid, interpolated);
                double loss = job.OuterDiameter / 2 * Math.Abs(job.RotaryScale * (midDistance - interpolated)) * Math.PI / 180.0;
                if (loss > job.MaxSpacingError && depth < MaxSplitDepth)
                {
                    // Each half of an arc keeps the centre: bulge tan(θ/4) becomes tan(θ/8).
                    double halfBulge = Math.Tan(Math.Atan(bulge) / 2);
                    AddSegment(start, startDistance, mid, midDistance, halfBulge, depth + 1);
                    AddSegment(mid, midDistance, end, endDistance, halfBulge, depth + 1);
                    return;
                }
                maxLoss = Math.Max(maxLoss, loss);
                passSegments.Add(new CylindricalProfileWrapSegment
                {
                    ProfileIndex = pass.PartIndex,
                    SegmentIndex = passSegments.Count,
                    Start = start - job.Origin,
                    End = end - job.Origin,
                    Bulge = bulge,
                    RotaryStart = Rotary(startDistance),
                    RotaryEnd = Rotary(endDistance)
                });
            }

            var path = pass.Path;
            // A pass that keeps the wire from the one before starts on its own path.
            var current = pass.ThreadWireBefore ? pass.ThreadingPoint : path.GetPointAt(0);
            var start = current;
            double currentDistance = Distance(current, lastDistanceByPart.TryGetValue(pass.PartIndex, out var last) ? last : null);
            double startRotary = Rotary(currentDistance);
            int segmentCount = path.IsClosed ? path.NumberOfVertices : path.NumberOfVertices - 1;
            for (int i = -1; i < segmentCount; i++)
            {
                // Index -1 is the lead from the threading point when the path starts elsewhere.
                var end = path.GetPointAt(i + 1);
                double bulge = i < 0 ? 0 : path.GetBulgeAt(i);
                if (CamVector2.Distance(current, end) <= 1e-6)
                {
                    continue;
                }
                double endDistance = Distance(end, currentDistance);
                AddSegment(current, currentDistance, end, endDistance, bulge, 0);
                current = end;
                currentDistance = endDistance;
            }
            lastDistanceByPart[pass.PartIndex] = currentDistance;

            toolpaths.Add(new CylindricalProfileWrapToolpath
            {
                ProfileIndex = pass.PartIndex,
                PassIndex = pass.PassIndex,
                Start = start - job.Origin,
                StartRotary = startRotary,
                Segments = passSegments,
                ThreadWireBefore = pass.ThreadWireBefore,
                CutWireAfter = pass.CutWireAfter,
                CutStartCode = pass.CutStartCode ?? job.CutStartCode
            });
            segments.AddRange(passSegments);
        }

        plan = new CylindricalProfileWrapPlan
        {
            Summary = BuildSummary(job, toolpaths, segments, maxLoss),
            Toolpaths = toolpaths,
            Segments = segments
        };
        return true;
    }

    private static bool ValidateJob(CylindricalProfileWrapJob job, out string error)
    {
        error = string.Empty;
        if (job == null)
        {
            error = "轮廓同步旋转任务不能为空。";
            return false;
        }
        if (!double.IsFinite(job.OuterDiameter) || job.OuterDiameter <= 0)
        {
            error = "外径必须大于 0。";
            return false;
        }
        if (!double.IsFinite(job.RotaryScale) || Math.Abs(job.RotaryScale) <= 1e-12)
        {
            error = "W角度比例必须是有限的非零值。";
            return false;
        }
        if (!double.IsFinite(job.RotaryOffset))
        {
            error = "W起始角度必须是有限值。";
            return false;
        }
        if (!double.IsFinite(job.MaxSpacingError) || job.MaxSpacingError <= 0)
        {
            error = "三维间距误差必须大于 0。";
            return false;
        }
        if (string.IsNullOrWhiteSpace(job.RotaryAxisAddress))
        {
            error = "必须设置旋转轴地址。";
            return false;
        }
        if (job.Passes.Count == 0)
        {
            error = "没有可同步旋转的刀次。";
            return false;
        }
        for (int i = 0; i < job.Passes.Count; i++)
        {
            if (job.Passes[i].Path.NumberOfVertices < 2 || job.Passes[i].SourceProfile.NumberOfVertices < 2)
            {
                error = $"刀次 {i + 1} 缺少有效轨迹或母轮廓。";
                return false;
            }
        }
        return true;
    }

    private static CylindricalProfileWrapSummary BuildSummary(
        CylindricalProfileWrapJob job,
        List<CylindricalProfileWrapToolpath> toolpaths,
        List<CylindricalProfileWrapSegment> segments,
        double maxLoss)
    {
        // Extents are taken over vertices; an arc bulging past its ends is not counted.
        var profilePoints = job.Passes
            .Select(pass => pass.SourceProfile)
            .Distinct()
            .SelectMany(profile => Enumerable.Range(0, profile.NumberOfVertices).Select(i => profile.GetPointAt(i) - job.Origin))
            .ToList();
        var pathPoints = toolpaths.Select(toolpath => toolpath.Start)
            .Concat(segments.Select(segment => segment.End))
            .ToList();
        var rotaries = toolpaths.Select(toolpath => toolpath.StartRotary)
            .Concat(segments.Select(segment => segment.RotaryEnd))
            .ToList();

        // Neighbouring passes of a part lie apart by the difference of their offsets.
        double maxPassSpacing = job.Passes
            .GroupBy(pass => pass.PartIndex)
            .Select(group => group.OrderBy(pass => pass.PassIndex).Select(pass => pass.Offset).ToList())
            .SelectMany(offsets => offsets.Zip(offsets.Skip(1), (a, b) => Math.Abs(a - b)))
            .DefaultIfEmpty(0)
            .Max();

        return new CylindricalProfileWrapSummary
        {
            ProfileCount = job.Passes.Select(pass => pass.PartIndex).Distinct().Count(),
            ToolpathCount = toolpaths.Count,
            SegmentCount = segments.Count,
            MinX = profilePoints.Min(point => point.X),
            MaxX = profilePoints.Max(point => point.X),
            MinY = profilePoints.Min(point => point.Y),
            MaxY = profilePoints.Max(point => point.Y),
            MinPathX = pathPoints.Min(point => point.X),
            MaxPathX = pathPoints.Max(point => point.X),
            MinPathY = pathPoints.Min(point => point.Y),
            MaxPathY = pathPoints.Max(point => point.Y),
            MinRotary = rotaries.Min(),
            MaxRotary = rotaries.Max(),
            MaxPassSpacing = maxPassSpacing,
            MaxEstimatedSpacingLoss = maxLoss,
            // A single pass per part has no spacing to lose.
            SpacingRetention = maxPassSpacing > 1e-9 ? Math.Clamp(1 - maxLoss / maxPassSpacing, 0, 1) : 1
        };
    }
}
