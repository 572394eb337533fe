namespace CalneDex.Tests;

public class SimulationStepRangeTests
{
    [Fact]
    public void RangeBelongsToTheSegmentItsStartLiesOn()
    {
        Assert.Equal(1, new SimulationStepRange(1.5, 2).BottomSegmentIndex);
        // A start a hair below a vertex (a mapped sync parameter) belongs to the next segment.
        Assert.Equal(2, new SimulationStepRange(1.9999995, 2.5).BottomSegmentIndex);
    }
}
