using System.Text;
using PowerPulseWin.Helpers;
using Xunit;

namespace PowerPulseWin.Tests;

public class ProtocolParserTests
{
    /// <summary>
    /// Wraps the payload in both markers. For example, "F:5 A:9" becomes 2 + 7 + 2 = 11 bytes.
    /// </summary>
    private static byte[] Frame(string payload) => [0xFA, 0xFA, .. Encoding.ASCII.GetBytes(payload), 0xFB, 0xFB];

    [Fact]
    public void ParsesDeviceFrequencyAndRssi()
    {
        var parser = new ProtocolParser();
        parser.Feed(Frame("I:1 F:12345 A:-60"));

        var pkt = parser.TryParseNext();

        Assert.NotNull(pkt);
        Assert.Equal(1, pkt.DeviceId);
        Assert.Equal(12345, pkt.Frequency);
        Assert.Equal(-60, pkt.Rssi);
        Assert.False(pkt.IsScanEnd);
        // The buffer is drained after the only frame, so the next call gives null.
        Assert.Null(parser.TryParseNext());
    }

    [Fact]
    public void MarksScanEnd()
    {
        var parser = new ProtocolParser();
        parser.Feed(Frame("SCAN_END"));

        Assert.True(parser.TryParseNext()?.IsScanEnd);
    }

    [Fact]
    public void WaitsForAPacketSplitAcrossTwoFeeds()
    {
        var parser = new ProtocolParser();
        var frame = Frame("F:700 A:-42");
        // The first 6 bytes are the two start markers plus "F:70", so the frame is incomplete and
        // null is expected. The remaining bytes complete it.
        parser.Feed(frame, 0, 6);
        Assert.Null(parser.TryParseNext());

        parser.Feed(frame, 6, frame.Length - 6);
        var pkt = parser.TryParseNext();

        Assert.Equal(700, pkt?.Frequency);
        Assert.Equal(-42, pkt?.Rssi);
    }

    [Fact]
    public void SkipsJunkBeforeTheStartMarker()
    {
        var parser = new ProtocolParser();
        // The text "noise" and a stray end marker before the first start marker are expected to be
        // discarded.
        parser.Feed([.. Encoding.ASCII.GetBytes("noise"), 0xFB, .. Frame("F:5 A:9")]);

        Assert.Equal(5, parser.TryParseNext()?.Frequency);
    }

    [Fact]
    public void SkipsAMalformedPacketAndParsesTheNext()
    {
        var parser = new ProtocolParser();
        // The first frame has a non-numeric frequency and the second lists A before F. Both are
        // expected to be skipped, so the first packet returned comes from the third frame.
        parser.Feed([.. Frame("F:abc A:1"), .. Frame("A:3 F:4"), .. Frame("F:250 A:-7")]);

        var pkt = parser.TryParseNext();

        Assert.Equal(250, pkt?.Frequency);
        Assert.Equal(-7, pkt?.Rssi);
    }

    [Fact]
    public void WithoutADeviceFieldTheDeviceIdIsNull()
    {
        var parser = new ProtocolParser();
        parser.Feed(Frame("F:100 A:-50"));

        var pkt = parser.TryParseNext();

        Assert.NotNull(pkt);
        Assert.Null(pkt.DeviceId);
    }
}
