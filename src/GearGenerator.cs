/*
 * Builds a closed 2D polyline outlining an involute spur gear centred on the origin, from the
 * tooth count, module and pressure angle. CreateInvoluteGear validates the config and derives the
 * pitch, base, tip and root radii. It samples one involute flank, rotates it so the tooth's centre
 * line lies on the +X axis, and mirrors it for the other flank. A tip arc and a root arc join the
 * flanks into one tooth, which is then rotated into every position, dropping points shared by
 * neighbouring teeth. When validation fails, GearProfile stays null and only Message is set.
 */
using System;
using System.Collections.Generic;

namespace CalneDex;

public sealed class GearGeneratorConfig
{
    public int Teeth { get; set; } = 20;
    public double Module { get; set; } = 2.0;
    public double PressureAngleDeg { get; set; } = 20.0;
    /// <summary>
    /// NaN means use the default: the addendum equals Module, and the dedendum equals 1.25 × Module
    /// + Clearance. Clearance has no effect when Dedendum is set explicitly.
    /// </summary>
    public double Addendum { get; set; } = double.NaN;
    public double Dedendum { get; set; } = double.NaN;
    public double Clearance { get; set; } = 0.0;
    /// <summary>
    /// CreateInvoluteGear raises this to at least 4. The flank gets this many segments, which is
    /// one point more.
    /// </summary>
    public int InvoluteSamples { get; set; } = 8;       // 渐开线段采样点数
    /// <summary>
    /// Each tip and root arc uses at least 3 segments; BuildCircle uses max(12, 4 × this).
    /// </summary>
    public int ArcSamples { get; set; } = 6;            // 圆弧段采样点数
}

public sealed class GearGeneratorResult
{
    /// <summary>
    /// Null when validation fails; Message is "OK" on success.
    /// </summary>
    public CamPolyline GearProfile { get; set; }
    public string Message { get; set; } = "";
}

