using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using Xunit;

// The settings and both databases live in one per-user folder, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PowerPulseWin.Tests;

internal static class TestSetup
{
    /// <summary>Points the per-user ApplicationData folder at a fresh temporary folder for the run.</summary>
    [ModuleInitializer]
    internal static void UseTemporaryAppData()
    {
        var dir = Path.Combine(Path.GetTempPath(), "PowerPulseWin.Tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dir, "PowerPulseWin"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
    }

    /// <summary>Deletes a database file of the program, so the next helper creates it anew.</summary>
    internal static void DeleteDatabase(string fileName)
    {
        SqliteConnection.ClearAllPools();
        File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PowerPulseWin", fileName));
    }
}
