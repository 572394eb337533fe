namespace CalneDex.Tests;

public class NoCoreRouteCacheTests
{
    [Fact]
    public void ReversedKeyFindsTheRouteWalkedTheOtherWay()
    {
        var forward = new NoCorePointRouteCacheKey(1, 2, 30, 40);
        var cache = new Dictionary<NoCorePointRouteCacheKey, string> { [forward.Reverse()] = "back" };

        // A later request from the far end builds its key fresh and must hit the stored reverse.
        Assert.True(cache.ContainsKey(new NoCorePointRouteCacheKey(30, 40, 1, 2)));
        Assert.False(cache.ContainsKey(forward));
        Assert.Equal(forward, forward.Reverse().Reverse());
    }
}
