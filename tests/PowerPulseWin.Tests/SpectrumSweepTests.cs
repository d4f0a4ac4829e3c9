using PowerPulseWin.Helpers;
using Xunit;

namespace PowerPulseWin.Tests;

public class SpectrumSweepTests
{
    [Fact]
    public void ScanEndCompletesTheSweepInFrequencyOrderWithTheLatestRssi()
    {
        var sweep = new SpectrumSweep();
        Assert.Null(sweep.Add(new ParsedPacket { Frequency = 300, Rssi = -40 }));
        Assert.Null(sweep.Add(new ParsedPacket { Frequency = 100, Rssi = -70 }));
        Assert.Null(sweep.Add(new ParsedPacket { Frequency = 300, Rssi = -20 }));

        var done = sweep.Add(new ParsedPacket { IsScanEnd = true });

        Assert.Equal([new(100, -70), new(300, -20)], done!);
        // The next sweep begins empty.
        sweep.Add(new ParsedPacket { Frequency = 200, Rssi = -1 });
        Assert.Equal([new(200, -1)], sweep.Add(new ParsedPacket { IsScanEnd = true })!);
    }
}
