/*
 * Turns an ordered list of 2D sample points into line and arc primitives, and cuts a closed
 * profile into zones along snapped virtual edges. ClassifyCurvature walks the points greedily,
 * grows a line run and an arc run from each start point, and keeps the arc whenever it covers more
 * than one segment. It then merges neighbouring line groups that stay collinear; FitGroup supplies
 * the least-squares line and circle fits used for these tests. StitchIntersections works on a list
 * of FittedPrim whose line or circle fields come from fits like FitGroup's, moves each shared
 * joint to the intersection of the two neighbours when that is plausible, and then derives a bulge
 * per primitive. Separately, BuildCandidateDestructionZones calls TrySnapVirtualEdgeToProfile and
 * then SplitProfileAtTwoPoints for each virtual edge, keeping the smaller zone.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalneDex
{
    public static partial class GeometryHelper
    {
        /// <summary>
        /// 曲率预处理，将散点分类为直线或圆弧段
        /// </summary>
        private static List<(PrimType Type, List<CamVector2> Pts)> ClassifyCurvature(List<CamVector2> pts, double tol)
        {
            List<(PrimType Type, List<CamVector2> Pts)> result = new List<(PrimType Type, List<CamVector2> Pts)>();
            int N = pts.Count;
            int i = 0;

            // With fewer than two points this loop never runs and an empty list is returned. Each
            // pass starts a group at index i and ends it at a later index that becomes the next i,
            // so consecutive groups share their boundary point.
            while (i < N - 1)
            {
                // lineEnd starts at i+1 because two points always form a line; it grows while
                // every interior point stays within tol of the chord pts[i]..pts[j], and stops at
                // the first j that breaks this.
                int lineEnd = i + 1;
                for (int j = i + 2; j < N; j++)
                {
                    CamVector2 p0 = pts[i];
                    CamVector2 pEnd = pts[j];
                    CamVector2 u = pEnd - p0;
                    // An end point that coincides with pts[i] gives no usable chord; it is skipped
                    // without moving lineEnd, and the next j is tried.
                    if (u.LengthSquared() < 1e-12) continue;

                    bool lineValid = true;
                    for (int k = i + 1; k < j; k++)
                    {
                        if (GetDistanceToSegment(pts[k], p0, pEnd) > tol)
                        {
                            lineValid = false;
                            break;
                        }
                    }
                    if (!lineValid) break;

                    lineEnd = j;
                }

                // The arc run is grown independently of the line run, from the same start i, one
                // end index j at a time, and stops at the first j that fails any test below.
                int arcEnd = i + 1;
                for (int j = i + 2; j < N; j++)
                {
                    if (j - i + 1 < 3) continue;
                    // Once the line test has already covered more than one segment, an arc window
                    // is only tried if its middle points bend consistently to one side; a failing
                    // window uses continue rather than break, so a longer window can still
                    // qualify.
                    if (lineEnd != i + 1 && !HasSingleSidedCurvatureEvidence(pts, i, j, tol))
                        continue;

                    // 防止把相邻且间距差异极大（比如十几倍）的点强行拟合弧线导致切点产生长直线
                    bool spacingOk = true;
                    // Compares each pair of consecutive spacings inside the window. For example,
                    // spacings of 1.0 and 7.0 give a ratio above 6, which ends arc growth at this
                    // i.
                    for (int k = i; k < j - 1; k++)
                    {
                        double d1 = CamVector2.Distance(pts[k], pts[k + 1]);
                        double d2 = CamVector2.Distance(pts[k + 1], pts[k + 2]);
                        if (d1 > d2 * 6.0 || d2 > d1 * 6.0)
                        {
                            spacingOk = false;
                            break;
                        }
                    }
                    if (!spacingOk) break;

                    var group = new List<CamVector2>();
                    for (int k = i; k <= j; k++) group.Add(pts[k]);
                    var prim = FitGroup(group, PrimType.Arc, tol);
                    if (prim == null) break;

                    bool arcValid = true;
                    foreach (var p in group)
                    {
                        // Every point's radial residual |distance to centre − R| must stay within
                        // 1.5·tol of the fitted circle.
                        if (Math.Abs(CamVector2.Distance(p, prim.Center) - prim.R) > tol * 1.5)
                        {
                            arcValid = false;
                            break;
                        }
                    }

                    if (arcValid)
                    {
                        for (int k = i; k < j; k++)
                        {
                            // Sagitta test per chord: with R = 10 and a chord of 4, half = 2 and
                            // sag = 10 − √96 ≈ 0.202, which fails when tol = 0.1 (limit 0.15). A
                            // half chord longer than R cannot lie on the circle and is rejected
                            // outright.
                            double half = CamVector2.Distance(pts[k], pts[k + 1]) / 2.0;
                            if (half > prim.R)
                            {
                                arcValid = false;
                                break;
                            }

                            double sag = prim.R - Math.Sqrt(Math.Max(0.0, prim.R * prim.R - half * half));
                            if (sag > tol * 1.5)
                            {
                                arcValid = false;
                                break;
                            }
                        }
                    }

                    if (arcValid)
                        arcEnd = j;
                    else
                        break;
                }

                // Priority order: an arc covering more than one segment wins even when the line
                // run is longer; then a multi-segment line; otherwise the single segment i..i+1 is
                // emitted as a line so i always advances.
                if (arcEnd > i + 1)
                {
                    var group = new List<CamVector2>();
                    for (int k = i; k <= arcEnd; k++) group.Add(pts[k]);
                    result.Add((PrimType.Arc, group));
                    i = arcEnd;
                }
                else if (lineEnd > i + 1)
                {
                    var group = new List<CamVector2>();
                    for (int k = i; k <= lineEnd; k++) group.Add(pts[k]);
                    result.Add((PrimType.Line, group));
                    i = lineEnd;
                }
                else
                {
                    var group = new List<CamVector2> { pts[i], pts[i + 1] };
                    result.Add((PrimType.Line, group));
                    i++;
                }
            }

            // With fewer than two groups there is no neighbour to merge with.
            if (result.Count < 2) return result;

            // 在交给 FitGroup 拟合之前，先合并彼此共线的相邻线段；
            // 折角处的点到拟合直线的距离超出 tol，不会被合并。
            var smoothed = new List<(PrimType Type, List<CamVector2> Pts)>();
            // Arcs pass through unchanged. A line group absorbs each following line group while
            // one line fit over the combined points keeps every point within tol; idx++ consumes
            // each absorbed group so it is not emitted again.
            for (int idx = 0; idx < result.Count; idx++)
            {
                var cur = result[idx];
                if (cur.Type != PrimType.Line) { smoothed.Add(cur); continue; }
                var groupPts = new List<CamVector2>(cur.Pts);
                while (idx + 1 < result.Count && result[idx + 1].Type == PrimType.Line)
                {
                    var nextPts = result[idx + 1].Pts;
                    var testPts = new List<CamVector2>(groupPts);
                    int startIdx = 0;
                    // The shared boundary point of two adjacent groups is dropped from the second
                    // one, so it does not enter the fit twice.
                    if (testPts.Count > 0 && CamVector2.DistanceSquared(testPts[testPts.Count - 1], nextPts[0]) < 1e-8)
                        startIdx = 1;
                    for (int j = startIdx; j < nextPts.Count; j++) testPts.Add(nextPts[j]);

                    var fitted = FitGroup(testPts, PrimType.Line, tol);
                    bool valid = fitted != null;
                    if (valid)
                    {
                        foreach (var p in testPts)
                        {
                            var ap = p - fitted.LStart;
                            // LDir is a unit vector from FitGroup, so this cross product is the
                            // perpendicular distance of p from the fitted line.
                            if (Math.Abs(ap.X * fitted.LDir.Y - ap.Y * fitted.LDir.X) > tol) { valid = false; break; }
                        }
                    }
                    if (!valid) break;
                    groupPts = testPts;
                    idx++;
                }
                smoothed.Add((PrimType.Line, groupPts));
            }
            return smoothed;
        }

        private static bool HasSingleSidedCurvatureEvidence(List<CamVector2> pts, int start, int end, double tol)
        {
            // The signed offset is the cross product of the chord start→end with start→point,
            // divided by the chord length: positive on the left of the chord, negative on the
            // right. A degenerate chord gives no evidence.
            CamVector2 baseDir = pts[end] - pts[start];
            double baseLength = baseDir.Length();
            if (baseLength < 1e-9)
                return false;

            // 至少需要 3 个明显偏离弦线的中间点，且其中至少 80% 位于弦线同一侧；
            // 偏移不超过 tol*0.05 的点视为噪声，不参与判断。
            double offsetThreshold = Math.Max(tol * 0.05, 1e-6);
            int accepted = 0;
            int positive = 0;
            int negative = 0;
            for (int i = start + 1; i < end; i++)
            {
                CamVector2 v = pts[i] - pts[start];
                double signedOffset = (baseDir.X * v.Y - baseDir.Y * v.X) / baseLength;
                if (Math.Abs(signedOffset) <= offsetThreshold)
                    continue;

                accepted++;
                if (signedOffset > 0)
                    positive++;
                else
                    negative++;
            }

            if (accepted < 3)
                return false;

            // dominant·5 ≥ accepted·4 is the integer form of the 80% rule. With 5 accepted
            // offsets, 4 on one side gives 20 ≥ 20 and passes, while 3 gives 15 < 20 and fails.
            int dominant = Math.Max(positive, negative);
            return dominant * 5 >= accepted * 4;
        }

        /// <summary>
        /// 最小二乘几何基元对应拟合
        /// </summary>
        private static FittedPrim FitGroup(List<CamVector2> pts, PrimType type, double tol)
        {
            // The line fit is total least squares. S is the centroid, and theta = atan2(2·Suv, Suu
            // − Svv)/2 is the direction of greatest spread. For (0,0), (1,1), (2,2): S = (1,1) and
            // Suu = Suv = Svv = 2, so theta = atan2(4, 0)/2 = π/4.
            if (type == PrimType.Line)
            {
                CamVector2 S = CamVector2.Zero;
                foreach (var p in pts) S += p;
                S /= pts.Count;

                double Suu = 0, Suv = 0, Svv = 0;
                foreach (var p in pts)
                {
                    double u = p.X - S.X;
                    double v = p.Y - S.Y;
                    Suu += u * u;
                    Suv += u * v;
                    Svv += v * v;
                }

                double theta = Math.Atan2(2.0 * Suv, Suu - Svv) / 2.0;
                CamVector2 n1 = new CamVector2(Math.Cos(theta), Math.Sin(theta));
                CamVector2 u_st1 = pts[pts.Count - 1] - pts[0];
                // The axis found this way has no sign, so it is flipped to point from the first
                // point toward the last. Callers rely on LDir for ordering along the line, and
                // LStart is the centroid, not the first point.
                if (CamVector2.Dot(n1, u_st1) < 0) n1 = -n1;

                return new FittedPrim { Type = PrimType.Line, Pts = pts, LStart = S, LDir = n1 };
            }
            else if (type == PrimType.Arc)
            {
                // The arc fit starts with an algebraic circle fit: the equation x²+y²+A·x+B·y+c =
                // 0 is solved through normal equations built from the coordinate sums below. The
                // centre is then (−A/2, −B/2).
                int n = pts.Count;
                double Su = 0, Sv = 0, Suu = 0, Svv = 0, Suv = 0;
                double Suuu = 0, Suvv = 0, Svvv = 0, Svuu = 0;

                foreach (var pt in pts)
                {
                    double u = pt.X, v = pt.Y;
                    double uu = u * u, vv = v * v;
                    Su += u; Sv += v; Suu += uu; Svv += vv; Suv += u * v;
                    Suuu += u * uu; Suvv += u * vv; Svvv += v * vv; Svuu += v * uu;
                }

                double C = n * Suu - Su * Su;
                double D = n * Suv - Su * Sv;
                double E = n * Suuu + n * Suvv - (Suu + Svv) * Su;
                double F = n * Svv - Sv * Sv;
                double G = n * Svvv + n * Svuu - (Suu + Svv) * Sv;

                // The ±1e-12 terms keep both divisions finite when C·F − D·D is zero, as happens
                // for collinear points; the centre then lands very far away instead of causing a
                // division by zero.
                double den_A = C * F - D * D + 1e-12;
                double A = (G * D - E * F) / den_A;
                double den_B = D * D - C * F - 1e-12;
                double B = (G * C - E * D) / den_B;

                double ca = -A / 2.0, cb = -B / 2.0;
                // r² is recovered as the mean of x²+y², plus A·mean(x), plus B·mean(y), plus the
                // squared centre. It is clamped at zero before the square root so rounding cannot
                // produce NaN.
                double cr1 = (Suu + Svv + A * Su + B * Sv) / n + ca * ca + cb * cb;
                double cr = Math.Sqrt(Math.Max(0, cr1));

                // Up to three Gauss–Newton steps refine (ca, cb, cr) against the geometric
                // residual dist − cr. Each point contributes the Jacobian row (diffX/dist,
                // diffY/dist, −1); h accumulates JᵀJ with 1e-6 added on its diagonal, and S
                // accumulates −Jᵀ·residual.
                for (int iter = 0; iter < 3; iter++)
                {
                    double S0 = 0, S1 = 0, S2 = 0;
                    double h00 = 1e-6, h01 = 0, h02 = 0, h11 = 1e-6, h12 = 0, h22 = 1e-6;

                    foreach (var pt in pts)
                    {
                        double diffX = ca - pt.X;
                        double diffY = cb - pt.Y;
                        double dist = Math.Sqrt(diffX * diffX + diffY * diffY);
                        // A point lying on the current centre has no defined radial direction, so
                        // it is left out of this step.
                        if (dist < 1e-6) continue;

                        double G_param = dist - cr;
                        double a_coeff = diffX / dist;
                        double b_coeff = diffY / dist;
                        double c_coeff = -1.0;

                        h00 += a_coeff * a_coeff;
                        h01 += a_coeff * b_coeff;
                        h02 += a_coeff * c_coeff;
                        h11 += b_coeff * b_coeff;
                        h12 += b_coeff * c_coeff;
                        h22 += c_coeff * c_coeff;

                        S0 -= a_coeff * G_param;
                        S1 -= b_coeff * G_param;
                        S2 -= c_coeff * G_param;
                    }

                    // The 3×3 system is solved through the adjugate of the symmetric matrix h.
                    // When h is near singular the loop stops and keeps the current estimate.
                    double detH = h00 * (h11 * h22 - h12 * h12) - h01 * (h01 * h22 - h12 * h02) + h02 * (h01 * h12 - h11 * h02);
                    if (Math.Abs(detH) < 1e-12) break;

                    double i00 = (h11 * h22 - h12 * h12) / detH;
                    double i01 = (h02 * h12 - h01 * h22) / detH;
                    double i02 = (h01 * h12 - h02 * h11) / detH;
                    double i11 = (h00 * h22 - h02 * h02) / detH;
                    double i12 = (h02 * h01 - h00 * h12) / detH;
                    double i22 = (h00 * h11 - h01 * h01) / detH;

                    double da = i00 * S0 + i01 * S1 + i02 * S2;
                    double db = i01 * S0 + i11 * S1 + i12 * S2;
                    double dr = i02 * S0 + i12 * S1 + i22 * S2;

                    ca += da; cb += db; cr += dr;
                    // Iteration ends early once every step component is below Epsilon.
                    if (Math.Abs(da) < Epsilon && Math.Abs(db) < Epsilon && Math.Abs(dr) < Epsilon)
                        break;
                }

                // The direction is the summed cross product of the radius vector with each forward
                // step: a positive or zero sum marks the arc as counter-clockwise, and a negative
                // sum as clockwise.
                double cross_sum = 0;
                for (int i = 0; i < n - 1; i++)
                {
                    CamVector2 Ca = new CamVector2(ca, cb);
                    CamVector2 r_i = pts[i] - Ca;
                    CamVector2 e_i = pts[i + 1] - pts[i];
                    cross_sum += r_i.X * e_i.Y - r_i.Y * e_i.X;
                }

                bool isCcw = (cross_sum >= 0);
                return new FittedPrim
                {
                    Type = PrimType.Arc,
                    Pts = pts,
                    Center = new CamVector2(ca, cb),
                    R = cr,
                    IsCcw = isCcw
                };
            }

            return null;
        }

        /// <summary>
        /// 缝合与交集指派
        /// </summary>
        private static void StitchIntersections(List<FittedPrim> prims)
        {
            // ActualStart and ActualEnd are first reset to each primitive's raw end points. Pairs
            // are then handled in order, so the ActualStart that pair i−1 gave to prims[i] is the
            // one used when prims[i] acts as curr.
            if (prims.Count == 0) return;

            for (int i = 0; i < prims.Count; i++)
            {
                prims[i].ActualStart = prims[i].Pts[0];
                prims[i].ActualEnd = prims[i].Pts[prims[i].Pts.Count - 1];
            }

            for (int i = 0; i < prims.Count - 1; i++)
            {
                var curr = prims[i];
                var next = prims[i + 1];

                CamVector2 p2 = next.ActualStart;
                CamVector2 I = p2;
                bool intersected = false;

                if (curr.Type == PrimType.Line && next.Type == PrimType.Line)
                {
                    // Line–line joints use the infinite lines through each centroid, so no
                    // distance limit applies here; only the check after this chain of branches
                    // limits them.
                    if (TryIntersectInfiniteLines(curr.LStart, curr.LDir, next.LStart, next.LDir, out CamVector2 res2))
                    {
                        intersected = true;
                        I = res2;
                    }
                }
                else if (curr.Type == PrimType.Line && next.Type == PrimType.Arc)
                {
                    // The raw start p2 is passed in as a hint for choosing between the two
                    // line–circle intersections. The result is only accepted within 5 units of p2.
                    I = IntersectLineCircle(curr.LStart, curr.LDir, next.Center, next.R, p2);
                    if (CamVector2.Distance(I, p2) < 5.0) intersected = true;
                    if (intersected)
                    {
                        // 交点处圆弧切向与直线几乎平行时，沿直线法向重新放置圆心，
                        // 使圆弧在交点处与直线相切。
                        CamVector2 dC = I - next.Center;
                        CamVector2 n = dC.LengthSquared() > 1e-12f ? CamVector2.Normalize(dC) : CamVector2.UnitX;
                        CamVector2 tan = next.IsCcw ? new CamVector2(-n.Y, n.X) : new CamVector2(n.Y, -n.X);
                        
                        // A threshold of 0.99 on |cos| means the tangent is within about 8.1° of
                        // the line. The recentring keeps R and moves Center, which also changes
                        // the sweep and bulge computed later for this arc.
                        if (Math.Abs(CamVector2.Dot(tan, curr.LDir)) > 0.99f)
                        {
                            CamVector2 correctN = next.IsCcw ? new CamVector2(-curr.LDir.Y, curr.LDir.X) : new CamVector2(curr.LDir.Y, -curr.LDir.X);
                            next.Center = I + correctN * (float)next.R;
                        }
                    }
                }
                else if (curr.Type == PrimType.Arc && next.Type == PrimType.Line)
                {
                    I = IntersectLineCircle(next.LStart, next.LDir, curr.Center, curr.R, p2);
                    if (CamVector2.Distance(I, p2) < 5.0) intersected = true;
                    if (intersected)
                    {
                        // 同理：交点处圆弧切向与下一条直线几乎平行时，重新放置当前圆弧的圆心。
                        CamVector2 dC = I - curr.Center;
                        CamVector2 n = dC.LengthSquared() > 1e-12f ? CamVector2.Normalize(dC) : CamVector2.UnitX;
                        CamVector2 tan = curr.IsCcw ? new CamVector2(-n.Y, n.X) : new CamVector2(n.Y, -n.X);
                        
                        if (Math.Abs(CamVector2.Dot(tan, next.LDir)) > 0.99f)
                        {
                            CamVector2 correctN = curr.IsCcw ? new CamVector2(-next.LDir.Y, next.LDir.X) : new CamVector2(next.LDir.Y, -next.LDir.X);
                            curr.Center = I + correctN * (float)curr.R;
                        }
                    }
                }
                else if (curr.Type == PrimType.Arc && next.Type == PrimType.Arc)
                {
                    // Arc–arc joints use a circle–circle intersection with the same 5-unit
                    // acceptance and no recentring.
                    I = IntersectCircleCircle(curr.Center, curr.R, next.Center, next.R, p2);
                    if (CamVector2.Distance(I, p2) < 5.0) intersected = true;
                }

                // For line–line joints the 10-unit limit is the only distance bound; in the other
                // cases the earlier 5-unit test is already stricter.
                if (intersected && CamVector2.Distance(I, p2) < 10.0)
                {
                    bool isNewPointInvalid = false;

                    if (curr.Type == PrimType.Arc)
                    {
                        double a_start = Math.Atan2(curr.ActualStart.Y - curr.Center.Y, curr.ActualStart.X - curr.Center.X);
                        double a_end = Math.Atan2(curr.Pts[curr.Pts.Count - 1].Y - curr.Center.Y, curr.Pts[curr.Pts.Count - 1].X - curr.Center.X);
                        double a_new = Math.Atan2(I.Y - curr.Center.Y, I.X - curr.Center.X);

                        double sweep_orig = a_end - a_start;
                        if (curr.IsCcw) { while (sweep_orig <= 0) sweep_orig += 2.0 * Math.PI; while (sweep_orig > 2.0 * Math.PI) sweep_orig -= 2.0 * Math.PI; }
                        else { while (sweep_orig >= 0) sweep_orig -= 2.0 * Math.PI; while (sweep_orig < -2.0 * Math.PI) sweep_orig += 2.0 * Math.PI; }

                        double sweep_new = a_new - a_start;
                        if (curr.IsCcw) { while (sweep_new <= 0) sweep_new += 2.0 * Math.PI; while (sweep_new > 2.0 * Math.PI) sweep_new -= 2.0 * Math.PI; }
                        else { while (sweep_new >= 0) sweep_new -= 2.0 * Math.PI; while (sweep_new < -2.0 * Math.PI) sweep_new += 2.0 * Math.PI; }

                        if (Math.Abs(sweep_new - sweep_orig) > Math.PI / 2.0) isNewPointInvalid = true;
                    }
                    else if (curr.Type == PrimType.Line)
                    {
                        // A line may not end behind its own ActualStart along LDir.
                        if (CamVector2.Dot(I - curr.ActualStart, curr.LDir) < 0) isNewPointInvalid = true;
                    }

                    if (!isNewPointInvalid && next.Type == PrimType.Arc)
                    {
                        double a_next_start = Math.Atan2(next.Pts[0].Y - next.Center.Y, next.Pts[0].X - next.Center.X);
                        double a_next_end = Math.Atan2(next.Pts[next.Pts.Count - 1].Y - next.Center.Y, next.Pts[next.Pts.Count - 1].X - next.Center.X);
                        double a_next_new = Math.Atan2(I.Y - next.Center.Y, I.X - next.Center.X);

                        double sweep_orig = a_next_end - a_next_start;
                        if (next.IsCcw) { while (sweep_orig <= 0) sweep_orig += 2.0 * Math.PI; while (sweep_orig > 2.0 * Math.PI) sweep_orig -= 2.0 * Math.PI; }
                        else { while (sweep_orig >= 0) sweep_orig -= 2.0 * Math.PI; while (sweep_orig < -2.0 * Math.PI) sweep_orig += 2.0 * Math.PI; }

                        double sweep_new = a_next_end - a_next_new;
                        if (next.IsCcw) { while (sweep_new <= 0) sweep_new += 2.0 * Math.PI; while (sweep_new > 2.0 * Math.PI) sweep_new -= 2.0 * Math.PI; }
                        else { while (sweep_new >= 0) sweep_new -= 2.0 * Math.PI; while (sweep_new < -2.0 * Math.PI) sweep_new += 2.0 * Math.PI; }

                        if (Math.Abs(sweep_new - sweep_orig) > Math.PI / 2.0) isNewPointInvalid = true;
                    }
                    else if (!isNewPointInvalid && next.Type == PrimType.Line)
                    {
                        // A following line may not start beyond its last raw point along LDir.
                        if (CamVector2.Dot(next.Pts[next.Pts.Count - 1] - I, next.LDir) < 0) isNewPointInvalid = true;
                    }

                    if (!isNewPointInvalid)
                    {
                        curr.ActualEnd = I;
                        next.ActualStart = I;
                    }
                    else
                    {
                        // On rejection both sides fall back to their raw points. Any centre
                        // already moved by the tangency step above stays moved.
                        curr.ActualEnd = curr.Pts[curr.Pts.Count - 1];
                        next.ActualStart = next.Pts[0];
                    }
                }
                else
                {
                    curr.ActualEnd = curr.Pts[curr.Pts.Count - 1];
                    next.ActualStart = next.Pts[0];
                }
            }

            // Bulge is tan(sweep/4), the usual polyline arc encoding: a CCW quarter turn of π/2
            // gives tan(π/8) ≈ 0.414, a semicircle gives 1, and CW sweeps give negative values.
            // Lines always get 0.
            foreach (var prim in prims)
            {
                if (prim.Type == PrimType.Line)
                {
                    prim.ActualBulge = 0.0;
                }
                else
                {
                    double aStart = Math.Atan2(prim.Pts[0].Y - prim.Center.Y, prim.Pts[0].X - prim.Center.X);
                    double aEndOrig = Math.Atan2(prim.Pts[prim.Pts.Count - 1].Y - prim.Center.Y, prim.Pts[prim.Pts.Count - 1].X - prim.Center.X);
                    double sweepOrig = aEndOrig - aStart;
                    if (prim.IsCcw) { while (sweepOrig <= 0) sweepOrig += 2.0 * Math.PI; while (sweepOrig > 2.0 * Math.PI) sweepOrig -= 2.0 * Math.PI; }
                    else { while (sweepOrig >= 0) sweepOrig -= 2.0 * Math.PI; while (sweepOrig < -2.0 * Math.PI) sweepOrig += 2.0 * Math.PI; }

                    double aStartAct = Math.Atan2(prim.ActualStart.Y - prim.Center.Y, prim.ActualStart.X - prim.Center.X);
                    double aEndAct = Math.Atan2(prim.ActualEnd.Y - prim.Center.Y, prim.ActualEnd.X - prim.Center.X);
                    double sweepAct = aEndAct - aStartAct;
                    if (prim.IsCcw) { while (sweepAct <= 0) sweepAct += 2.0 * Math.PI; while (sweepAct > 2.0 * Math.PI) sweepAct -= 2.0 * Math.PI; }
                    else { while (sweepAct >= 0) sweepAct -= 2.0 * Math.PI; while (sweepAct < -2.0 * Math.PI) sweepAct += 2.0 * Math.PI; }

                    // If the stitched end points change the sweep by more than π, the arc is
                    // written as a straight segment (bulge 0) rather than as a wrapped-around arc.
                    if (Math.Abs(sweepAct - sweepOrig) > Math.PI)
                    {
                        prim.ActualBulge = 0.0;
                    }
                    else
                    {
                        prim.ActualBulge = Math.Tan(sweepAct / 4.0);
                        // |bulge| > 10 corresponds to a sweep of more than 4·atan(10) ≈ 5.88 rad
                        // (about 337°); such near-full circles are also reduced to straight
                        // segments.
                        if (Math.Abs(prim.ActualBulge) > 10.0) prim.ActualBulge = 0.0;
                    }
                }
            }
        }
        
        /// <summary>
        /// All out values are set first, so every false return leaves defined outputs and a reason
        /// text. Each end of the virtual edge must lie within snapTolerance of the profile; for
        /// example, with a tolerance of 0.5 a start point 0.3 away passes. The two snapped points
        /// must also be at least 0.01 apart.
        /// </summary>
        public static bool TrySnapVirtualEdgeToProfile(CamPolyline profile, CamPolyline virtualEdge, double snapTolerance, out CamVector2 snappedStart, out CamVector2 snappedEnd, out double paramStart, out double paramEnd, out string reason)
        {
            snappedStart = snappedEnd = CamVector2.Zero;
            paramStart = paramEnd = 0;
            reason = "";

            if (profile == null || !profile.IsClosed || profile.NumberOfVertices < 3) { reason = "主轮廓无效（需为闭合轮廓且至少3个顶点）"; return false; }
            if (virtualEdge == null || virtualEdge.NumberOfVertices < 2) { reason = "白线无效（需至少2个顶点）"; return false; }

            // 取白线首尾，分别吸附到主轮廓上的最近点
            CamVector2 p1 = virtualEdge.GetPointAt(0);
            CamVector2 p2 = virtualEdge.GetPointAt(virtualEdge.NumberOfVertices - 1);

            snappedStart = GetClosestPointToPolyline(profile, p1, out paramStart);
            double dStart = CamVector2.Distance(p1, snappedStart);
            if (dStart > snapTolerance) { reason = $"白线起点距主轮廓 {dStart:F3}mm，超出容差 {snapTolerance:F3}mm"; return false; }

            snappedEnd = GetClosestPointToPolyline(profile, p2, out paramEnd);
            double dEnd = CamVector2.Distance(p2, snappedEnd);
            if (dEnd > snapTolerance) { reason = $"白线终点距主轮廓 {dEnd:F3}mm，超出容差 {snapTolerance:F3}mm"; return false; }

            // 如果两点重合（太近），认为无法分割
            if (CamVector2.Distance(snappedStart, snappedEnd) < 0.01) { reason = "白线两端吸附到同一位置（间距<0.01mm），无法分割"; return false; }
            return true;
        }

        /// <summary>
        /// The two parameters are ordered so that pStart ≤ pEnd, and the snapped points are swapped
        /// to match. Seg1 covers pStart→pEnd. Seg2 covers pEnd→pStart+N, which wraps past the
        /// closing vertex: with N = 10 and parameters 7.5 and 2.25, Seg1 spans 2.25→7.5 and Seg2
        /// spans 7.5→12.25.
        /// </summary>
        public static void SplitProfileAtTwoPoints(CamPolyline profile, double paramA, double paramB, CamVector2 ptA, CamVector2 ptB, out CamPolyline smallZone, out CamPolyline largeZone, out int virtualEdgeSegIndexSmall, out int virtualEdgeSegIndexLarge)
        {
            double pStart = Math.Min(paramA, paramB);
            double pEnd = Math.Max(paramA, paramB);
            CamVector2 firstPt = paramA <= paramB ? ptA : ptB;
            CamVector2 lastPt = paramA <= paramB ? ptB : ptA;

            CamPolyline pSeg1 = new CamPolyline { IsClosed = false };
            // Seg1: 从第一个切点开始，沿正向走到 pEnd
            pSeg1.AddVertex(firstPt.X, firstPt.Y, 0);
            ExtractPartialPolyline(pSeg1, profile, pStart, pEnd);

            double N = profile.NumberOfVertices;
            CamPolyline pSeg2 = new CamPolyline { IsClosed = false };
            // Seg2: 从最后一个切点开始，从 pEnd 正向走回 firstPt 的参数 + N，保证按正向拆解
            pSeg2.AddVertex(lastPt.X, lastPt.Y, 0);
            ExtractPartialPolyline(pSeg2, profile, pEnd, pStart + N);

            // 闭合构造 Zone A
            CamPolyline zoneA = new CamPolyline { IsClosed = true };
            for (int i = 0; i < pSeg1.NumberOfVertices; i++)
            {
                zoneA.AddVertex(pSeg1.GetPointAt(i).X, pSeg1.GetPointAt(i).Y, pSeg1.GetBulgeAt(i));
            }
            // Zeroing the last bulge makes the closing segment, from the last vertex back to the
            // snapped first point, straight. That segment's index is the last vertex index, which
            // is returned as the virtual-edge segment.
            if (zoneA.NumberOfVertices > 0)
                zoneA.SetBulgeAt(zoneA.NumberOfVertices - 1, 0); // 抹除原来的闭合 bulge

            int idxA = Math.Max(0, zoneA.NumberOfVertices - 1); // 白线在闭合 Zone A 中是最后一段

            // 闭合构造 Zone B
            CamPolyline zoneB = new CamPolyline { IsClosed = true };
            for (int i = 0; i < pSeg2.NumberOfVertices; i++)
            {
                zoneB.AddVertex(pSeg2.GetPointAt(i).X, pSeg2.GetPointAt(i).Y, pSeg2.GetBulgeAt(i));
            }
            if (zoneB.NumberOfVertices > 0)
                zoneB.SetBulgeAt(zoneB.NumberOfVertices - 1, 0); // 抹除原来的闭合 bulge

            int idxB = Math.Max(0, zoneB.NumberOfVertices - 1); // 同理

            double areaA = Math.Abs(CalculateSignedArea(zoneA));
            double areaB = Math.Abs(CalculateSignedArea(zoneB));

            // Zones are compared by absolute area; on equal areas, zone A is reported as the small
            // one.
            if (areaA <= areaB)
            {
                smallZone = zoneA;
                largeZone = zoneB;
                virtualEdgeSegIndexSmall = idxA;
                virtualEdgeSegIndexLarge = idxB;
            }
            else
            {
                smallZone = zoneB;
                largeZone = zoneA;
                virtualEdgeSegIndexSmall = idxB;
                virtualEdgeSegIndexLarge = idxA;
            }
        }

        /// <summary>
        /// Edges that fail to snap are collected with their reason and produce no zone. Index
        /// equals the zone's position in the list, so failed edges leave no gaps in numbering.
        /// </summary>
        public static void BuildCandidateDestructionZones(CamPolyline profile, IReadOnlyList<CamPolyline> virtualEdges, double snapTolerance, out List<DestructionZone> zones, out List<(CamPolyline, string)> failedEdges)
        {
            zones = new List<DestructionZone>();
            failedEdges = new List<(CamPolyline, string)>();
            double profileArea = Math.Abs(CalculateSignedArea(profile));

            for (int i = 0; i < virtualEdges.Count; i++)
            {
                var ve = virtualEdges[i];
                if (!TrySnapVirtualEdgeToProfile(profile, ve, snapTolerance, out var ps, out var pe, out double targetParamA, out double targetParamB, out string failReason))
                {
                    failedEdges.Add((ve, failReason));
                    continue;
                }

                SplitProfileAtTwoPoints(profile, targetParamA, targetParamB, ps, pe, out var z1, out var z2, out int idx1, out int idx2);

                double area1 = Math.Abs(CalculateSignedArea(z1));
                double smallArea = area1; // SplitProfileAtTwoPoints guarantees z1 is smallest

                // The seed is the centre of the small zone's vertex bounding box. Arc bulges are
                // ignored here, and the seed is not guaranteed to fall inside a concave zone.
                var boundsMin = z1.GetPointAt(0);
                var boundsMax = z1.GetPointAt(0);
                for (int j = 1; j < z1.NumberOfVertices; j++)
                {
                    var p = z1.GetPointAt(j);
                    if (p.X < boundsMin.X) boundsMin.X = p.X;
                    if (p.Y < boundsMin.Y) boundsMin.Y = p.Y;
                    if (p.X > boundsMax.X) boundsMax.X = p.X;
                    if (p.Y > boundsMax.Y) boundsMax.Y = p.Y;
                }
                var seed = (boundsMin + boundsMax) / 2.0f;

                zones.Add(new DestructionZone
                {
                    Index = zones.Count,
                    Boundary = z1,
                    VirtualEdgeSegmentIndices = new List<int> { idx1 },
                    SeedPoint = seed,
                    Area = smallArea,
                    StartHole = null
                });
            }
        }

        /// <summary>
        /// Read once when the type is initialised, and true only when the environment variable
        /// equals exactly "1".
        /// </summary>
        private static readonly bool DebugOffsetLineArcEnabled =
            string.Equals(Environment.GetEnvironmentVariable("ARTEMIS_DEBUG_OFFSET_LINE_ARC"), "1", StringComparison.Ordinal);

        /// <summary>
        /// For closed sources the parameter is wrapped into [0, num) and must lie within 1e-6 of a
        /// vertex index. For example, with num = 8, −1 maps to 7, while 9.5 becomes 1.5 and fails.
        /// </summary>
        private static bool TryMapTargetParam(double param, out int srcIdx, ref GeometryFlyoutContext context)
        {
            srcIdx = -1;
            double p = param;
            if (context.source.IsClosed)
            {
                p %= context.num;
                if (p < 0) p += context.num;

                // 闭合轮廓：参数按顶点数取模后，对齐到整数顶点索引
                double rounded = Math.Round(p);
                if (Math.Abs(p - rounded) > 1e-6) return false; // 不在目标索引上
                var iv = (int)rounded;
                // A wrapped value just below num rounds up to num, and this second modulo turns it
                // into vertex 0.
                iv %= context.num;
                if (iv < 0) iv += context.num;
                srcIdx = iv;
                return true;
            }
            else
            {
                // Open sources clamp the parameter to [0, num−1] instead of wrapping, so any
                // parameter past the end maps to the last vertex.
                if (p < 0) p = 0;
                if (p > context.num - 1) p = context.num - 1;
                double rounded = Math.Round(p);
                if (Math.Abs(p - rounded) > 1e-6) return false; // 不在顶点上
                var iv = (int)rounded;
                if (iv < 0 || iv >= context.num) return false;
                srcIdx = iv;
                return true;
            }
        }

        /// <summary>
        /// A negative target index does nothing. Otherwise the target receives the source's join
        /// pair when the parameter lands on a source vertex that has one; if not, both ends of the
        /// pair are set to fallbackPt.
        /// </summary>
        private static void CopyJoinPointForParam(int targetIndex, double param, CamVector2 fallbackPt, ref GeometryFlyoutContext context)
        {
            if (targetIndex < 0) return;
            int srcIdx;
            CamVector2 targetFirst, targetLast;
            if (TryMapTargetParam(param, out srcIdx, ref context) &&
                context.source.TryGetJoinPairAt(srcIdx, out targetFirst, out targetLast))
            {
                context.target.SetJoinPairAt(targetIndex, targetFirst, targetLast);
            }
            else
            {
                context.target.SetJoinPairAt(targetIndex, fallbackPt, fallbackPt);
            }
        }

        internal static string FormatPoint(CamVector2 candidatePoint)
        {
            return $"({candidatePoint.X:F3},{candidatePoint.Y:F3})";
        }

        /// <summary>
        /// A candidate counts as in limit only when its distance from currentOffset lies between
        /// 1e-9 and limit, so a candidate at the same position reports false.
        /// </summary>
        internal static string FormatCandidate(CamVector2 currentOffset, CamVector2 candidatePoint, double limit)
        {
            double candDist = (candidatePoint - currentOffset).Length();
            bool inLimit = candDist >= 1e-9 && candDist <= limit;
            return $"{FormatPoint(candidatePoint)} d={candDist:F4} inLimit={inLimit}";
        }

        internal static void LogTrace(string msg)
        {
        }

        internal static void LogOffsetDiagnostic(string msg)
        {
        }
    }
}
