/*
 * Checks that the static AppSettings properties return what was written and also persist it to a
 * settings.json file in the per-user ApplicationData folder. Stored reads that file directly so
 * the tests can see the stored form. The settings are static and the file is shared, so a key
 * written by one test stays set for the others.
 */
using System.Text.Json;
using PowerPulseWin.Helpers;
using Xunit;

namespace PowerPulseWin.Tests;

public class AppSettingsTests
{
    /// <summary>
    /// Reads and parses the whole file on each call. GetProperty throws if the key is absent, which
    /// fails the test.
    /// </summary>
    private static JsonElement Stored(string key)
    {
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PowerPulseWin", "settings.json");
        return JsonDocument.Parse(File.ReadAllText(file)).RootElement.GetProperty(key);
    }

    [Fact]
    public void WrittenValuesAreReadBackAndSaved()
    {
        AppSettings.DeviceAddress = "AA:BB:CC:DD:EE:FF";
        AppSettings.Balance = 7;
        AppSettings.Reverse = true;

        Assert.Equal("AA:BB:CC:DD:EE:FF", AppSettings.DeviceAddress);
        Assert.Equal(7, AppSettings.Balance);
        Assert.True(AppSettings.Reverse);
        Assert.Equal("AA:BB:CC:DD:EE:FF", Stored("deviceAddress").GetString());
        Assert.Equal(7, Stored("balance").GetInt32());
    }

    [Fact]
    public void BaudRateIsStoredAsTextAndParsesBack()
    {
        AppSettings.BaudRate = 9600;

        // BaudRate is an int property, yet the test expects the JSON to hold the text "9600"
        // rather than a number. Reading the property parses it back to 9600.
        Assert.Equal("9600", Stored("baudRate").GetString());
        Assert.Equal(9600, AppSettings.BaudRate);
    }

    [Fact]
    public void AbsentKeysGiveTheirDefaults()
    {
        // For an unknown key, GetString gives null while GetInt falls back to the default passed
        // in. The named defaults below hold only because no test writes those keys.
        Assert.Null(AppSettings.GetString("absent_key"));
        Assert.Equal(5, AppSettings.GetInt("absent_key", 5));
        Assert.Equal(31964, AppSettings.VarsayilanSinyal);
        Assert.Equal("1", AppSettings.DefaultProjeId);
        Assert.Equal("single", AppSettings.DeviceMode);
        Assert.Equal(10, AppSettings.DeviceCount);
        Assert.Equal("", AppSettings.Language);
    }
}
