/*
 * Gathers a chain of open polylines from a pool by breadth-first search from a seed, linking
 * polylines whose endpoints lie within a tolerance. Each polyline taken from the queue has its
 * first and last vertices compared with the endpoints of every unused open polyline in the pool.
 * IsEffectivelyClosed decides which polylines count as open. The seed comes first in the result,
 * followed by the others in discovery order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalneDex
{
    internal static class CadSelectionHelper
    {
        /// <summary>
        /// 从 seed 起沿 <b>nearlyConnected</b> 的开放折线扩展：一端点与另一段折线的任一端点距离不超过
        /// <paramref name="linkTolerance"/> 则视为连续（用于相切/微小间隙不共点的情形）。若 seed 已闭合、池为空或池中不含 seed，
        /// 仅返回 seed。
        /// </summary>
        public static List<CamPolyline> GetConnectedOpenPolylines(
            CamPolyline seed,
            IEnumerable<CamPolyline>? pool,
            double linkTolerance)
        {
            var list = new List<CamPolyline>();
            if (seed == null)
                return list;
            if (pool == null)
            {
                list.Add(seed);
                return list;
            }

            // Reuses the pool when it is already a list, since it is scanned once for every
            // polyline taken from the queue.
            var polys = pool as IList<CamPolyline> ?? pool.ToList();
            if (IsEffectivelyClosed(seed) || polys.Count == 0 || !polys.Contains(seed))
            {
                list.Add(seed);
                return list;
            }

            // A negative tolerance becomes zero, so only coinciding endpoints link; squared
            // distances are compared, e.g. tolerance 0.5 gives 0.25.
            double eps = Math.Max(0, linkTolerance);
            double tol2 = eps * eps;
            var queue = new Queue<CamPolyline>();
            var used = new HashSet<CamPolyline>();
            queue.Enqueue(seed);
            // Marking a polyline as used when it is queued stops one that touches several chain
            // members from being added twice.
            used.Add(seed);
            while (queue.Count > 0)
            {
                var cur = queue.Dequeue();
                list.Add(cur);
                // Only the seed can get here with fewer than two vertices, because such polylines
                // are skipped in the pool scan; it is returned alone.
                if (cur.NumberOfVertices < 2)
                    continue;

                var c0 = cur.GetPointAt(0);
                var c1 = cur.GetPointAt(cur.NumberOfVertices - 1);
                foreach (var o in polys)
                {
                    if (ReferenceEquals(o, cur) || used.Contains(o))
                        continue;
                    if (o.NumberOfVertices < 2)
                        continue;
                    if (IsEffectivelyClosed(o))
                        continue;

                    if (AreOpenPolylineEndsNear(c0, c1, o, tol2))
                    {
                        used.Add(o);
                        queue.Enqueue(o);
                    }
                }
            }

            return list;
        }

        internal static bool IsEffectivelyClosed(CamPolyline pl)
        {
            if (!pl.IsClosed)
                return false;
            // A closed polyline with two coinciding points (squared distance at most 1e-10) counts
            // as open.
            if (pl.NumberOfVertices != 2)
                return true;
            var a = pl.GetPointAt(0);
            var b = pl.GetPointAt(1);
            return CamVector2.DistanceSquared(a, b) > 1e-10;
        }

        /// <summary>
        /// 两条开放段在端点上足够接近（不要求共点），用于多段「圆角拼接」链。
        /// </summary>
        private static bool AreOpenPolylineEndsNear(
            CamVector2 c0,
            CamVector2 c1,
            CamPolyline other,
            double tol2)
        {
            var a = other.GetPointAt(0);
            var b = other.GetPointAt(other.NumberOfVertices - 1);
            // Any of the four endpoint pairings is enough, so the direction of either polyline
            // does not matter.
            return CamVector2.DistanceSquared(c0, a) <= tol2
                || CamVector2.DistanceSquared(c0, b) <= tol2
                || CamVector2.DistanceSquared(c1, a) <= tol2
                || CamVector2.DistanceSquared(c1, b) <= tol2;
        }
    }
}
