/*
 * Checks that WatchTracker turns playing positions into watched [start, end] segments; Play feeds
 * ticks, then drains them with Take.
 */
using Obnorix.Core.Progress;

namespace Obnorix.Core.Tests;

public class WatchTrackerTests
{
    private static List<double[]> Play(WatchTracker tracker, params double[] positions)
    {
        foreach (var p in positions) tracker.OnTime(p, true);
        return tracker.Take();
    }

    [Theory]
    [InlineData(new double[] { 0, 1, 2, 3, 4 }, "0-4")]
    [InlineData(new double[] { 0, 1, 4.5, 5 }, "0-5")]
    [InlineData(new double[] { 0, 1, 2, 6, 7 }, "0-2 6-7")]
    [InlineData(new double[] { 0, 3, 6, 5.6, 7 }, "0-7")]
    [InlineData(new double[] { 0, 3, 6, 5, 7 }, "0-6 5-7")]
    public void Ticks_make_segments(double[] positions, string expected)
        => Assert.Equal(expected, string.Join(" ", Play(new WatchTracker(), positions).Select(s => $"{s[0]}-{s[1]}")));

    [Fact]
    public void Pause_closes_and_take_splits_an_open_segment_without_overlap()
    {
        var tracker = new WatchTracker();
        Assert.False(tracker.HasPending);
        tracker.OnTime(0, true);
        Assert.False(tracker.HasPending);
        Assert.Equal([[0, 2]], Play(tracker, 1, 2));
        Assert.Equal([[2, 4]], Play(tracker, 3, 4));
        tracker.OnTime(6, true);
        // The paused tick closes [4, 6], and the tick at 20 only opens a new segment, so Take
        // returns just [4, 6].
        tracker.OnTime(6, false);
        tracker.OnTime(20, true);
        Assert.True(tracker.HasPending);
        Assert.Equal([[4, 6]], tracker.Take());
        Assert.False(tracker.HasPending);
    }
}
