/*
 * Contract that returns a read-only list of parts, given a JobConfig.
 */
using System.Collections.Generic;

namespace CalneDex
{
    public interface IToolpathSorter
    {
        IReadOnlyList<CamPart> Sort(IReadOnlyList<CamPart> parts, JobConfig config);
    }
}
