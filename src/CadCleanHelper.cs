/*
 * Cleans up polylines imported from CAD drawings for cutting paths. It merges near-coincident
 * vertices, peels short out-and-back spikes, drops duplicate entities and removes fragments that
 * lie on longer geometry. It also trims dangling stubs, heals small gaps between open ends, and
 * detects lead lines drawn in from threading holes. CleanDegenerateImportGeometryCore is the main
 * path: each polyline goes through TryCleanDegeneratePolyline, is deduplicated by the
 * direction-independent key from BuildImportSignature, and then passes through the two coverage
 * passes, the first of which uses ExecuteOverkill as its overlap test. The IList passes edit the
 * caller's list and polylines in place and return counts. Each of them skips auxiliary entities
 * and those carrying a pre-drawn lead, threading hole or cut-in point as candidates. The list
 * returned by ExtractPreDrawnLeads has the shape MapPreDrawnLeadsToContours expects for its leads.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows;

namespace CalneDex
{
	/// <summary>
	/// Holds no mutable state of its own; results flow only through arguments, return values and
	/// the polylines passed in.
	/// </summary>
	public static class CadCleanHelper
	{
		/// <summary>
		/// Counters reported by the degenerate-geometry cleanup. RemovedEntities adds up entities
		/// that collapsed during cleaning, duplicates by signature, and fragments dropped by the
		/// two coverage passes.
		/// </summary>
		public readonly struct ImportCleanupStats
		{
			public ImportCleanupStats(int removedVertices, int removedEntities, int removedBarbs)
			{
				RemovedVertices = removedVertices;
				RemovedEntities = removedEntities;
				RemovedBarbs = removedBarbs;
			}

			public int RemovedVertices { get; }

			public int RemovedEntities { get; }

			public int RemovedBarbs { get; }

			/// <summary>
			/// True as soon as any counter is positive; the core only ever increments or adds
			/// counts to them.
			/// </summary>
			public bool HasChanges => RemovedVertices > 0 || RemovedEntities > 0 || RemovedBarbs > 0;
		}

		/// <summary>
		/// Default distance under which consecutive vertices are merged and a closed polyline's
		/// repeated closing vertex is dropped; it is also the tolerance for spike ends meeting
		/// again.
		/// </summary>
		private const double ImportDegenerateTolerance = 0.005;
		/// <summary>
		/// Upper bound on the signature grid: the core uses the smaller of this and the cleaning
		/// tolerance, so with the 0.005 default, coordinates are quantised to 0.0001 steps.
		/// </summary>
		private const double ImportEntitySignatureTolerance = 0.0001;
		/// <summary>
		/// Default maximum leg length of a spike that TryCleanDegeneratePolyline peels off.
		/// </summary>
		private const double ImportBarbLength = 0.2;

        /// <summary>
        /// Public entry point; the fit-covered fragment pass always runs with a fixed 0.001 overlap
        /// tolerance here.
        /// </summary>
        public static List<CamPolyline> CleanDegenerateImportGeometry(IEnumerable<CamPolyline> input, out ImportCleanupStats stats, double tolerance = ImportDegenerateTolerance, double maxBarbLength = ImportBarbLength)
        {
            return CleanDegenerateImportGeometryCore(input, out stats, tolerance, maxBarbLength, 0.001);
        }

        /// <summary>
        /// Import entry point with default cleaning tolerances, where only the fit-covered pass
        /// takes the caller's tolerance.
        /// </summary>
        internal static List<CamPolyline> CleanDegenerateImportGeometryForImport(
            IEnumerable<CamPolyline> input,
            out ImportCleanupStats stats,
            double fitTolerance)
        {
            return CleanDegenerateImportGeometryCore(input, out stats, ImportDegenerateTolerance, ImportBarbLength, fitTolerance);
        }

        /// <summary>
        /// Builds a new list of cleaned copies; the input polylines themselves are not modified.
        /// The order matters: entities are cleaned before they are hashed, so two inputs that
        /// differ only by a doubled vertex or a spike produce the same signature. The coverage
        /// passes then run on the deduplicated survivors.
        /// </summary>
        private static List<CamPolyline> CleanDegenerateImportGeometryCore(
            IEnumerable<CamPolyline> input,
            out ImportCleanupStats stats,
            double tolerance,
            double maxBarbLength,
            double overlapTolerance)
        {
			var cleanedEntities = new List<CamPolyline>();
			int removedVertices = 0;
			int removedEntities = 0;
			int removedBarbs = 0;
			// Signatures are exact text keys, so an ordinal comparer is used.
			var signatures = new HashSet<string>(StringComparer.Ordinal);

			// A null input yields an empty list with all counters zero; null entries are skipped
			// silently and are not counted as removed.
			foreach (var source in input ?? Enumerable.Empty<CamPolyline>())
			{
				if (source == null)
					continue;

				// A polyline that collapses below a usable vertex count is counted as a removed
				// entity, not as removed vertices.
				if (!TryCleanDegeneratePolyline(source, tolerance, maxBarbLength, out var cleaned, out var droppedVertices, out var droppedBarbs))
				{
					removedEntities++;
					continue;
				}

				removedVertices += droppedVertices;
				removedBarbs += droppedBarbs;

				// Example with the default tolerance: 1.00004 and 1.00001 divided by 0.0001 give
				// 10000.4 and 10000.1, which both round to 10000, so the two points share a key.
				// 1.00005 gives 10000.5, which rounds away from zero to 10001.
				string signature = BuildImportSignature(cleaned, Math.Min(tolerance, ImportEntitySignatureTolerance));
				// The first entity with a given key is kept; any later one with the same key,
				// drawn in either direction or, for closed shapes, from any start vertex, is
				// counted as removed.
				if (!signatures.Add(signature))
				{
					removedEntities++;
					continue;
				}

				cleanedEntities.Add(cleaned);
			}

			// This pass always uses 0.001, whatever tolerance the caller chose, and it runs before
			// the fit pass, so the fit pass sees the already shortened list.
			removedEntities += RemoveFullyCoveredSingleSegmentImportEntities(cleanedEntities, 0.001);

            removedEntities += RemoveFitCoveredImportFragments(cleanedEntities, overlapTolerance);

			stats = new ImportCleanupStats(removedVertices, removedEntities, removedBarbs);
			return cleanedEntities;
		}

        /// <summary>
        /// Removes an open two-vertex entity that lies on a longer line or arc segment of
        /// another entity, when an overkill pass of that segment and the entity leaves no
        /// more length than the segment itself.
        /// </summary>
        internal static int RemoveFullyCoveredSingleSegmentImportEntities(
            IList<CamPolyline> entities,
            double overlapTolerance = 0.001)
        {
            // With fewer than two entities, no entity can cover another.
            if (entities == null || entities.Count < 2)
                return 0;

            // The floor of 1e-9 keeps the tolerance and its square strictly positive even for zero
            // or negative input.
            double tolerance = Math.Max(1e-9, overlapTolerance);
            double toleranceSq = tolerance * tolerance;
            var removals = new List<CamPolyline>();
            // Only open, unprotected two-vertex entities are candidates. Removals are collected
            // and applied after every scan, so a candidate already marked can still act as the
            // covering target for a shorter one.
            var candidates = entities
                .Where(entity =>
                    entity != null &&
                    !entity.IsClosed &&
                    !entity.IsAuxiliaryGraphic &&
                    !entity.HasPreDrawnLead &&
                    !entity.ExplicitThreadingHole.HasValue &&
                    !entity.ExplicitCutInPoint.HasValue &&
                    entity.NumberOfVertices == 2)
                .ToList();

            foreach (var candidate in candidates)
            {
                double candidateLength = candidate.Length;
                // The bulge stored at vertex 0 describes the candidate's only span, and a
                // magnitude above 1e-6 makes it an arc.
                double candidateBulge = candidate.GetBulgeAt(0);
                bool candidateHasArc = Math.Abs(candidateBulge) > 1e-6;
                var candidateParams = candidateHasArc
                    ? GeometryHelper.GetArcParams(candidate.GetPointAt(0), candidate.GetPointAt(1), candidateBulge)
                    : default;

                // Targets may be closed or carry lead data; only auxiliary graphics and entities
                // with fewer than two vertices are skipped.
                foreach (var target in entities)
                {
                    if (target == candidate || target == null || target.IsAuxiliaryGraphic || target.NumberOfVertices < 2)
                        continue;

                    // A closed target has one extra span from its last vertex back to the first,
                    // which is why the next index wraps with the modulo.
                    int spanCount = target.IsClosed ? target.NumberOfVertices : target.NumberOfVertices - 1;
                    for (int segmentIndex = 0; segmentIndex < spanCount; segmentIndex++)
                    {
                        int nextIndex = (segmentIndex + 1) % target.NumberOfVertices;
                        var targetStart = target.GetPointAt(segmentIndex);
                        var targetEnd = target.GetPointAt(nextIndex);
                        double targetBulge = target.GetBulgeAt(segmentIndex);
                        // Only like with like is compared: a line against a straight span, or an
                        // arc against an arc span.
                        if (Math.Abs(targetBulge) > 1e-6 != candidateHasArc)
                            continue;
                        // The target span must be longer than the candidate by more than the
                        // tolerance. For example, a 2.0 candidate with tolerance 0.001 is not
                        // tested against a 2.0005 span.
                        if (GeometryHelper.GetSegmentLength(targetStart, targetEnd, targetBulge) <= candidateLength + tolerance)
                            continue;

                        if (candidateHasArc)
                        {
                            var targetParams = GeometryHelper.GetArcParams(targetStart, targetEnd, targetBulge);
                            // Arcs can only overlap when their circles match, so the centres and
                            // radii must agree within the tolerance.
                            if (CamVector2.DistanceSquared(candidateParams.Center, targetParams.Center) > toleranceSq ||
                                Math.Abs(candidateParams.Radius - targetParams.Radius) > tolerance)
                                continue;
                        }
                        else
                        {
                            var p0 = candidate.GetPointAt(0);
                            var p1 = candidate.GetPointAt(1);
                            // Cheap prefilter: both candidate endpoints must fall inside the
                            // target span's bounding box grown by the tolerance.
                            bool withinBounds =
                                p0.X >= Math.Min(targetStart.X, targetEnd.X) - tolerance &&
                                p0.X <= Math.Max(targetStart.X, targetEnd.X) + tolerance &&
                                p0.Y >= Math.Min(targetStart.Y, targetEnd.Y) - tolerance &&
                                p0.Y <= Math.Max(targetStart.Y, targetEnd.Y) + tolerance &&
                                p1.X >= Math.Min(targetStart.X, targetEnd.X) - tolerance &&
                                p1.X <= Math.Max(targetStart.X, targetEnd.X) + tolerance &&
                                p1.Y >= Math.Min(targetStart.Y, targetEnd.Y) - tolerance &&
                                p1.Y <= Math.Max(targetStart.Y, targetEnd.Y) + tolerance;
                            if (!withinBounds)
                                continue;

                            // The bounding-box test alone does not prove collinearity; the
                            // overkill pass below decides whether the line is really covered.
                        }

                        // One-span copy of the target segment; the trailing vertex gets bulge 0
                        // because an open end has no outgoing span.
                        var carrier = new CamPolyline { IsClosed = false };
                        carrier.AddVertex(targetStart.X, targetStart.Y, targetBulge);
                        carrier.AddVertex(targetEnd.X, targetEnd.Y, 0.0);
                        var carrierAndBridge = new List<CamPolyline> { carrier, candidate };
                        // ExecuteOverkill returns the same list instance when it dropped nothing,
                        // so a new list means the two overlapped. Example: carrier from (0,0) to
                        // (10,0) and candidate from (2,0) to (4,0): the candidate is dropped as
                        // contained, the remaining length is 10, which is within 10.001, so the
                        // candidate is removed.
                        var overkilled = ExecuteOverkill(carrierAndBridge, tolerance);
                        if (!ReferenceEquals(overkilled, carrierAndBridge) &&
                            overkilled.Sum(entity => entity.Length) <= carrier.Length + tolerance)
                        {
                            removals.Add(candidate);
                            break;
                        }
                    }
                    // Once the candidate is marked, scanning further targets would only add it
                    // twice.
                    if (removals.Contains(candidate))
                        break;
                }
            }

            // Applied only after all scanning, so the lists being iterated above never change
            // underneath the loops.
            foreach (var removal in removals)
                entities.Remove(removal);
            return removals.Count;
        }

        /// <summary>
        /// Removes two-vertex fragments lying on a longer segment or arc of another entity,
        /// closes open carriers whose end spans retrace a straight bridge, and returns the
        /// number of removed fragments.
        /// </summary>
        internal static int RemoveFitCoveredImportFragments(IList<CamPolyline> entities, double fitTolerance)
        {
            // Works in four steps. First it closes carriers whose end spans retrace their own last
            // span. Second, straight fragments are absorbed as such a bridge for another carrier.
            // Third, short arcs lying on a longer span are dropped, and fourth, chains of straight
            // fragments lying on a longer arc are dropped. Repairs and removals are only recorded
            // until the end.
            if (entities == null || entities.Count == 0)
                return 0;

            double tolerance = Math.Max(1e-9, fitTolerance);
            double toleranceSq = tolerance * tolerance;
            // A set, so a fragment hit by more than one step is removed and counted once.
            var removals = new HashSet<CamPolyline>();
            // Keyed by the original carrier reference; the closed replacement is swapped into the
            // same list position at the end.
            var repairedCarriers = new Dictionary<CamPolyline, CamPolyline>();

            // Accepts an open carrier of at least four vertices whose first and last spans are
            // straight and both run along the bridge line. The first and last interior vertices
            // must then be the two extreme points of the combined extent. The result is a closed
            // copy over vertices 1 to n-2, so the two overlapping end spans are replaced by one
            // straight closing span.
            bool TryAbsorbArtificialLineTail(CamPolyline carrier, CamPolyline bridge, out CamPolyline absorbed)
            {
                absorbed = null;
                if (carrier.IsClosed || carrier.NumberOfVertices < 4 ||
                    Math.Abs(carrier.GetBulgeAt(0)) > 1e-9 ||
                    Math.Abs(carrier.GetBulgeAt(carrier.NumberOfVertices - 2)) > 1e-9)
                    return false;

                var bridgeStart = bridge.GetPointAt(0);
                var bridgeVector = bridge.GetPointAt(1) - bridgeStart;
                double bridgeLength = bridgeVector.Length();
                // A bridge no longer than the tolerance has no usable direction.
                if (bridgeLength <= tolerance)
                    return false;
                // Unit direction along the bridge, used for both the perpendicular offsets and the
                // positions along it.
                var direction = bridgeVector / (float)bridgeLength;

                // The offset is the 2D cross product with the unit direction, i.e. the
                // perpendicular distance from the bridge line. Example: bridge from (0,0) to
                // (10,0) and span from (-1,0) to (3,0) give offsets 0 and positions -1 to 3. The
                // overlap is min(3,10) - max(-1,0) = 3, which exceeds the tolerance.
                bool TryProjectSpanOntoBridge(CamVector2 spanStart, CamVector2 spanEnd, out double min, out double max)
                {
                    min = 0.0;
                    max = 0.0;
                    double startOffset = Math.Abs((spanStart.X - bridgeStart.X) * direction.Y - (spanStart.Y - bridgeStart.Y) * direction.X);
                    double endOffset = Math.Abs((spanEnd.X - bridgeStart.X) * direction.Y - (spanEnd.Y - bridgeStart.Y) * direction.X);
                    if (startOffset > tolerance || endOffset > tolerance)
                        return false;

                    double startAlong = CamVector2.Dot(spanStart - bridgeStart, direction);
                    double endAlong = CamVector2.Dot(spanEnd - bridgeStart, direction);
                    min = Math.Min(startAlong, endAlong);
                    max = Math.Max(startAlong, endAlong);
                    return Math.Min(max, bridgeLength) - Math.Max(min, 0.0) > tolerance;
                }

                var firstInterior = carrier.GetPointAt(1);
                var lastInterior = carrier.GetPointAt(carrier.NumberOfVertices - 2);
                if (!TryProjectSpanOntoBridge(carrier.GetPointAt(0), firstInterior, out double headMin, out double headMax) ||
                    !TryProjectSpanOntoBridge(lastInterior, carrier.GetPointAt(carrier.NumberOfVertices - 1), out double tailMin, out double tailMax))
                    return false;

                // The combined extent along the bridge covers the bridge itself and both projected
                // end spans.
                double spanMin = Math.Min(0.0, Math.Min(headMin, tailMin));
                double spanMax = Math.Max(bridgeLength, Math.Max(headMax, tailMax));
                double firstInteriorAlong = CamVector2.Dot(firstInterior - bridgeStart, direction);
                double lastInteriorAlong = CamVector2.Dot(lastInterior - bridgeStart, direction);
                // Example: carrier (9,0), (0,0), (0,5), (10,5), (10,0), (7,0), with its own last
                // span (10,0) to (7,0) as bridge, direction (-1,0). The head lies at 1 to 10 and
                // the tail at 0 to 3, so the extent is 0 to 10. The interior ends (0,0) and (10,0)
                // sit at 10 and 0, which matches, so the result is the closed rectangle (0,0),
                // (0,5), (10,5), (10,0).
                if (Math.Abs(Math.Min(firstInteriorAlong, lastInteriorAlong) - spanMin) > tolerance ||
                    Math.Abs(Math.Max(firstInteriorAlong, lastInteriorAlong) - spanMax) > tolerance)
                    return false;

                // The shell copies flags but no vertices, so the kept vertices and their bulges
                // are added explicitly.
                absorbed = ClonePolylineShell(carrier);
                absorbed.IsClosed = true;
                for (int vertexIndex = 1; vertexIndex < carrier.NumberOfVertices - 1; vertexIndex++)
                {
                    var vertex = carrier.GetPointAt(vertexIndex);
                    absorbed.AddVertex(vertex.X, vertex.Y, carrier.GetBulgeAt(vertexIndex));
                }
                // Forces the closing span from the last kept vertex back to the first to be
                // straight, matching the straight bridge it replaces.
                absorbed.SetBulgeAt(absorbed.NumberOfVertices - 1, 0.0);
                // A four-vertex carrier keeps only two vertices and is therefore rejected here.
                return absorbed.NumberOfVertices >= 3;
            }

            // Same candidate rule as the fully covered pass: open, unprotected, exactly two
            // vertices.
            var candidateFragments = entities
                .Where(entity =>
                    entity != null &&
                    !entity.IsClosed &&
                    !entity.IsAuxiliaryGraphic &&
                    !entity.HasPreDrawnLead &&
                    !entity.ExplicitThreadingHole.HasValue &&
                    !entity.ExplicitCutInPoint.HasValue &&
                    entity.NumberOfVertices == 2)
                .ToList();

            // Straight fragments feed both the bridge step and the chain step; arc fragments are
            // handled separately below.
            var lineFragments = candidateFragments
                .Where(candidate => Math.Abs(candidate.GetBulgeAt(0)) <= 1e-9)
                .ToList();

            // An open carrier whose straight first and last spans both run along its own
            // last span is closed over its interior vertices.
            foreach (var carrier in entities.Where(entity =>
                entity != null &&
                !entity.IsClosed &&
                !entity.IsAuxiliaryGraphic &&
                !entity.HasPreDrawnLead &&
                !entity.ExplicitThreadingHole.HasValue &&
                !entity.ExplicitCutInPoint.HasValue &&
                entity.NumberOfVertices >= 4).ToList())
            {
                // A straight two-vertex copy of the carrier's own last span serves as the bridge.
                int terminalIndex = carrier.NumberOfVertices - 2;
                var tail = new CamPolyline { IsClosed = false };
                var tailStart = carrier.GetPointAt(terminalIndex);
                var tailEnd = carrier.GetPointAt(terminalIndex + 1);
                tail.AddVertex(tailStart.X, tailStart.Y, 0.0);
                tail.AddVertex(tailEnd.X, tailEnd.Y, 0.0);

                // Only recorded here; the list itself is not changed until the end of the method.
                if (TryAbsorbArtificialLineTail(carrier, tail, out var absorbedCarrier))
                    repairedCarriers[carrier] = absorbedCarrier;
            }

            // Each straight fragment is tried as the bridge for every other entity. The first
            // success repairs that target and removes the fragment, and targets already repaired
            // are skipped, so each carrier is closed at most once.
            foreach (var shortLine in lineFragments)
            {
                foreach (var target in entities)
                {
                    if (target == shortLine || target == null || target.IsAuxiliaryGraphic || target.HasPreDrawnLead ||
                        target.ExplicitThreadingHole.HasValue || target.ExplicitCutInPoint.HasValue ||
                        target.NumberOfVertices < 2 || repairedCarriers.ContainsKey(target))
                        continue;

                    if (TryAbsorbArtificialLineTail(target, shortLine, out var absorbedTarget))
                    {
                        repairedCarriers[target] = absorbedTarget;
                        removals.Add(shortLine);
                        break;
                    }
                }
            }

            // Short arcs are sampled at their start, end and global parameter 0.5. All three
            // samples must lie within the tolerance of one longer span.
            foreach (var shortArc in candidateFragments.Where(candidate => Math.Abs(candidate.GetBulgeAt(0)) > 1e-9))
            {
                double shortLength = shortArc.Length;
                var shortStart = shortArc.GetPointAt(0);
                var shortMiddle = GeometryHelper.GetPointAtGlobalParam(shortArc, 0.5);
                var shortEnd = shortArc.GetPointAt(1);

                foreach (var target in entities)
                {
                    if (target == shortArc || target == null || target.IsAuxiliaryGraphic || target.HasPreDrawnLead ||
                        target.ExplicitThreadingHole.HasValue || target.ExplicitCutInPoint.HasValue ||
                        target.NumberOfVertices < 2)
                        continue;

                    int spanCount = target.IsClosed ? target.NumberOfVertices : target.NumberOfVertices - 1;
                    for (int segmentIndex = 0; segmentIndex < spanCount; segmentIndex++)
                    {
                        int nextIndex = (segmentIndex + 1) % target.NumberOfVertices;
                        double targetBulge = target.GetBulgeAt(segmentIndex);
                        double targetLength = GeometryHelper.GetSegmentLength(
                            target.GetPointAt(segmentIndex),
                            target.GetPointAt(nextIndex),
                            targetBulge);
                        // The span must be longer than the short arc by more than the tolerance;
                        // the span may be straight or curved.
                        if (targetLength <= shortLength + tolerance)
                            continue;

                        // One-span copy of the target segment, so closest-point queries see only
                        // that span and not the whole target.
                        var carrierArc = new CamPolyline { IsClosed = false };
                        var carrierStart = target.GetPointAt(segmentIndex);
                        var carrierEnd = target.GetPointAt(nextIndex);
                        carrierArc.AddVertex(carrierStart.X, carrierStart.Y, targetBulge);
                        carrierArc.AddVertex(carrierEnd.X, carrierEnd.Y, 0.0);

                        bool withinCarrier =
                            CamVector2.DistanceSquared(shortStart, carrierArc.GetClosestPointTo(shortStart)) <= toleranceSq &&
                            CamVector2.DistanceSquared(shortMiddle, carrierArc.GetClosestPointTo(shortMiddle)) <= toleranceSq &&
                            CamVector2.DistanceSquared(shortEnd, carrierArc.GetClosestPointTo(shortEnd)) <= toleranceSq;
                        if (withinCarrier)
                        {
                            removals.Add(shortArc);
                            break;
                        }
                    }
                    if (removals.Contains(shortArc))
                        break;
                }
            }

            // Line fragments chained end to end are removed together when they all lie
            // on one arc that is longer than the whole chain.
            double exactChainToleranceSq = 1e-5 * 1e-5;
            // True when any of the four endpoint pairings match within 1e-5, so chaining does not
            // depend on the direction each fragment was drawn in.
            bool ConnectsExactly(CamPolyline first, CamPolyline second)
            {
                var firstStart = first.GetPointAt(0);
                var firstEnd = first.GetPointAt(1);
                var secondStart = second.GetPointAt(0);
                var secondEnd = second.GetPointAt(1);
                return CamVector2.DistanceSquared(firstStart, secondStart) <= exactChainToleranceSq ||
                       CamVector2.DistanceSquared(firstStart, secondEnd) <= exactChainToleranceSq ||
                       CamVector2.DistanceSquared(firstEnd, secondStart) <= exactChainToleranceSq ||
                       CamVector2.DistanceSquared(firstEnd, secondEnd) <= exactChainToleranceSq;
            }

            // Straight fragments not yet removed are split into connected groups by breadth-first
            // search. Each fragment leaves the set as soon as it is reached, so it joins exactly
            // one group.
            var remainingFragmentGraph = new HashSet<CamPolyline>(lineFragments.Where(candidate =>
                !removals.Contains(candidate)));
            var groupedFragmentComponents = new List<List<CamPolyline>>();
            while (remainingFragmentGraph.Count > 0)
            {
                // The seed is arbitrary; every fragment reachable through exact end contacts ends
                // up in the same component.
                var seed = remainingFragmentGraph.First();
                remainingFragmentGraph.Remove(seed);
                var component = new List<CamPolyline> { seed };
                var fragmentQueue = new Queue<CamPolyline>();
                fragmentQueue.Enqueue(seed);
                while (fragmentQueue.Count > 0)
                {
                    var current = fragmentQueue.Dequeue();
                    foreach (var neighbour in remainingFragmentGraph
                        .Where(candidate => ConnectsExactly(current, candidate))
                        .ToList())
                    {
                        remainingFragmentGraph.Remove(neighbour);
                        component.Add(neighbour);
                        fragmentQueue.Enqueue(neighbour);
                    }
                }
                groupedFragmentComponents.Add(component);
            }

            // The summed length of the whole chain must be shorter than one arc span by more than
            // the tolerance before that span is tested.
            foreach (var fragmentGroup in groupedFragmentComponents)
            {
                double fragmentGroupLength = fragmentGroup.Sum(segment => segment.Length);
                foreach (var target in entities)
                {
                    // Members of the group never serve as its own target; other entities with no
                    // arc span simply find nothing below.
                    if (target == null || target.IsAuxiliaryGraphic || target.HasPreDrawnLead ||
                        target.ExplicitThreadingHole.HasValue || target.ExplicitCutInPoint.HasValue ||
                        target.NumberOfVertices < 2 || fragmentGroup.Contains(target))
                        continue;

                    int spanCount = target.IsClosed ? target.NumberOfVertices : target.NumberOfVertices - 1;
                    for (int segmentIndex = 0; segmentIndex < spanCount; segmentIndex++)
                    {
                        int nextIndex = (segmentIndex + 1) % target.NumberOfVertices;
                        double targetBulge = target.GetBulgeAt(segmentIndex);
                        // Only arc spans can carry a chain of straight fragments.
                        if (Math.Abs(targetBulge) <= 1e-6)
                            continue;

                        double targetLength = GeometryHelper.GetSegmentLength(
                            target.GetPointAt(segmentIndex),
                            target.GetPointAt(nextIndex),
                            targetBulge);
                        if (targetLength <= fragmentGroupLength + tolerance)
                            continue;

                        var carrierArc = new CamPolyline { IsClosed = false };
                        var carrierStart = target.GetPointAt(segmentIndex);
                        var carrierEnd = target.GetPointAt(nextIndex);
                        carrierArc.AddVertex(carrierStart.X, carrierStart.Y, targetBulge);
                        carrierArc.AddVertex(carrierEnd.X, carrierEnd.Y, 0.0);

                        // Each fragment's ends and chord midpoint must lie within the tolerance of
                        // the arc. This limits the sagitta: on radius 10 with tolerance 0.001,
                        // c²/(8·10) ≤ 0.001 allows chords up to about 0.28, so only finely faceted
                        // arcs qualify.
                        if (fragmentGroup.All(segment =>
                        {
                            var midpoint = (segment.GetPointAt(0) + segment.GetPointAt(1)) * 0.5;
                            return CamVector2.DistanceSquared(segment.GetPointAt(0), carrierArc.GetClosestPointTo(segment.GetPointAt(0))) <= toleranceSq &&
                                   CamVector2.DistanceSquared(midpoint, carrierArc.GetClosestPointTo(midpoint)) <= toleranceSq &&
                                   CamVector2.DistanceSquared(segment.GetPointAt(1), carrierArc.GetClosestPointTo(segment.GetPointAt(1))) <= toleranceSq;
                        }))
                        {
                            removals.UnionWith(fragmentGroup);
                            break;
                        }
                    }
                    // Stops scanning further targets once the whole group is already marked for
                    // removal.
                    if (fragmentGroup.All(removals.Contains))
                        break;
                }
            }

            // Replacements go in before removals; a carrier that is no longer in the list is
            // skipped.
            foreach (var repair in repairedCarriers)
            {
                int index = entities.IndexOf(repair.Key);
                if (index >= 0)
                    entities[index] = repair.Value;
            }

            foreach (var removal in removals)
                entities.Remove(removal);
            // The count covers removed fragments only; closed carriers are replaced and not
            // counted.
            return removals.Count;
        }

        /// <summary>
        /// Removes short straight open fragments that dangle from longer open geometry, and
        /// moves the free end of an ambiguous two-vertex fragment onto the nearest exposed
        /// endpoint of a longer open path that touches it.
        /// </summary>
        internal static int RemoveShortDanglingImportSegments(
            IList<CamPolyline> entities,
            double connectionTolerance,
            double maxBarbLength = 0.2)
        {
            // Fewer than two entities leave nothing for a stub to hang from.
            if (entities == null || entities.Count < 2)
                return 0;

            double tolerance = Math.Max(1e-9, connectionTolerance);
            double tolSq = tolerance * tolerance;
            var removals = new List<CamPolyline>();
            // Endpoint moves are deferred so that later candidates are measured against the
            // unmodified geometry.
            var shortenings = new List<(CamPolyline Entity, int EndpointIndex, CamVector2 NewPoint)>();

            // Iterates over a snapshot, since removals and moves are applied only after the loop.
            foreach (var candidate in entities.ToList())
            {
                // Only open, unprotected candidates shorter than maxBarbLength are considered.
                if (candidate == null || candidate.IsClosed || candidate.IsAuxiliaryGraphic ||
                    candidate.HasPreDrawnLead || candidate.ExplicitThreadingHole.HasValue ||
                    candidate.ExplicitCutInPoint.HasValue || candidate.NumberOfVertices < 2 ||
                    candidate.Length >= maxBarbLength)
                    continue;

                bool candidateIsLinear = true;
                // Every stored bulge, including the last vertex's, must be straight for the
                // candidate to count as linear.
                for (int index = 0; index < candidate.NumberOfVertices; index++)
                {
                    if (Math.Abs(candidate.GetBulgeAt(index)) > 1e-9)
                    {
                        candidateIsLinear = false;
                        break;
                    }
                }
                if (!candidateIsLinear)
                    continue;

                var candidateEndpoints = new[]
                {
                    candidate.GetPointAt(0),
                    candidate.GetPointAt(candidate.NumberOfVertices - 1)
                };
                // For each candidate end, connections counts touches from any entity, while
                // shortConnections counts only touches from entities longer than maxBarbLength.
                var connections = new[] { 0, 0 };
                var shortConnections = new[] { 0, 0 };
                bool touchesProtectedEntity = false;

                foreach (var other in entities)
                {
                    if (other == candidate || other == null || other.IsAuxiliaryGraphic || other.NumberOfVertices < 2)
                        continue;

                    // Touching a closed or lead-bearing entity stops the evaluation, and the
                    // candidate is then neither removed nor moved.
                    bool isProtectedEntity = other.IsClosed || other.HasPreDrawnLead ||
                                             other.ExplicitThreadingHole.HasValue || other.ExplicitCutInPoint.HasValue;
                    var otherStart = other.GetPointAt(0);
                    var otherEnd = other.GetPointAt(other.NumberOfVertices - 1);
                    for (int endpointIndex = 0; endpointIndex < candidateEndpoints.Length; endpointIndex++)
                    {
                        var endpoint = candidateEndpoints[endpointIndex];
                        // The contact is measured against the other entity's whole path, not just
                        // its endpoints.
                        var closest = GeometryHelper.GetClosestPointToPolyline(other, endpoint, out _);
                        if (CamVector2.DistanceSquared(endpoint, closest) > tolSq)
                            continue;

                        if (isProtectedEntity)
                        {
                            touchesProtectedEntity = true;
                            break;
                        }

                        bool startConnects = CamVector2.DistanceSquared(endpoint, otherStart) <= tolSq;
                        bool endConnects = CamVector2.DistanceSquared(endpoint, otherEnd) <= tolSq;
                        // A touch at one of the other entity's ends counts 1, or 2 if both of its
                        // ends are there. A touch in the middle counts 2, because the path
                        // continues on both sides. Example: a stub ending on the interior of a
                        // long line scores 2; one ending at that line's end scores 1.
                        int touches = (startConnects || endConnects) ? (startConnects ? 1 : 0) + (endConnects ? 1 : 0) : 2;
                        connections[endpointIndex] += touches;
                        if (other.Length > maxBarbLength)
                            shortConnections[endpointIndex] += touches;
                    }

                    if (touchesProtectedEntity)
                        break;
                }

                // A leaf is a stub whose one end sits on long geometry with a score of at least 2
                // and whose other end touches nothing. Example: a 0.1 line from the middle of a
                // long line with a free far end is removed.
                bool firstLeaf = shortConnections[0] >= 2 && connections[1] == 0;
                bool secondLeaf = shortConnections[1] >= 2 && connections[0] == 0;
                if (!touchesProtectedEntity && (firstLeaf || secondLeaf))
                {
                    removals.Add(candidate);
                    continue;
                }

                // One end is free and the other touches a single long entity once: pull the
                // free end onto the nearest exposed endpoint of a long open path lying on the
                // candidate.
                int ambiguousEnd = connections[0] == 0 && shortConnections[1] == 1 ? 0 :
                                   connections[1] == 0 && shortConnections[0] == 1 ? 1 : -1;
                // The free end is the one with no contacts while the other end touches long
                // geometry exactly once; only two-vertex candidates are adjusted.
                if (!touchesProtectedEntity && ambiguousEnd >= 0 && candidate.NumberOfVertices == 2)
                {
                    var attachment = candidateEndpoints[ambiguousEnd];
                    CamVector2? nearestReplacement = null;
                    double nearestReplacementDistanceSq = double.MaxValue;
                    // The search covers long open unprotected paths whose endpoint lies on the
                    // candidate away from both candidate ends, and that no third entity touches.
                    // Of these, the endpoint nearest the candidate's free end wins.
                    foreach (var trustedPath in entities)
                    {
                        if (trustedPath == candidate || trustedPath == null || trustedPath.IsClosed ||
                            trustedPath.IsAuxiliaryGraphic || trustedPath.HasPreDrawnLead ||
                            trustedPath.ExplicitThreadingHole.HasValue || trustedPath.ExplicitCutInPoint.HasValue ||
                            trustedPath.NumberOfVertices < 2 || trustedPath.Length <= maxBarbLength)
                            continue;

                        var trustedEndpoints = new[]
                        {
                            trustedPath.GetPointAt(0),
                            trustedPath.GetPointAt(trustedPath.NumberOfVertices - 1)
                        };
                        foreach (var openEndpoint in trustedEndpoints)
                        {
                            var contact = GeometryHelper.GetClosestPointToPolyline(candidate, openEndpoint, out _);
                            // Rejects endpoints off the candidate, endpoints already at a
                            // candidate end, and endpoints that some third entity also reaches.
                            if (CamVector2.DistanceSquared(openEndpoint, contact) > tolSq ||
                                CamVector2.DistanceSquared(openEndpoint, candidateEndpoints[0]) <= tolSq ||
                                CamVector2.DistanceSquared(openEndpoint, candidateEndpoints[1]) <= tolSq ||
                                entities.Any(third => third != candidate && third != trustedPath && third != null &&
                                    !third.IsAuxiliaryGraphic && third.NumberOfVertices >= 2 &&
                                    CamVector2.DistanceSquared(
                                        openEndpoint,
                                        GeometryHelper.GetClosestPointToPolyline(third, openEndpoint, out _)) <= tolSq))
                            {
                                continue;
                            }

                            double distanceSq = CamVector2.DistanceSquared(openEndpoint, attachment);
                            if (distanceSq >= nearestReplacementDistanceSq)
                                continue;
                            nearestReplacementDistanceSq = distanceSq;
                            nearestReplacement = openEndpoint;
                        }
                    }

                    // Recorded as a shortening: the free end later moves onto that endpoint,
                    // cutting off the part beyond it.
                    if (nearestReplacement.HasValue)
                        shortenings.Add((candidate, ambiguousEnd, nearestReplacement.Value));
                }
            }

            // A candidate is either removed or shortened, never both, because removal continues to
            // the next candidate; the returned total counts both kinds.
            foreach (var adjustment in shortenings)
                adjustment.Entity.SetPointAt(adjustment.EndpointIndex, adjustment.NewPoint);

            foreach (var removal in removals)
                entities.Remove(removal);
            return removals.Count + shortenings.Count;
        }

        /// <summary>
        /// Joins pairs of open endpoints of different entities that are each other's unique
        /// nearest endpoint within <paramref name="maxGap"/> by moving both to their midpoint.
        /// Ties and already coincident pairs are left untouched.
        /// </summary>
        internal static int HealUnambiguousOpenEndpointGaps(IList<CamPolyline> entities, double maxGap)
        {
            // A zero or negative maximum gap disables healing.
            if (entities == null || entities.Count < 2 || maxGap <= 0.0)
                return 0;

            // Two records per open, unprotected entity; EndpointIndex is the vertex index to move.
            var endpoints = entities
                .Where(entity => entity != null && !entity.IsClosed && !entity.IsAuxiliaryGraphic &&
                    !entity.HasPreDrawnLead && !entity.ExplicitThreadingHole.HasValue && !entity.ExplicitCutInPoint.HasValue &&
                    entity.NumberOfVertices >= 2)
                .SelectMany(entity => new[]
                {
                    (Entity: entity, EndpointIndex: 0, Point: entity.GetPointAt(0)),
                    (Entity: entity, EndpointIndex: entity.NumberOfVertices - 1, Point: entity.GetPointAt(entity.NumberOfVertices - 1))
                })
                .ToList();
            if (endpoints.Count < 2)
                return 0;

            double maxGapSq = maxGap * maxGap;
            // -1 marks an endpoint that has no unique nearest partner.
            var nearestMutualIndex = Enumerable.Repeat(-1, endpoints.Count).ToArray();
            for (int i = 0; i < endpoints.Count; i++)
            {
                double nearestSq = double.MaxValue;
                int nearestIndex = -1;
                bool tied = false;
                for (int j = 0; j < endpoints.Count; j++)
                {
                    // An entity's own other end is never a partner, so a single entity is not
                    // closed on itself here.
                    if (i == j || ReferenceEquals(endpoints[i].Entity, endpoints[j].Entity))
                        continue;
                    double distanceSq = CamVector2.DistanceSquared(endpoints[i].Point, endpoints[j].Point);
                    if (distanceSq > maxGapSq)
                        continue;
                    // Distances within 1e-12 count as a tie, and a tie leaves the endpoint
                    // unpaired unless a strictly closer one appears later. Example: two partners
                    // both 0.01 away give -1.
                    if (distanceSq < nearestSq - 1e-12)
                    {
                        nearestSq = distanceSq;
                        nearestIndex = j;
                        tied = false;
                    }
                    else if (Math.Abs(distanceSq - nearestSq) <= 1e-12)
                    {
                        tied = true;
                    }
                }
                if (!tied)
                    nearestMutualIndex[i] = nearestIndex;
            }

            var healed = new List<(int First, int Second, CamVector2 Midpoint)>();
            for (int first = 0; first < nearestMutualIndex.Length; first++)
            {
                int second = nearestMutualIndex[first];
                // Requires a mutual pick; second <= first also skips -1 and counts each pair once.
                if (second <= first || nearestMutualIndex[second] != first)
                    continue;
                // Endpoints that already coincide within 1e-8 are left alone.
                if (CamVector2.DistanceSquared(endpoints[first].Point, endpoints[second].Point) <= 1e-16)
                    continue;
                // Example: (0,0) and (0.02,0) both move to (0.01,0).
                var target = (endpoints[first].Point + endpoints[second].Point) * 0.5;
                healed.Add((first, second, target));
            }

            // Mutual nearest pairs are disjoint, so each endpoint moves at most once, and the
            // midpoints were computed from the original positions.
            foreach (var pair in healed)
            {
                var start = endpoints[pair.First];
                var end = endpoints[pair.Second];
                start.Entity.SetPointAt(start.EndpointIndex, pair.Midpoint);
                end.Entity.SetPointAt(end.EndpointIndex, pair.Midpoint);
            }

            return healed.Count;
        }

        /// <summary>
        /// Removes a short open fragment that nearly returns to its own start and whose
        /// every vertex lies on one closed contour.
        /// </summary>
        internal static int RemoveCoveredOpenRetraceFragments(
            IList<CamPolyline> entities,
            double maxLength = 0.5,
            double coverageTolerance = 0.01)
        {
            if (entities == null || entities.Count < 2)
                return 0;

            // Without a closed contour, no fragment can be covered.
            var closedContours = entities
                .Where(entity => entity != null && entity.IsClosed && !entity.IsAuxiliaryGraphic && entity.NumberOfVertices >= 2)
                .ToList();
            if (closedContours.Count == 0)
                return 0;

            double coverageToleranceSq = coverageTolerance * coverageTolerance;
            // A candidate must be open, unprotected, have at least three vertices, be at most
            // maxLength long, and nearly return to its start. Every vertex must also lie within
            // coverageTolerance of a single closed contour.
            var removals = entities
                .Where(candidate => candidate != null && !candidate.IsClosed && !candidate.IsAuxiliaryGraphic &&
                    !candidate.HasPreDrawnLead && !candidate.ExplicitThreadingHole.HasValue && !candidate.ExplicitCutInPoint.HasValue &&
                    candidate.NumberOfVertices >= 3 && candidate.Length <= maxLength)
                .Where(candidate =>
                {
                    // Example with the defaults: length 0.3 with chord 0.01 passes, since 0.01 ≤
                    // 0.01 and 0.3 ≥ 0.2.
                    double chordLength = CamVector2.Distance(candidate.GetPointAt(0), candidate.GetPointAt(candidate.NumberOfVertices - 1));
                    return chordLength <= coverageTolerance && candidate.Length >= chordLength * 20.0;
                })
                .Where(candidate => closedContours.Any(contour =>
                    Enumerable.Range(0, candidate.NumberOfVertices).All(index =>
                    {
                        var point = candidate.GetPointAt(index);
                        var closest = GeometryHelper.GetClosestPointToPolyline(contour, point, out _);
                        return CamVector2.DistanceSquared(point, closest) <= coverageToleranceSq;
                    })))
                .ToList();

            foreach (var removal in removals)
                entities.Remove(removal);
            return removals.Count;
        }

		private static bool TryCleanDegeneratePolyline(CamPolyline source, double tolerance, double maxBarbLength, out CamPolyline cleaned, out int removedVertexCount, out int removedBarbCount)
		{
			// The shell is created first, so the out parameter is set even on the failure paths.
			cleaned = ClonePolylineShell(source);
			removedVertexCount = 0;
			removedBarbCount = 0;

			// An empty polyline fails and is counted as a removed entity by the caller.
			if (source.NumberOfVertices == 0)
				return false;

			// A single vertex has nothing to merge and is kept unchanged.
			if (source.NumberOfVertices == 1)
			{
				var point = source.GetPointAt(0);
				cleaned.AddVertex(point.X, point.Y, source.GetBulgeAt(0));
				return true;
			}

			double localTolerance = Math.Max(1e-9, tolerance);
			double localToleranceSq = localTolerance * localTolerance;
			// Working copies; bulges[i] belongs to the span from point i to point i+1.
			var points = new List<CamVector2>(source.NumberOfVertices);
			var bulges = new List<double>(source.NumberOfVertices);
			for (int i = 0; i < source.NumberOfVertices; i++)
			{
				points.Add(source.GetPointAt(i));
				bulges.Add(source.GetBulgeAt(i));
			}

			bool changed = true;
			int guard = 0;
			// Passes repeat until one changes nothing, fewer than two points remain, or 4096
			// passes have run.
			while (changed && points.Count >= 2 && guard++ < 4096)
			{
				changed = false;

                // Drop each vertex that coincides with its predecessor within tolerance,
                // carrying its outgoing bulge over to the predecessor.
                for (int i = 1; i < points.Count; i++)
				{
					if (CamVector2.DistanceSquared(points[i - 1], points[i]) > localToleranceSq)
						continue;

					// The zero-length span i-1 to i disappears, and the span i to i+1 keeps its
					// bulge but now starts at i-1. The i-- re-checks the next point against the
					// same predecessor.
					bulges[i - 1] = bulges[i];
					points.RemoveAt(i);
					bulges.RemoveAt(i);
					removedVertexCount++;
					changed = true;
					i--;
				}

				// A closed polyline whose last vertex repeats the first across a straight closing
				// span drops that last vertex.
				if (source.IsClosed && points.Count >= 2)
				{
					int last = points.Count - 1;
					if (CamVector2.DistanceSquared(points[0], points[last]) <= localToleranceSq && Math.Abs(bulges[last]) <= 1e-9)
					{
						points.RemoveAt(last);
						bulges.RemoveAt(last);
						removedVertexCount++;
						changed = true;
					}
				}

				// Peel one short straight out-and-back spike whose two legs have about the
				// same length and whose ends meet again.
				for (int i = 1; i + 1 < points.Count; i++)
				{
					// Both legs of a spike must be straight spans.
					if (Math.Abs(bulges[i - 1]) > 1e-9 || Math.Abs(bulges[i]) > 1e-9)
						continue;

					double inLength = CamVector2.Distance(points[i - 1], points[i]);
					double outLength = CamVector2.Distance(points[i], points[i + 1]);
					// With the defaults (maxBarbLength 0.2, tolerance 0.005), each leg must be at
					// most 0.2, and the two legs may differ by at most 0.02.
					if (inLength > maxBarbLength || outLength > maxBarbLength || Math.Abs(inLength - outLength) > Math.Max(localTolerance, maxBarbLength * 0.1))
						continue;

					// The spike's start and return point must coincide within the tolerance.
					if (CamVector2.DistanceSquared(points[i - 1], points[i + 1]) > localToleranceSq)
						continue;

					// Removing points i and i+1 leaves i-1 carrying the bulge of the span that
					// left i+1. For example, A→B→A'→C with A' close to A becomes A→C. Only one
					// spike is peeled per pass; the outer loop repeats.
					bulges[i - 1] = bulges[i + 1];
					points.RemoveAt(i + 1);
					bulges.RemoveAt(i + 1);
					points.RemoveAt(i);
					bulges.RemoveAt(i);
					removedVertexCount += 2;
					removedBarbCount++;
					changed = true;
					break;
				}
			}

			if (!source.IsClosed && points.Count < 2)
				return false;

			if (source.IsClosed && points.Count < 2)
				return false;

			// A closed two-vertex shape needs two distinct points and at least one curved span;
			// otherwise it only retraces a single line.
			if (source.IsClosed && points.Count == 2)
			{
				bool hasDistinctSpan = CamVector2.DistanceSquared(points[0], points[1]) > localToleranceSq;
				bool hasCurvedSpan = Math.Abs(bulges[0]) > 1e-9 || Math.Abs(bulges[1]) > 1e-9;
				if (!hasDistinctSpan || !hasCurvedSpan)
					return false;
			}

			for (int i = 0; i < points.Count; i++)
				cleaned.AddVertex(points[i].X, points[i].Y, bulges[i]);

			// An open polyline's last vertex has no outgoing span, so its bulge is cleared.
			if (!cleaned.IsClosed)
				cleaned.SetBulgeAt(cleaned.NumberOfVertices - 1, 0.0);

			return true;
		}

		/// <summary>
		/// Copies the polyline's flags, style and lead data but no vertices; FitBaseline is cloned
		/// when present.
		/// </summary>
		private static CamPolyline ClonePolylineShell(CamPolyline source)
		{
			return new CamPolyline
			{
				IsClosed = source.IsClosed,
				IsAuxiliaryGraphic = source.IsAuxiliaryGraphic,
				CadColor = source.CadColor,
				CadLinetype = source.CadLinetype,
				CadLinetypePattern = source.CadLinetypePattern,
				ContourStartIndex = source.ContourStartIndex,
				ContourEndIndex = source.ContourEndIndex,
				ContourDirIsCCW = source.ContourDirIsCCW,
				OpenCompIsLeft = source.OpenCompIsLeft,
				OpenPauseAtEnd = source.OpenPauseAtEnd,
				OpenPauseIndex = source.OpenPauseIndex,
				OpenPauseAnchor = source.OpenPauseAnchor,
				OpenLogicalIndex = source.OpenLogicalIndex,
				OpenUseLeadCondition = source.OpenUseLeadCondition,
				SuppressPause = source.SuppressPause,
				HasPreDrawnLead = source.HasPreDrawnLead,
				ExplicitThreadingHole = source.ExplicitThreadingHole,
				ExplicitCutInPoint = source.ExplicitCutInPoint,
				ControllerEntryOuterPoint = source.ControllerEntryOuterPoint,
				ControllerExitOuterPoint = source.ControllerExitOuterPoint,
				HasLocalNoCoreBody = source.HasLocalNoCoreBody,
				FitBaseline = source.FitBaseline?.Clone()
			};
		}

		internal static string BuildImportSignature(CamPolyline polyline, double tolerance)
		{
			// An open polyline has one span fewer than it has vertices.
			int spanCount = polyline.IsClosed
				? polyline.NumberOfVertices
				: polyline.NumberOfVertices - 1;

			// No spans at all produce a fixed key that depends only on whether the polyline is
			// closed.
			if (spanCount <= 0)
				return polyline.IsClosed ? "C|EMPTY" : "O|EMPTY";

			var forwardTokens = new List<string>(spanCount);
			for (int i = 0; i < spanCount; i++)
			{
				var start = polyline.GetPointAt(i);
				var end = polyline.GetPointAt(i + 1);
				double bulge = polyline.GetBulgeAt(i);
				forwardTokens.Add(BuildImportSegmentToken(start, end, bulge, tolerance));
			}

			// Walks the spans backwards with their endpoints swapped and their bulges negated,
			// because reversing an arc flips the sign of its bulge.
			var reverseTokens = new List<string>(spanCount);
			for (int i = spanCount - 1; i >= 0; i--)
			{
				var start = polyline.GetPointAt(i + 1);
				var end = polyline.GetPointAt(i);
				double bulge = -polyline.GetBulgeAt(i);
				reverseTokens.Add(BuildImportSegmentToken(start, end, bulge, tolerance));
			}

			// For closed shapes, each direction's smallest rotation is taken, then the smaller of
			// the two, so neither the start vertex nor the direction affects the key. Example:
			// tokens a, b, c have the rotations "a;b;c", "b;c;a" and "c;a;b".
			if (polyline.IsClosed)
			{
				string forwardClosed = BuildMinRotatedImportKey(forwardTokens);
				string reverseClosed = BuildMinRotatedImportKey(reverseTokens);
				return "C|" + (string.CompareOrdinal(forwardClosed, reverseClosed) <= 0 ? forwardClosed : reverseClosed);
			}

			// For open shapes, the smaller of the forward and reverse keys is used, so the drawing
			// direction does not matter.
			string forward = string.Join(";", forwardTokens);
			string reverse = string.Join(";", reverseTokens);
			return "O|" + (string.CompareOrdinal(forward, reverse) <= 0 ? forward : reverse);
		}

		private static string BuildImportSegmentToken(CamVector2 start, CamVector2 end, double bulge, double tolerance)
		{
			long sx = QuantizeImportCoord(start.X, tolerance);
			long sy = QuantizeImportCoord(start.Y, tolerance);
			long ex = QuantizeImportCoord(end.X, tolerance);
			long ey = QuantizeImportCoord(end.Y, tolerance);
			// Bulges are quantised to steps of 1e-6 regardless of the coordinate tolerance.
			long quantizedBulge = (long)Math.Round(bulge * 1000000.0, MidpointRounding.AwayFromZero);
			return $"{sx},{sy}>{ex},{ey}|{quantizedBulge}";
		}

		private static long QuantizeImportCoord(double value, double tolerance)
		{
			double localTolerance = Math.Max(1e-9, tolerance);
			// Example: 2.34567 with tolerance 0.0001 gives 23456.7, which rounds to 23457.
			return (long)Math.Round(value / localTolerance, MidpointRounding.AwayFromZero);
		}

		/// <summary>
		/// Builds every rotation as a full string, which costs quadratic time in the span count; an
		/// empty token list gives an empty string.
		/// </summary>
		private static string BuildMinRotatedImportKey(List<string> tokens)
		{
			string best = null;
			for (int offset = 0; offset < tokens.Count; offset++)
			{
				string rotated = string.Join(";", tokens.Skip(offset).Concat(tokens.Take(offset)));
				if (best == null || string.CompareOrdinal(rotated, best) < 0)
					best = rotated;
			}

			return best ?? string.Empty;
		}

		private static bool TryGetPreDrawnHoleCircle(
			CamPolyline poly,
			double holeRadiusTol,
			out CamVector2 center,
			out double radius)
		{
			center = CamVector2.Zero;
			radius = 0.0;
			// Only closed polylines with at least two vertices can be hole circles.
			if (poly == null || !poly.IsClosed || poly.NumberOfVertices < 2)
				return false;

			int curvedIndex = -1;
			bool uniformCurve = true;
			// Finds the first curved span and notes whether any span is straight.
			for (int index = 0; index < poly.NumberOfVertices; index++)
			{
				if (Math.Abs(poly.GetBulgeAt(index)) > 1e-6)
				{
					if (curvedIndex < 0)
						curvedIndex = index;
				}
				else
				{
					uniformCurve = false;
				}
			}

			if (curvedIndex < 0)
				return false;

			// With more than two vertices, every span must be an arc; a closed two-vertex shape
			// needs only one arc span.
			if (poly.NumberOfVertices > 2 && !uniformCurve)
				return false;

			int nextIndex = (curvedIndex + 1) % poly.NumberOfVertices;
			var start = poly.GetPointAt(curvedIndex);
			var end = poly.GetPointAt(nextIndex);
			// The circle is taken from the first arc span alone.
			var arc = GeometryHelper.GetArcParams(start, end, poly.GetBulgeAt(curvedIndex));
			center = arc.Center;
			radius = arc.Radius;
			// Radius must lie above 1e-6 and at most holeRadiusTol.
			if (radius <= 1e-6 || radius > holeRadiusTol)
				return false;

			// Every vertex must lie within max(0.001, 0.1% of the radius) of that circle; for
			// radius 5, that is 0.005.
			double tolerance = Math.Max(0.001, radius * 0.001);
			for (int index = 0; index < poly.NumberOfVertices; index++)
			{
				if (Math.Abs(CamVector2.Distance(poly.GetPointAt(index), center) - radius) > tolerance)
					return false;
			}

			return true;
		}

		/// <summary>
		/// Breaks all entities into single segments, splits arcs of the same circle at each
		/// other's endpoints, and drops zero-length segments, exact or reversed duplicates
		/// and straight lines contained in another collinear line. Returns the input list
		/// itself when nothing changed.
		/// </summary>
		public static List<CamPolyline> ExecuteOverkill(
			List<CamPolyline> input,
			double distanceTol = 0.001)
		{
			// A null input gives a new empty list; an empty input is returned as the same
			// instance.
			if (input == null || input.Count == 0)
				return input ?? new List<CamPolyline>();
			double tolSq = distanceTol * distanceTol;

			// Projects a point from another arc on the same circle onto the target's one-span
			// geometry. It is kept as a split parameter only if the point lies on the arc, is not
			// at an end, and is not within 1e-6 of a parameter already recorded.
			void AddProjection(ArcOverlapCandidate target, CamVector2 point)
			{
				var closest = GeometryHelper.GetClosestPointToPolyline(target.Geometry, point, out double param);
				if (CamVector2.DistanceSquared(point, closest) > tolSq)
					return;

				if (param <= 1e-6 || param >= 0.999999)
					return;

				if (target.SplitParams.Any(existing => Math.Abs(existing - param) <= 1e-6))
					return;

				target.SplitParams.Add(param);
			}

			var segments = new List<PolySegment>();
			var arcCandidates = new List<ArcOverlapCandidate>();
			bool changed = false;

			// Every polyline is exploded into single spans; dropping a zero-length span counts as
			// a change.
			foreach (var poly in input)
			{
				if (poly == null || poly.NumberOfVertices < 2)
					continue;

				int count = poly.NumberOfVertices - (poly.IsClosed ? 0 : 1);
				for (int i = 0; i < count; i++)
				{
					int next = (i + 1) % poly.NumberOfVertices;
					var p1 = poly.GetPointAt(i);
					var p2 = poly.GetPointAt(next);
					if (CamVector2.DistanceSquared(p1, p2) <= tolSq)
					{
						changed = true;
						continue; // drop zero-length segments completely
					}

					int segmentIndex = segments.Count;
					segments.Add(new PolySegment
					{
						Start = p1,
						End = p2,
						Bulge = poly.GetBulgeAt(i),
						IsAuxiliaryGraphic = poly.IsAuxiliaryGraphic,
						CadColor = poly.CadColor,
						CadLinetype = poly.CadLinetype,
						CadLinetypePattern = poly.CadLinetypePattern?.ToArray()
					});

					double bulge = poly.GetBulgeAt(i);
					// Arcs with a radius above the tolerance become overlap candidates, each with
					// its own one-span geometry and split parameters starting at 0 and 1.
					if (Math.Abs(bulge) > 1e-6)
					{
						var arc = GeometryHelper.GetArcParams(p1, p2, bulge);
						if (arc.Radius > distanceTol)
						{
							var carrier = new CamPolyline { IsClosed = false };
							carrier.AddVertex(p1.X, p1.Y, bulge);
							carrier.AddVertex(p2.X, p2.Y, 0.0);
							var candidate = new ArcOverlapCandidate
							{
								SegmentIndex = segmentIndex,
								Geometry = carrier,
								Center = arc.Center,
								Radius = arc.Radius
							};
							candidate.SplitParams.Add(0.0);
							candidate.SplitParams.Add(1.0);
							arcCandidates.Add(candidate);
						}
					}
				}
			}

			// Each pair of arcs on the same circle projects its endpoints onto the other, so
			// partly overlapping arcs get cut at shared points and their common pieces turn into
			// duplicates below.
			for (int i = 0; i < arcCandidates.Count; i++)
			{
				var first = arcCandidates[i];
				for (int j = i + 1; j < arcCandidates.Count; j++)
				{
					var second = arcCandidates[j];
					if (CamVector2.DistanceSquared(first.Center, second.Center) > tolSq ||
						Math.Abs(first.Radius - second.Radius) > distanceTol)
						continue;

					AddProjection(first, second.Geometry.GetPointAt(0));
					AddProjection(first, second.Geometry.GetPointAt(1));
					AddProjection(second, first.Geometry.GetPointAt(0));
					AddProjection(second, first.Geometry.GetPointAt(1));
				}
			}

			var splitSegments = new List<PolySegment>(segments.Count);
			// One candidate at most per segment index, so the dictionary keys are unique.
			var candidateBySegmentIndex = arcCandidates.ToDictionary(candidate => candidate.SegmentIndex);
			foreach (var (segment, index) in segments.Select((value, idx) => (value, idx)))
			{
				// Only 0 and 1 present means no interior split, so the segment is kept as it is.
				if (!candidateBySegmentIndex.TryGetValue(index, out var candidate) || candidate.SplitParams.Count <= 2)
				{
					splitSegments.Add(segment);
					continue;
				}

				var orderedSplits = candidate.SplitParams
					.Where(param => param > 1e-6 && param < 0.999999)
					.OrderBy(param => param)
					.ToList();
				// Each span of the returned polyline becomes its own segment with that span's
				// bulge, inheriting the original segment's style.
				var split = GeometryHelper.InsertParamsPreservingTargetBulges(candidate.Geometry, orderedSplits, 0.0);
				for (int p = 0; p + 1 < split.NumberOfVertices; p++)
				{
					splitSegments.Add(new PolySegment
					{
						Start = split.GetPointAt(p),
						End = split.GetPointAt(p + 1),
						Bulge = split.GetBulgeAt(p),
						IsAuxiliaryGraphic = segment.IsAuxiliaryGraphic,
						CadColor = segment.CadColor,
						CadLinetype = segment.CadLinetype,
						CadLinetypePattern = segment.CadLinetypePattern?.ToArray()
					});
				}
			}

			var removals = new HashSet<PolySegment>();
			foreach (var s in splitSegments)
			{
				// Split pieces shorter than the tolerance are dropped, and this counts as a
				// change.
				if (CamVector2.DistanceSquared(s.Start, s.End) <= tolSq)
				{
					removals.Add(s);
					changed = true;
				}
			}

			// Pairwise comparison in list order; for duplicates, the later segment is dropped and
			// the earlier one kept.
			for (int i = 0; i < splitSegments.Count; i++)
			{
				if (removals.Contains(splitSegments[i]))
					continue;
				var s1 = splitSegments[i];

				for (int j = i + 1; j < splitSegments.Count; j++)
				{
					if (removals.Contains(splitSegments[j]))
						continue;
					var s2 = splitSegments[j];

					// Same-direction duplicate: both endpoints within the tolerance and bulges
					// within 1e-5.
					bool sameExact = CamVector2.DistanceSquared(s1.Start, s2.Start) <= tolSq &&
									 CamVector2.DistanceSquared(s1.End, s2.End) <= tolSq &&
									 Math.Abs(s1.Bulge - s2.Bulge) < 1e-5;

					// Reversed duplicate: the endpoints are swapped and the bulge sign is flipped.
					bool opposedExact = CamVector2.DistanceSquared(s1.Start, s2.End) <= tolSq &&
										CamVector2.DistanceSquared(s1.End, s2.Start) <= tolSq &&
										Math.Abs(s1.Bulge + s2.Bulge) < 1e-5;

					if (sameExact || opposedExact)
					{
						removals.Add(s2);
						continue;
					}

					// Collinear overlapping lines
					if (Math.Abs(s1.Bulge) < 1e-5 && Math.Abs(s2.Bulge) < 1e-5)
					{
						var d1 = s1.End - s1.Start;
						double l1 = d1.Length();

						var d2 = s2.End - s2.Start;
						double l2 = d2.Length();

						if (l1 > 1e-6 && l2 > 1e-6)
						{
							// u1 is s1's unit direction. l2_dist_* are s2's endpoint positions
							// along s1, and proj* are their perpendicular residuals from s1's
							// line.
							var u1 = d1 / (float)l1;

							double l2_dist_1 = CamVector2.Dot(s2.Start - s1.Start, u1);
							double l2_dist_2 = CamVector2.Dot(s2.End - s1.Start, u1);

							var proj1_2 = s2.Start - s1.Start - (float)l2_dist_1 * u1;
							var proj2_2 = s2.End - s1.Start - (float)l2_dist_2 * u1;

							// Both ends of s2 must lie on s1's line within the tolerance.
							if (proj1_2.LengthSquared() <= tolSq && proj2_2.LengthSquared() <= tolSq)
							{
								// s2 inside s1 drops s2; otherwise s1 inside s2 drops s1. Partial
								// overlaps keep both. Example: s1 from 0 to 10 and s2 from 3 to 12
								// are both kept, because 12 exceeds 10.001 and s1 starts at -3
								// along s2.
								if ((l2_dist_1 >= -distanceTol && l2_dist_1 <= l1 + distanceTol) &&
									(l2_dist_2 >= -distanceTol && l2_dist_2 <= l1 + distanceTol))
								{
									removals.Add(s2);
								}
								else
								{
									var u2 = d2 / (float)l2;
									double s1_dist_1 = CamVector2.Dot(s1.Start - s2.Start, u2);
									double s1_dist_2 = CamVector2.Dot(s1.End - s2.Start, u2);

									if ((s1_dist_1 >= -distanceTol && s1_dist_1 <= l2 + distanceTol) &&
										(s1_dist_2 >= -distanceTol && s1_dist_2 <= l2 + distanceTol))
									{
										removals.Add(s1);
										break; // s1 is dropped, no need to keep comparing it
									}
								}
							}
						}
					}
				}
			}

			// Returning the input instance itself tells callers, by reference comparison, that
			// nothing changed.
			if (removals.Count == 0 && !changed)
				return input;

			// Every surviving segment becomes its own open two-vertex polyline; no merging happens
			// here.
			var output = new List<CamPolyline>();
			foreach (var s in splitSegments)
			{
				if (removals.Contains(s))
					continue;

				var newLine = new CamPolyline { IsClosed = false };
				newLine.IsAuxiliaryGraphic = s.IsAuxiliaryGraphic;
				newLine.CadColor = s.CadColor;
				newLine.CadLinetype = s.CadLinetype;
				newLine.CadLinetypePattern = s.CadLinetypePattern?.ToArray();
				newLine.AddVertex(s.Start.X, s.Start.Y, s.Bulge);
				newLine.AddVertex(s.End.X, s.End.Y, 0.0);
				output.Add(newLine);
			}

			return output;
		}

		/// <summary>
		/// Repeatedly removes short segments that are isolated or stick out from a junction
		/// with a free end, then merges the remaining segments.
		/// </summary>
		public static List<CamPolyline> TrimOverhangs(IEnumerable<CamPolyline> input, double maxOverhangLength = 0.5)
		{
			// A null input gives an empty list.
			if (input == null)
				return new List<CamPolyline>();
			// Compared against squared distances, so points within 0.001 count as the same vertex.
			double epsilon = 1e-6;

			// Segments keep only their geometry; style fields are not carried over.
			var segments = new List<PolySegment>();
			foreach (var poly in input)
			{
				if (poly == null || poly.NumberOfVertices < 2)
					continue;

				int count = poly.NumberOfVertices - (poly.IsClosed ? 0 : 1);
				for (int i = 0; i < count; i++)
				{
					int next = (i + 1) % poly.NumberOfVertices;
					segments.Add(new PolySegment
					{
						Start = poly.GetPointAt(i),
						End = poly.GetPointAt(next),
						Bulge = poly.GetBulgeAt(i)
					});
				}
			}

			bool anyRemoved = true;
			// Degrees are recounted on every pass, because removing a stub can expose a new free
			// end.
			while (anyRemoved)
			{
				anyRemoved = false;

				var allVertices = new List<CamVector2>();
				foreach (var s in segments)
				{
					allVertices.Add(s.Start);
					allVertices.Add(s.End);
				}

				var toRemove = new HashSet<PolySegment>();

				foreach (var s in segments)
				{
					// Uses the chord length, not the arc length, against maxOverhangLength.
					if (CamVector2.DistanceSquared(s.Start, s.End) > maxOverhangLength * maxOverhangLength)
						continue;

					int startDeg = 0;
					int endDeg = 0;

					// A segment's own endpoint is counted too, so a free end has degree 1. At a T
					// junction, the stub's joined end has degree 3; at a plain corner it has
					// degree 2 and is kept.
					foreach (var pt in allVertices)
					{
						if (CamVector2.DistanceSquared(s.Start, pt) <= epsilon) startDeg++;
						if (CamVector2.DistanceSquared(s.End, pt) <= epsilon) endDeg++;
					}

					// Isolated segment with both ends free
					bool deadEnd = (startDeg == 1 && endDeg == 1);

					// Stub with one free end hanging off a junction
					bool spike = (startDeg == 1 && endDeg > 2) || (endDeg == 1 && startDeg > 2);

					if (deadEnd || spike)
					{
						toRemove.Add(s);
						anyRemoved = true;
					}
				}

				if (anyRemoved)
				{
					segments.RemoveAll(s => toRemove.Contains(s));
				}
			}

			var output = new List<CamPolyline>();
			foreach (var s in segments)
			{
				var line = new CamPolyline { IsClosed = false };
				line.AddVertex(s.Start.X, s.Start.Y, s.Bulge);
				line.AddVertex(s.End.X, s.End.Y, 0.0);
				output.Add(line);
			}
			// The remaining single segments are handed to GeometryHelper.MergePolylines with a
			// 0.001 tolerance.
			return GeometryHelper.MergePolylines(output, 0.001);
		}

		/// <summary>
		/// Finds open lines drawn as lead-ins from a threading hole or a free point onto a
		/// contour, records the threading hole on them, hides them and the used hole circles
		/// as auxiliary graphics, and returns the leads.
		/// </summary>
		public static List<CamPolyline> ExtractPreDrawnLeads(
			List<CamPolyline> input,
			double holeRadiusTol = 10.0,
			double maxLeadLen = 200.0,
			double snapTol = 0.5)
		{
			var result = new List<CamPolyline>();
			if (input == null)
				return result;
			double snapSq = snapTol * snapTol;
			// Tolerance for detecting retraced lines; with snapTol 0.5 it is 0.005.
			double pseudoClosedTol = Math.Max(0.001, snapTol * 0.01);

			// A closed straight polyline that only retraces one line, and touches a larger
			// closed contour at exactly one end, is turned back into that open line.
			foreach (var poly in input)
			{
				// Only closed, all-straight polylines with at least three vertices and at most
				// twice the maximum lead length are tested.
				if (!poly.IsClosed || poly.NumberOfVertices < 3 || poly.Length > maxLeadLen * 2.0 + pseudoClosedTol ||
					Enumerable.Range(0, poly.NumberOfVertices).Any(i => Math.Abs(poly.GetBulgeAt(i)) > 1e-9))
					continue;

				int axisA = -1, axisB = -1;
				double axisLengthSq = 0.0;
				// The farthest vertex pair defines the candidate line.
				for (int i = 0; i < poly.NumberOfVertices - 1; i++)
				{
					for (int j = i + 1; j < poly.NumberOfVertices; j++)
					{
						double distanceSq = CamVector2.DistanceSquared(poly.GetPointAt(i), poly.GetPointAt(j));
						if (distanceSq <= axisLengthSq)
							continue;
						axisLengthSq = distanceSq;
						axisA = i;
						axisB = j;
					}
				}

				double axisLength = Math.Sqrt(axisLengthSq);
				// The perimeter must be about twice the axis length; for example, axis 10 with
				// perimeter 20.003 passes with tolerance 0.005.
				if (axisA < 0 || axisLength <= 1e-9 || axisLength > maxLeadLen ||
					Math.Abs(poly.Length - axisLength * 2.0) > pseudoClosedTol)
					continue;

				var axisStart = poly.GetPointAt(axisA);
				var axisEnd = poly.GetPointAt(axisB);
				var axis = axisEnd - axisStart;
				// Every vertex must lie within the tolerance of the axis line, measured as the
				// cross product divided by the axis length.
				bool linear = Enumerable.Range(0, poly.NumberOfVertices)
					.All(i => Math.Abs((poly.GetPointAt(i).X - axisStart.X) * axis.Y -
						(poly.GetPointAt(i).Y - axisStart.Y) * axis.X) / axisLength <= pseudoClosedTol);
				if (!linear)
					continue;

				bool contactsStart = false, contactsEnd = false;
				// Only larger closed contours that are not hole circles count as contacts, and
				// exactly one end must touch one.
				foreach (var other in input)
				{
					if (ReferenceEquals(other, poly) || !other.IsClosed || other.IsAuxiliaryGraphic ||
						other.NumberOfVertices < 2 || other.Length <= axisLength ||
						TryGetPreDrawnHoleCircle(other, holeRadiusTol, out _, out _))
						continue;
					var startContact = GeometryHelper.GetClosestPointToPolyline(other, axisStart, out _);
					var endContact = GeometryHelper.GetClosestPointToPolyline(other, axisEnd, out _);
					contactsStart |= CamVector2.DistanceSquared(axisStart, startContact) <= snapSq;
					contactsEnd |= CamVector2.DistanceSquared(axisEnd, endContact) <= snapSq;
				}
				if (contactsStart == contactsEnd)
					continue;

				// Rewritten in place as an open line, so the lead search below treats it like any
				// drawn lead.
				poly.Clear();
				poly.AddVertex(axisStart.X, axisStart.Y, 0.0);
				poly.AddVertex(axisEnd.X, axisEnd.Y, 0.0);
				poly.IsClosed = false;
			}

			var tagHoleRadii = new List<(CamPolyline HoleCircle, CamVector2 Center, double Radius)>();
			var holeCircles = new HashSet<CamPolyline>();
			// Scans backwards, so later circles come first when a lead end is matched to a hole.
			// The auxiliary flag of every detected circle is cleared here; only circles used by an
			// accepted lead are flagged again at the end.
			for (int i = input.Count - 1; i >= 0; i--)
			{
				var poly = input[i];
				if (TryGetPreDrawnHoleCircle(poly, holeRadiusTol, out var center, out double radius))
				{
					tagHoleRadii.Add((poly, center, radius));
					holeCircles.Add(poly);
					poly.IsAuxiliaryGraphic = false;
				}
			}

			// Includes each candidate's own endpoints, so a line's end always counts itself once.
			// Auxiliary lines start from 1 to match that, and a count of 1 means no other endpoint
			// is near.
			var allContourEndpoints = new List<CamVector2>();
			foreach (var poly in input)
			{
				if (poly == null || poly.NumberOfVertices < 2 || poly.IsAuxiliaryGraphic || holeCircles.Contains(poly))
					continue;
				allContourEndpoints.Add(poly.GetPointAt(0));
				allContourEndpoints.Add(poly.GetPointAt(poly.NumberOfVertices - 1));
			}

			var linesToClear = new HashSet<CamPolyline>();
			var guardLeadsToClear = new HashSet<CamPolyline>();

			foreach (var poly in input)
			{
				if (poly == null || poly.IsClosed || poly.NumberOfVertices < 2)
					continue;
				var start = poly.GetPointAt(0);
				var end = poly.GetPointAt(poly.NumberOfVertices - 1);

				int startContacts = poly.IsAuxiliaryGraphic ? 1 : 0;
				int endContacts = poly.IsAuxiliaryGraphic ? 1 : 0;

				foreach (var pt in allContourEndpoints)
				{
					if (CamVector2.DistanceSquared(start, pt) <= snapSq) startContacts++;
					if (CamVector2.DistanceSquared(end, pt) <= snapSq) endContacts++;
				}

				// An end with no other endpoint nearby still counts as connected if it lies
				// anywhere on another entity's path.
				if (startContacts == 1)
				{
					foreach (var other in input)
					{
						if (ReferenceEquals(other, poly) || other == null || other.IsAuxiliaryGraphic || holeCircles.Contains(other))
							continue;
						var closest = GeometryHelper.GetClosestPointToPolyline(other, start, out _);
						if (CamVector2.DistanceSquared(start, closest) <= snapSq)
						{
							startContacts = 2;
							break;
						}
					}
				}

				if (endContacts == 1)
				{
					foreach (var other in input)
					{
						if (ReferenceEquals(other, poly) || other == null || other.IsAuxiliaryGraphic || holeCircles.Contains(other))
							continue;
						var closest = GeometryHelper.GetClosestPointToPolyline(other, end, out _);
						if (CamVector2.DistanceSquared(end, closest) <= snapSq)
						{
							endContacts = 2;
							break;
						}
					}
				}

                // An end within the radius plus 0.01 of a hole centre is attached to it; no match
                // gives the default tuple, whose Radius of 0 makes the flag below false.
                var startRadiiMatch = tagHoleRadii.FirstOrDefault(h => CamVector2.Distance(start, h.Center) <= h.Radius + 0.01);
                var endRadiiMatch = tagHoleRadii.FirstOrDefault(h => CamVector2.Distance(end, h.Center) <= h.Radius + 0.01);

                bool startAttachedToHole = startRadiiMatch.Radius > 0.0;
                bool endAttachedToHole = endRadiiMatch.Radius > 0.0;

                // An end attached to a hole is treated as free, so the rules below can pair it
                // with a contour end.
                if (startAttachedToHole) startContacts = 1;
                if (endAttachedToHole) endContacts = 1;

                // Check each closed contour for a cut-in anchor at either end, and whether a
                // lead anchored at one end reaches into that contour with the other end.
                bool crossesIntoContour = false;
                bool startIsClosedCutIn = false;
                bool endIsClosedCutIn = false;
                foreach (var pg in input)
                {
                    if (ReferenceEquals(pg, poly) || pg == null || pg.IsAuxiliaryGraphic || holeCircles.Contains(pg) || !pg.IsClosed || pg.NumberOfVertices < 2)
                        continue;

                    var startInside = GeometryHelper.GetClosestPointToPolyline(pg, start, out _);
                    var endInside = GeometryHelper.GetClosestPointToPolyline(pg, end, out _);

                    // The snap for contour anchors shrinks for short leads: with snapTol 0.5, a
                    // 0.2 lead uses 0.09.
                    double closedCutInTol = Math.Min(snapTol, Math.Max(0.001, poly.Length * 0.45));
                    double closedSnapSq = closedCutInTol * closedCutInTol;

                    bool startClosedAnchor = CamVector2.DistanceSquared(start, startInside) <= closedSnapSq;
                    bool endClosedAnchor = CamVector2.DistanceSquared(end, endInside) <= closedSnapSq;
                    if (startClosedAnchor) startIsClosedCutIn = true;
                    if (endClosedAnchor) endIsClosedCutIn = true;

                    bool containsStart = GeometryHelper.IsPointInsidePolyline(pg, start);
                    bool containsEnd = GeometryHelper.IsPointInsidePolyline(pg, end);

                    // One end anchored on the contour and the other end inside it means the lead
                    // reaches into that contour.
                    if ((startClosedAnchor && !endClosedAnchor && containsEnd) ||
                        (endClosedAnchor && !startClosedAnchor && containsStart))
                        crossesIntoContour = true;
                }

                bool bothClosedCutIn = startIsClosedCutIn && endIsClosedCutIn;

                // A lead qualifies when one end is free or on a hole and the other end is
                // connected and sits on a closed contour.
                bool validGuard = false;
                if (startAttachedToHole || endAttachedToHole)
                {
                    if (startAttachedToHole && endContacts > 1 && endIsClosedCutIn) validGuard = true;
                    if (endAttachedToHole && startContacts > 1 && startIsClosedCutIn) validGuard = true;
                }
                else
                {
                    if (startContacts == 1 && endContacts > 1 && endIsClosedCutIn) validGuard = true;
                    if (endContacts == 1 && startContacts > 1 && startIsClosedCutIn) validGuard = true;
                }

                // A lead reaching into a contour qualifies even without the contact counts, unless
                // both ends are anchored on closed contours.
                if (crossesIntoContour && !bothClosedCutIn)
                    validGuard = true;

                if (validGuard && poly.Length <= maxLeadLen)
                {
                    // Interior vertices that continue straight ahead within 0.001 of the chord
                    // from the last kept vertex are dropped.
                    if (poly.NumberOfVertices > 2)
                    {
                        var acceptedVertices = new List<(CamVector2 Point, double BulgeOut)>
                        {
                            (poly.GetPointAt(0), poly.GetBulgeAt(0))
                        };
                        for (int interiorIndex = 1; interiorIndex < poly.NumberOfVertices - 1; interiorIndex++)
                        {
                            var previous = acceptedVertices[acceptedVertices.Count - 1].Point;
                            var middle = poly.GetPointAt(interiorIndex);
                            var next = poly.GetPointAt(interiorIndex + 1);
                            var previousToMiddle = middle - previous;
                            var middleToNext = next - middle;
                            var previousToNext = next - previous;
                            double chordLength = previousToNext.Length();
                            double collinearError = chordLength > 1e-9
                                ? Math.Abs(previousToMiddle.X * previousToNext.Y - previousToMiddle.Y * previousToNext.X) / chordLength
                                : double.MaxValue;

                            // Drop a straight-through middle vertex that lies on the chord
                            // from the previous kept vertex to the next one.
                            if (Math.Abs(poly.GetBulgeAt(interiorIndex - 1)) <= 1e-9 &&
                                Math.Abs(poly.GetBulgeAt(interiorIndex)) <= 1e-9 &&
                                CamVector2.Dot(previousToMiddle, middleToNext) > 0.0 &&
                                collinearError <= 0.001)
                                continue;

                            acceptedVertices.Add((middle, poly.GetBulgeAt(interiorIndex)));
                        }
                        var terminalIndex = poly.NumberOfVertices - 1;
                        acceptedVertices.Add((poly.GetPointAt(terminalIndex), poly.GetBulgeAt(terminalIndex)));

                        // The lead is rewritten only if at least one vertex was dropped.
                        if (acceptedVertices.Count < poly.NumberOfVertices)
                        {
                            poly.Clear();
                            foreach (var acceptedVertex in acceptedVertices)
                                poly.AddVertex(acceptedVertex.Point.X, acceptedVertex.Point.Y, acceptedVertex.BulgeOut);
                        }
                    }

                    // If both ends lie on holes, the end's hole centre wins because it is assigned
                    // last.
                    if (startAttachedToHole)
                    {
                        poly.ExplicitThreadingHole = startRadiiMatch.Center;
                        if (startRadiiMatch.HoleCircle != null)
                            linesToClear.Add(startRadiiMatch.HoleCircle);
                    }
                    if (endAttachedToHole)
                    {
                        poly.ExplicitThreadingHole = endRadiiMatch.Center;
                        if (endRadiiMatch.HoleCircle != null)
                            linesToClear.Add(endRadiiMatch.HoleCircle);
                    }

                    guardLeadsToClear.Add(poly);
                    result.Add(poly);
                }
			}

			// Flagged only after the scan, so during it every lead and hole circle still counts as
			// ordinary geometry for the others.
			foreach (var poly in guardLeadsToClear)
				poly.IsAuxiliaryGraphic = true;

			foreach (var holeCircle in linesToClear)
				holeCircle.IsAuxiliaryGraphic = true;

			return result;
		}

		/// <summary>
		/// Tags the first contour each pre-drawn lead touches with HasPreDrawnLead and stores
		/// the contour's cut-in point and the lead's threading point on it.
		/// </summary>
		public static int MapPreDrawnLeadsToContours(
			List<CamPolyline> contours,
			List<CamPolyline> preDrawnLeads,
			double snapTol = 0.5)
		{
			if (contours == null || preDrawnLeads == null || preDrawnLeads.Count == 0)
				return 0;

			// The snap is widened by 1.5 units: snapTol 0.5 gives 2.0, squared to 4.
			double snapSq = (snapTol + 1.5) * (snapTol + 1.5);
			int tagged = 0;

			// Each lead tags at most the first matching contour in list order; a contour reached
			// by several leads keeps the last lead's points, and each tag is counted.
			foreach (var lead in preDrawnLeads)
			{
				var leadStart = lead.GetPointAt(0);
				var leadEnd = lead.GetPointAt(lead.NumberOfVertices - 1);

				foreach (var contour in contours)
				{
					if (contour.IsAuxiliaryGraphic || contour.NumberOfVertices < 2)
						continue;

					var featureStart = contour.GetClosestPointTo(leadStart);
					var featureEnd = contour.GetClosestPointTo(leadEnd);

					double distFeatureStart = CamVector2.DistanceSquared(featureStart, leadStart);
					double distFeatureEnd = CamVector2.DistanceSquared(featureEnd, leadEnd);

					bool containsStart = contour.IsClosed && GeometryHelper.IsPointInsidePolyline(contour, leadStart);
					bool containsEnd = contour.IsClosed && GeometryHelper.IsPointInsidePolyline(contour, leadEnd);

					// A closed contour that has exactly one lead end inside it is matched
					// with a wider snap tolerance.
					double obstructionSnapTol = (snapTol * 4.0) + 1.5;
					// The wider match applies only to closed contours containing exactly one lead
					// end; with snapTol 0.5 the radius is 3.5.
					double obstructionSnapSq = obstructionSnapTol * obstructionSnapTol;
					bool obstructionPointMatch =
						contour.IsClosed &&
						containsStart != containsEnd &&
						(distFeatureStart < obstructionSnapSq || distFeatureEnd < obstructionSnapSq);

					if (distFeatureStart < snapSq || distFeatureEnd < snapSq || obstructionPointMatch)
					{
						// The end nearer the contour is the cut-in side. The contour point closest
						// to it becomes the cut-in point, and the threading point is the lead's
						// hole centre if set, otherwise the lead's other end.
						bool startIsFirst = distFeatureStart < distFeatureEnd;
						var targetCutInPoint = startIsFirst ? featureStart : featureEnd;
						var targetThreadingPoint = lead.ExplicitThreadingHole.HasValue
							? lead.ExplicitThreadingHole.Value
							: (startIsFirst ? leadEnd : leadStart);

						contour.HasPreDrawnLead = true;
						contour.ExplicitCutInPoint = targetCutInPoint;
						contour.ExplicitThreadingHole = targetThreadingPoint;
						tagged++;
						break; // contour match found
					}
				}
			}

			return tagged;
		}

		/// <summary>
		/// A class without an equality override, so the removal sets key segments by reference and
		/// identical copies stay distinct.
		/// </summary>
		private class PolySegment
		{
			public CamVector2 Start;
			public CamVector2 End;
			public double Bulge;
			public bool IsAuxiliaryGraphic;
			public System.Windows.Media.Color? CadColor;
			public string CadLinetype;
			public double[] CadLinetypePattern;
		}

		/// <summary>
		/// Ties an arc segment by its index to a one-span geometry and its circle; SplitParams
		/// always starts with 0 and 1.
		/// </summary>
		private sealed class ArcOverlapCandidate
		{
			public int SegmentIndex;
			public CamPolyline Geometry;
			public CamVector2 Center;
			public double Radius;
			public List<double> SplitParams { get; } = new List<double>();
		}
	}
}