public static class GearGenerator
{
    public static GearGeneratorResult CreateInvoluteGear(GearGeneratorConfig cfg)
    {
        var result = new GearGeneratorResult();

        if (cfg == null)
        {
            result.Message = "齿轮参数不能为空。";
            return result;
        }

        if (cfg.Teeth < 3 || cfg.Module <= 0)
        {
            result.Message = "齿数或模数无效。";
            return result;
        }

        // With the default Module of 2, this gives an addendum of 2 and a dedendum of 2.5.
        double addendum = double.IsNaN(cfg.Addendum) ? cfg.Module : cfg.Addendum;
        double dedendum = double.IsNaN(cfg.Dedendum) ? 1.25 * cfg.Module + cfg.Clearance : cfg.Dedendum;

        if (addendum <= 0 || dedendum <= 0)
        {
            result.Message = "齿顶高系数或齿根高系数无效。";
            return result;
        }

        // 标准齿轮几何量
        double pitchR = cfg.Module * cfg.Teeth / 2.0;
        // Worked example with 20 teeth, Module 2 and 20°: pitchR = 20, baseR ≈ 18.794, outerR =
        // 22, rootR = 17.5.
        double alpha = cfg.PressureAngleDeg * Math.PI / 180.0;
        double baseR = pitchR * Math.Cos(alpha);

        double outerR = pitchR + addendum;
        double rootR = pitchR - dedendum;
        // Keeps the root radius positive when the dedendum reaches or exceeds the pitch radius.
        if (rootR < 0.1) rootR = 0.1;

        // 若基圆大于齿顶圆，退化简易处理
        if (baseR > outerR)
        {
            // 简化退化：直接输出齿根圆
            result.GearProfile = BuildCircle(rootR, cfg.ArcSamples);
            result.Message = "基圆半径大于齿顶圆半径，已回退为圆形。";
            return result;
        }

        // 渐开线参数范围（从基圆展开）
        double tRoot = InvoluteTAtRadius(baseR, Math.Max(rootR, baseR));
        // When the root circle lies inside the base circle (17.5 < 18.794 in the example), the
        // flank starts on the base circle at t = 0. At the pitch circle t equals the tangent of
        // the pressure angle, ≈ 0.364, and at the tip t ≈ 0.609.
        double tPitch = InvoluteTAtRadius(baseR, pitchR);
        double tOuter = InvoluteTAtRadius(baseR, outerR);
        if (tOuter < tPitch) tOuter = tPitch;

        // 右半齿廓（齿根/基圆 -> 外圆）
        var right = SampleInvolute(baseR, tRoot, tOuter, Math.Max(4, cfg.InvoluteSamples));

        // 使分度圆上对应的齿厚中线对齐到角度 0
        // 先求分度圆上该渐开线点角度
        CamVector2 pPitch = InvolutePoint(baseR, tPitch);
        // An involute point's polar angle is t − atan t, about 0.0149 rad at the pitch point in
        // the example.
        double phiPitch = Math.Atan2(pPitch.Y, pPitch.X);
        // 标准齿厚半角 = (pi*m/2)/(2r)
        double halfToothAngle = Math.PI * cfg.Module / 2.0 / (2.0 * pitchR);
        // Turns the flank so its pitch point sits at −halfToothAngle (π/40 ≈ 0.0785 rad for 20
        // teeth), giving a rotation of ≈ −0.0934 rad. The flank then lies below the +X axis and
        // its mirror above it, which centres the tooth on angle 0.
        double deltaRot = -halfToothAngle - phiPitch;

        var rightRot = RotatePoints(right, deltaRot);
        var leftMirror = MirrorX(rightRot);

        // 取半齿齿根与齿顶边界角
        double rRightFirst = Math.Atan2(leftMirror[0].Y, leftMirror[0].X);
        // In the example, the mirrored flank's base end is at ≈ 0.0934 rad and its tip end at ≈
        // 0.031 rad. The root points and the tip arc use these angles with both signs.
        double rTip = Math.Atan2(leftMirror[leftMirror.Count - 1].Y, leftMirror[leftMirror.Count - 1].X);
        CamVector2 rootRight = Polar(rootR, -rRightFirst);
        CamVector2 rootLeft = Polar(rootR, rRightFirst);

        // 一个齿单齿周期角
        double tooth = 2.0 * Math.PI / cfg.Teeth;

        // 生成单齿轮廓
        var toothPts = new List<CamVector2>();

        // 齿根右连接
        toothPts.Add(rootRight);

        // 右侧渐开（基圆->外圆）
        for (int i = 0; i < rightRot.Count; i++)
        {
            if (i == 0)
            {
                // 起点已在齿根圆上时不重复
                if (Math.Abs(rightRot[0].Length() - rootR) >= 0.0001)
                    toothPts.Add(rightRot[i]);
            }
            else
            {
                toothPts.Add(rightRot[i]);
            }
        }

        // 齿顶右到齿顶左
        AppendArc(toothPts, outerR, -rTip, rTip, cfg.ArcSamples);

        // 左侧渐开（外圆->基圆）
        for (int i = leftMirror.Count - 2; i >= 0; i--)
        {
            // The loop starts at Count − 2 because the tip arc's last point already equals the
            // mirrored flank's tip point.
            toothPts.Add(leftMirror[i]);
        }

        // 接齿根左
        if (Math.Abs(leftMirror[0].Length() - rootR) > 0.0001)
            toothPts.Add(rootLeft);

        // 齿槽底圆弧
        AppendArc(toothPts, rootR, rRightFirst, tooth - rRightFirst, cfg.ArcSamples);

        // 全齿复制
        var gear = new CamPolyline { IsClosed = true };
        // Each tooth is the first tooth rotated by i × 2π/Teeth. A tooth's root arc ends on the
        // next tooth's first point, so that point is skipped for every tooth after the first, and
        // the last tooth's final point wraps onto vertex 0 and is dropped. With the defaults a
        // tooth has 31 points, so the gear has 31 + 19 × 30 − 1 = 600 vertices.
        for (int i = 0; i < cfg.Teeth; i++)
        {
            double ang = i * tooth;
            for (int k = 0; k < toothPts.Count; k++)
            {
                // 避免每齿起点与上一齿终点重复
                if (i > 0 && k == 0) continue;

                var p = RotatePoint(toothPts[k], ang);

                // 闭合时避免与首点过近重复
                if (i == cfg.Teeth - 1 && k == toothPts.Count - 1 && gear.NumberOfVertices > 0)
                {
                    var first0 = gear.GetPointAt(0);
                    // A squared distance below 1e-6 means the point lies within 0.001 units of the
                    // first vertex and is treated as the same point.
                    if (CamVector2.DistanceSquared(p, first0) < 1e-6) continue;
                }

                gear.AddVertex(p.X, p.Y, 0.0);
            }
        }

        result.GearProfile = gear;
        result.Message = "OK";
        return result;
    }

