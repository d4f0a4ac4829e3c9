namespace PowerPulseWin.Models;

/// <summary>
/// Represents a measurement session: total steps, rows and the active cursor positions.
/// </summary>
public class Proje
{
    public string Id       { get; set; } = "";
    public string Adi      { get; set; } = "";
    public int    Adim     { get; set; }
    public int    Sira     { get; set; }
    public int    AktifAdim{ get; set; }
    public int    AktifSira{ get; set; }

    public Proje() { }

    public Proje(string id, string adi, int adim, int sira, int aktifAdim, int aktifSira)
    {
        Id       = id;
        Adi      = adi;
        Adim     = adim;
        Sira     = sira;
        AktifAdim= aktifAdim;
        AktifSira= aktifSira;
    }
}

/// <summary>
/// Log chart data point: average, minimum and maximum RSSI with sample count.
/// </summary>
public class LogPoint
{
    public long   Timestamp { get; set; }
    public double AvgRssi   { get; set; }
    public double MinRssi   { get; set; }
    public double MaxRssi   { get; set; }
    public int    Count     { get; set; }

    public LogPoint(long timestamp, double avgRssi, double minRssi, double maxRssi, int count)
    {
        Timestamp = timestamp;
        AvgRssi   = avgRssi;
        MinRssi   = minRssi;
        MaxRssi   = maxRssi;
        Count     = count;
    }
}

/// <summary>
/// Raw (unfiltered) single reading as a row in the analysis table.
/// </summary>
public class RawReading
{
    public long Timestamp  { get; set; }
    public int  FreqKhz    { get; set; }
    public int  Rssi       { get; set; }
    public double RssiDb   { get; set; }
    public int  DeviceId   { get; set; }

    public RawReading(long timestamp, int freqKhz, int rssi, double rssiDb, int deviceId)
    {
        Timestamp = timestamp;
        FreqKhz   = freqKhz;
        Rssi      = rssi;
        RssiDb    = rssiDb;
        DeviceId  = deviceId;
    }
}
