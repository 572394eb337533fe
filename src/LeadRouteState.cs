namespace CalneDex
{
    /// <summary>
    /// How a pass hands the wire on to the next one, decided from the reference-line routing,
    /// the exit flag and the next pass's direction.
    /// </summary>
    public readonly struct LeadRouteState
    {
        public enum RouteKind
        {
            /// <summary>No reference-line routing: the pass keeps its own lead-out.</summary>
            Standalone,
            /// <summary>The pass leaves the part: its lead-out runs out along the exit line.</summary>
            ExitAlongLine,
            /// <summary>The next pass runs the other way from this contour end: no lead-out.</summary>
            ContinueReversed,
            /// <summary>The next pass runs the same way and enters along this lead-out.</summary>
            ContinueSameDirection,
            /// <summary>A reference lead line is missing: the generated lead-out is kept.</summary>
            MissingLeadLine
        }

        public LeadRouteState(RouteKind kind, bool offsetChanges)
        {
            Kind = kind;
            OffsetChanges = offsetChanges;
        }

        public RouteKind Kind { get; }

        /// <summary>True when the next pass runs at another offset than this one.</summary>
        public bool OffsetChanges { get; }

        public override string ToString() => OffsetChanges ? $"{Kind}(offset change)" : Kind.ToString();
    }
}
