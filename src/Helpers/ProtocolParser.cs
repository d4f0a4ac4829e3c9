using System;
using System.Text;

namespace PowerPulseWin.Helpers;

/// <summary>
/// The measurement package parsed from the device.
/// </summary>
public class ParsedPacket
{
    /// <summary>
    /// null when the packet has no "I:" field before "F:".
    /// </summary>
    public int? DeviceId { get; set; }  // 1, 2 or null
    public int Frequency { get; set; }
    public int Rssi      { get; set; }
    public bool IsScanEnd { get; set; }  // True if "SCAN_END" was received
}

/// <summary>
/// Parses the measurement packets sent by the device, framed by 0xFA 0xFA … 0xFB 0xFB
/// (payload: optional "I:n", then "F:freq" and "A:rssi", or "SCAN_END").
/// </summary>
public class ProtocolParser
{
    private readonly StringBuilder _buffer = new(512);

    public void Feed(byte[] data, int offset, int count)
    {
        for (int i = offset; i < offset + count; i++)
            _buffer.Append((char)data[i]);
    }

    public void Feed(byte[] data) => Feed(data, 0, data.Length);

    /// <summary>
    /// Extracts one complete packet from the internal buffer; returns null if there isn't enough data.
    /// </summary>
    public ParsedPacket? TryParseNext()
    {
        // Four chars is the smallest size that can hold both two-byte markers.
        while (_buffer.Length >= 4)
        {
            // Scan for start marker
            int start = -1;
            for (int i = 0; i < _buffer.Length - 1; i++)
            {
                if (_buffer[i] == (char)0xFA && _buffer[i + 1] == (char)0xFA)
                {
                    start = i + 2;
                    break;
                }
            }
            if (start == -1)
            {
                // No start marker — clear only if buffer is large
                if (_buffer.Length > 512) _buffer.Clear();
                return null;
            }

            // Find end marker
            int end = -1;
            for (int i = start; i < _buffer.Length - 1; i++)
            {
                if (_buffer[i] == (char)0xFB && _buffer[i + 1] == (char)0xFB)
                {
                    end = i;
                    break;
                }
            }
            if (end == -1) return null; // Full packet not yet arrived

            string packet = _buffer.ToString(start, end - start).Trim();
            // Drops everything up to and including the end marker, along with any junk before the
            // start marker.
            _buffer.Remove(0, end + 2);

            if (packet == "SCAN_END")
                return new ParsedPacket { IsScanEnd = true };

            // Parse I:n F:val A:val
            try
            {
                // "I:1 F:12345 A:-60" gives DeviceId 1, Frequency 12345 and Rssi -60.
                int iIdx = packet.IndexOf("I:");
                int fIdx = packet.IndexOf("F:");
                int aIdx = packet.IndexOf("A:");

                // Packets missing F: or A:, or with A: before F:, are consumed and skipped, and
                // the loop tries the next one.
                if (fIdx >= 0 && aIdx > fIdx)
                {
                    var pkt = new ParsedPacket();

                    if (iIdx >= 0 && fIdx > iIdx)
                    {
                        if (int.TryParse(packet.AsSpan(iIdx + 2, fIdx - iIdx - 2).Trim(' '), out int devId))
                            pkt.DeviceId = devId;
                    }

                    string freqStr = packet.Substring(fIdx + 2, aIdx - fIdx - 2).Trim();
                    string rssiStr = packet.Substring(aIdx + 2).Trim();

                    pkt.Frequency = int.Parse(freqStr);
                    pkt.Rssi      = int.Parse(rssiStr);
                    return pkt;
                }
            }
            catch { /* Skip malformed packets */ }
        }
        return null;
    }

    public void Clear() => _buffer.Clear();
}
