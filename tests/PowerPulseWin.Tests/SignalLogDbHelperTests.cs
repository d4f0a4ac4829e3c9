/*
 * Tests SignalLogDbHelper on a fresh signal_log.db, seeded before each test with four readings.
 * Each reading holds a millisecond timestamp, a frequency in kHz, a raw RSSI, an RSSI in dB and a
 * device id. The tests cover bucketed aggregates, raw rows, deletion and the frequency list.
 */
using PowerPulseWin.Database;
using Xunit;

namespace PowerPulseWin.Tests;

public class SignalLogDbHelperTests
{
    private readonly SignalLogDbHelper _db;

    public SignalLogDbHelperTests()
    {
        TestSetup.DeleteDatabase("signal_log.db");
        _db = new SignalLogDbHelper();
        // Three readings fall in the first 60 000 ms bucket and the 61 000 one in the second.
        // Frequency 100 has three readings and frequency 200 has one.
        _db.InsertReading(1_000, 100, -10, 20, 1);
        _db.InsertReading(2_000, 100, -20, 26, 1);
        _db.InsertReading(1_500, 200, -40, 32, 2);
        _db.InsertReading(61_000, 100, -30, 29.5, 1);
    }

    [Fact]
    public void AggregatesEachBucketForOneOrAllFrequencies()
    {
        // Frequency 0 takes every frequency. Bucket 0 holds -10, -20 and -40, giving an average of
        // -70/3, a minimum of -40, a maximum of -10 and a count of 3. Buckets are stamped with
        // their start, 0 and 60 000.
        var all = _db.GetAggregatedData(0, 0, 100_000, 60_000);
        Assert.Equal(2, all.Count);
        Assert.Equal((0L, -70 / 3.0, -40.0, -10.0, 3), (all[0].Timestamp, all[0].AvgRssi, all[0].MinRssi, all[0].MaxRssi, all[0].Count));
        Assert.Equal((60_000L, 1), (all[1].Timestamp, all[1].Count));

        // Only the 1 000 and 2 000 readings for frequency 100 fall in range: -10 and -20 average
        // to -15.
        var one = _db.GetAggregatedData(100, 0, 59_999, 60_000);
        var bucket = Assert.Single(one);
        Assert.Equal((-15.0, -20.0, -10.0, 2), (bucket.AvgRssi, bucket.MinRssi, bucket.MaxRssi, bucket.Count));
    }

    [Fact]
    public void RawDataComesNewestFirstWithinTheLimit()
    {
        // Rows come newest first, and the limit of 2 keeps 61 000 and 2 000. Below, a limit of 0
        // still returns the single reading for frequency 200.
        var rows = _db.GetRawData(0, 0, 100_000, 2);

        Assert.Equal([61_000L, 2_000L], rows.Select(r => r.Timestamp));
        Assert.Equal((100, -30, 29.5, 1), (rows[0].FreqKhz, rows[0].Rssi, rows[0].RssiDb, rows[0].DeviceId));
        Assert.Equal([1_500L], _db.GetRawData(200, 0, 100_000, 0).Select(r => r.Timestamp));
    }

    [Fact]
    public void DeleteOlderThanKeepsAReadingStampedAtTheBound()
    {
        // Only the 1 000 reading is strictly older than the bound, so the count is 1. Export lists
        // the remaining rows oldest first.
        Assert.Equal(1, _db.DeleteOlderThan(1_500));

        Assert.Equal([1_500L, 2_000L, 61_000L], _db.GetAllDataForExport().Select(r => r.Timestamp));
    }

    [Fact]
    public void ListsTheLoggedFrequenciesInOrderAndDeletesAll()
    {
        // The logged frequencies come back distinct and in ascending order.
        Assert.Equal([100, 200], _db.GetLoggedFrequencies());
        Assert.Equal(4, _db.GetTotalCount());

        _db.DeleteAll();

        Assert.Equal(0, _db.GetTotalCount());
        Assert.Empty(_db.GetLoggedFrequencies());
    }
}
