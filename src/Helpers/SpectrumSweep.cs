using System.Collections.Generic;
using System.Linq;

namespace PowerPulseWin.Helpers;

/// <summary>
/// Collects the readings of one device sweep, keyed by frequency (a repeated frequency keeps its
/// latest RSSI), until the device marks the sweep's end with SCAN_END.
/// </summary>
public class SpectrumSweep
{
    private readonly SortedDictionary<int, int> _readings = new();

    /// <summary>
    /// Adds a reading and returns null; a SCAN_END instead returns the completed sweep as
    /// (frequency, RSSI) pairs in ascending frequency, and a new sweep begins.
    /// </summary>
    public List<KeyValuePair<int, int>>? Add(ParsedPacket pkt)
    {
        if (!pkt.IsScanEnd)
        {
            _readings[pkt.Frequency] = pkt.Rssi;
            return null;
        }
        var sweep = _readings.ToList();
        _readings.Clear();
        return sweep;
    }
}
