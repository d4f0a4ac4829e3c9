/*
 * Sends six frames through a ProtocolParser into SpectrumSweep.Add. Add returns the collected
 * frequency/RSSI pairs when a SCAN_END packet arrives, and null otherwise.
 */
using System.Text;
using PowerPulseWin.Helpers;
using Xunit;

namespace PowerPulseWin.Tests;

/// <summary>The band spectrum and FFT 3D job: device packets, parsed, collected into sweeps.</summary>
public class SpectrumSweepTests
{
    [Fact]
    public void ScanEndCompletesTheSweepInFrequencyOrderWithTheLatestRssi()
    {
        var parser = new ProtocolParser();
        var sweep = new SpectrumSweep();
        var completed = new List<List<KeyValuePair<int, int>>>();
        // 300 kHz arrives first and twice. The sweep is expected to sort it after 100 and keep
        // only its latest RSSI, -20, in place of -40.
        foreach (var payload in new[] { "F:300 A:-40", "F:100 A:-70", "F:300 A:-20", "SCAN_END", "F:200 A:-1", "SCAN_END" })
            parser.Feed([0xFA, 0xFA, .. Encoding.ASCII.GetBytes(payload), 0xFB, 0xFB]);

        // The loop stops when the parser returns null, and the { } pattern keeps only completed
        // sweeps.
        for (var pkt = parser.TryParseNext(); pkt != null; pkt = parser.TryParseNext())
            if (sweep.Add(pkt) is { } done) completed.Add(done);

        Assert.Equal(2, completed.Count);
        Assert.Equal([new(100, -70), new(300, -20)], completed[0]);
        // The next sweep begins empty.
        Assert.Equal([new(200, -1)], completed[1]);
    }
}
