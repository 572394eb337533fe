using System.Collections.Generic;

namespace CalneDex
{
    /// <summary>
    /// Where the first local skim pass comes in: the physical threading point, the outer point
    /// of the base entry lead, the entry point on the source contour (and its parameter), and the
    /// base lead vertices to reuse before the contour.
    /// </summary>
    public readonly struct LocalSkimEntryContext
    {
        public LocalSkimEntryContext(CamVector2 physicalStart, CamVector2? entryOuterPoint, CamVector2 sourceEntryPoint, double sourceEntryParam, IReadOnlyList<CamVector2>? entryLeadPrefix)
        {
            PhysicalStart = physicalStart;
            EntryOuterPoint = entryOuterPoint;
            SourceEntryPoint = sourceEntryPoint;
            SourceEntryParam = sourceEntryParam;
            EntryLeadPrefix = entryLeadPrefix;
        }

        public CamVector2 PhysicalStart { get; }
        public CamVector2? EntryOuterPoint { get; }
        public CamVector2 SourceEntryPoint { get; }
        public double SourceEntryParam { get; }
        public IReadOnlyList<CamVector2>? EntryLeadPrefix { get; }
    }
}
