/*
 * Exercises DatabaseHelperProjeler against projelerim.db. Each project owns a grid of cells
 * addressed by step (Adim) and row (Sira), each cell holding a value (Deger). The tests cover the
 * seeded sample project "1", filling and updating cells, updating a project, deleting, and list
 * order.
 */
using PowerPulseWin.Database;
using Xunit;

namespace PowerPulseWin.Tests;

public class DatabaseHelperProjelerTests
{
    private readonly DatabaseHelperProjeler _db;

    /// <summary>
    /// xUnit builds a new instance for every test, so the file is deleted before each one. The
    /// helper then recreates it, holding only the sample project.
    /// </summary>
    public DatabaseHelperProjelerTests()
    {
        TestSetup.DeleteDatabase("projelerim.db");
        _db = new DatabaseHelperProjeler();
    }

    [Fact]
    public void ANewDatabaseHoldsTheSampleProject()
    {
        var sample = Assert.Single(_db.GetProjeList());

        Assert.Equal("1", sample.Id);
        Assert.Equal("Sample Project", sample.Adi);
        Assert.Equal(10, sample.Adim);
        Assert.Equal(10, sample.Sira);
        Assert.False(_db.TekProje());
    }

    [Fact]
    public void CellsOfANewProjectAreFilledUpdatedAndReadBack()
    {
        // A 3 by 2 grid takes six AddData calls, one per (Adim 0..2, Sira 0..1) pair, each
        // starting at 0.
        string id = _db.AddProjeAndGetId("Field", 3, 2);
        for (int s = 0; s < 3; s++)
            for (int r = 0; r < 2; r++)
                _db.AddData(id, s, r, 0);

        // A cell is addressed by project, Adim and Sira. Afterwards only cell (2,1) holds 42, and
        // the other five keep 0.
        _db.UpdateData(id, 2, 1, 42);

        var cells = _db.GetDataList(id);
        Assert.Equal(6, cells.Count);
        Assert.Equal(42, Assert.Single(cells, c => c.Adim == 2 && c.Sira == 1).Deger);
        Assert.All(cells.Where(c => c.Adim != 2 || c.Sira != 1), c => Assert.Equal(0, c.Deger));
        Assert.Equal("Field", _db.GetProje(id)?.Adi);
        Assert.True(_db.GrafikVarmi(_db.GetProje(id)!));
    }

    [Fact]
    public void UpdateProjeKeepsNameAndSize()
    {
        string id = _db.AddProjeAndGetId("Grid", 4, 5);
        var proje = _db.GetProje(id)!;
        proje.Adi = "Renamed";
        proje.Adim = 9;
        proje.AktifAdim = 3;
        proje.AktifSira = 2;

        // The test expects UpdateProje to store only the active step and row. The name and size
        // changed on the object are ignored, so the reread shows "Grid", 4 by 5, active at (3,2).
        _db.UpdateProje(proje);

        var stored = _db.GetProje(id)!;
        Assert.Equal(("Grid", 4, 5), (stored.Adi, stored.Adim, stored.Sira));
        Assert.Equal((3, 2), (stored.AktifAdim, stored.AktifSira));
    }

    [Fact]
    public void DeleteProjeRemovesTheProjectAndItsCellsButNotTheSample()
    {
        string id = _db.AddProjeAndGetId("Gone", 1, 1);
        _db.AddData(id, 0, 0, 5);
        _db.AddData("1", 0, 0, 7);

        // Deleting the new project removes its row and its cells. Deleting "1" is expected to
        // leave the sample and its one cell in place.
        _db.DeleteProje(id);
        _db.DeleteProje("1");

        Assert.Null(_db.GetProje(id));
        Assert.Empty(_db.GetDataList(id));
        Assert.NotNull(_db.GetProje("1"));
        Assert.Single(_db.GetDataList("1"));
    }

    [Fact]
    public void GetProjeListPutsTheNewestFirst()
    {
        // The project added first is listed after the newer one, and the sample comes last.
        _db.AddProje("Older", 2, 2, 0, 0);
        _db.AddProjeAndGetId("Newer", 2, 2);

        Assert.Equal(["Newer", "Older", "Sample Project"], _db.GetProjeList().Select(p => p.Adi));
    }
}
