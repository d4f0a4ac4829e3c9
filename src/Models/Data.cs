namespace PowerPulseWin.Models;

/// <summary>
/// Represents a single measured value of a project at a given step and position.
/// </summary>
public class Data
{
    public int    Id        { get; set; }
    public string ProjeId   { get; set; } = "";
    public int    Adim      { get; set; }
    public int    Sira      { get; set; }
    public int    Deger     { get; set; }

    public Data() { }

    public Data(int id, string projeId, int adim, int sira, int deger)
    {
        Id      = id;
        ProjeId = projeId;
        Adim    = adim;
        Sira    = sira;
        Deger   = deger;
    }
}