    private static CamPolyline BuildCircle(double r, int samples)
    {
        var circle = new CamPolyline { IsClosed = true };
        // With the default ArcSamples of 6 this gives 24 vertices. IsClosed supplies the closing
        // edge, so no vertex is repeated.
        int n = Math.Max(12, samples * 4);
        for (int i = 0; i < n; i++)
        {
            double a = Math.PI * 2.0 * i / n;
            var p = Polar(r, a);
            circle.AddVertex(p.X, p.Y, 0.0);
        }
        return circle;
    }

    private static List<CamVector2> SampleInvolute(double rb, double tMin, double tMax, int samples)
    {
        var pts = new List<CamVector2>();
        for (int i = 0; i <= samples; i++)
        {
            // Points are spaced evenly in the involute parameter, not in radius, and both ends are
            // included, giving samples + 1 points.
            double t = tMin + (tMax - tMin) * i / samples;
            var p = InvolutePoint(rb, t);
            pts.Add(p);
        }
        return pts;
    }

    /// <summary>
    /// The involute is unwound counter-clockwise from (rb, 0). Its radius at parameter t is rb·√(1
    /// + t²), which InvoluteTAtRadius inverts.
    /// </summary>
    private static CamVector2 InvolutePoint(double rb, double t)
    {
        double x = rb * (Math.Cos(t) + t * Math.Sin(t));
        double y = rb * (Math.Sin(t) - t * Math.Cos(t));
        return new CamVector2(x, y);
    }

    private static double InvoluteTAtRadius(double rb, double r)
    {
        // Radii on or inside the base circle map to t = 0, the start of the involute.
        if (r <= rb) return 0;
        return Math.Sqrt((r * r - rb * rb) / (rb * rb));
    }

    private static List<CamVector2> RotatePoints(List<CamVector2> pts, double angle)
    {
        var outp = new List<CamVector2>(pts.Count);
        for (int i = 0; i < pts.Count; i++)
            outp.Add(RotatePoint(pts[i], angle));
        return outp;
    }

    /// <summary>
    /// Reflects across the X axis by negating Y, which turns the flank below the axis into the one
    /// above it.
    /// </summary>
    private static List<CamVector2> MirrorX(List<CamVector2> pts)
    {
        var outp = new List<CamVector2>(pts.Count);
        for (int i = 0; i < pts.Count; i++)
        {
            var p = pts[i];
            outp.Add(new CamVector2(p.X, -p.Y));
        }
        return outp;
    }

    private static CamVector2 RotatePoint(CamVector2 p, double angle)
    {
        double ca = Math.Cos(angle), sa = Math.Sin(angle);
        double x = p.X * ca - p.Y * sa;
        double y = p.X * sa + p.Y * ca;
        return new CamVector2(x, y);
    }

    private static CamVector2 Polar(double r, double a)
    {
        double x = r * Math.Cos(a);
        double y = r * Math.Sin(a);
        return new CamVector2(x, y);
    }

    // 追加圆弧点到点列表（不含起点）
    private static void AppendArc(List<CamVector2> pts, double r, double start, double end, int samples)
    {
        // Spaces n ≥ 3 steps evenly in angle and includes the end point, so consecutive arcs and
        // flanks share endpoints without duplicates. For example, the default root arc spans 2π/20
        // − 2 × 0.0934 ≈ 0.127 rad in 6 steps.
        int n = Math.Max(3, samples);
        double span = end - start;
        for (int i = 1; i <= n; i++) // 从起点后一个开始，避免重复
        {
            double a = start + span * i / n;
            pts.Add(Polar(r, a));
        }
    }
}
