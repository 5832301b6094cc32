/*
 * Checks that SxMonitorRow highlights a changed value and that RefreshHighlight clears it one
 * second later.
 */
using SxKonfigTool.App;

namespace SxKonfigTool.Tests;

public class SxMonitorRowTests
{
    [Fact]
    public void ChangedValueIsHighlightedForOneSecond()
    {
        var start = DateTimeOffset.Now;
        var row = new SxMonitorRow(5);
        row.Update(3, start);
        Assert.False(row.IsHighlighted);

        row.Update(4, start);
        Assert.True(row.IsHighlighted);
        row.RefreshHighlight(start.AddMilliseconds(999));
        Assert.True(row.IsHighlighted);
        // The highlight ends exactly one second after the change, while 999 ms still shows it.
        row.RefreshHighlight(start.AddSeconds(1));
        Assert.False(row.IsHighlighted);
        Assert.Equal((byte)4, row.Value);
    }
}
