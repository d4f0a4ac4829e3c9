/*
 * Persists typed settings as a JSON object of key/value pairs in a file under the user's
 * application-data folder. The first read loads the file into a dictionary cache, and every later
 * read and write goes through that cache. Each setter replaces one entry and then rewrites the
 * whole file. The typed getters read stored JSON elements leniently and fall back to a default.
 * The properties wrap fixed keys, taking most of their defaults from Constants.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace PowerPulseWin.Helpers;

/// <summary>
/// SharedPreferences ("MyPrefs") replacement.
/// All settings are stored as key/value pairs in %APPDATA%\PowerPulseWin\settings.json.
/// </summary>
public static class AppSettings
{
    /// <summary>
    /// Nothing creates this folder until the first Save, so reading never touches the disk beyond
    /// checking whether the file exists.
    /// </summary>
    private static readonly string SettingsDir  =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PowerPulseWin");
    private static readonly string SettingsFile = Path.Combine(SettingsDir, "settings.json");

    /// <summary>
    /// Null until the first Load. After that it is the working copy, and the file is not read
    /// again, so edits made to the file afterwards are not seen.
    /// </summary>
    private static Dictionary<string, JsonElement>? _cache;
    private static readonly object _lock = new();

    private static Dictionary<string, JsonElement> Load()
    {
        lock (_lock)
        {
            if (_cache is not null) return _cache;
            // A missing file gives an empty dictionary. The file itself is first written by the
            // first Set.
            if (!File.Exists(SettingsFile)) { _cache = new(); return _cache; }
            var json = File.ReadAllText(SettingsFile);
            // A file holding the JSON literal null deserializes to null, so it is treated like an
            // empty settings file.
            _cache = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json) ?? new();
            return _cache;
        }
    }

    private static void Save()
    {
        lock (_lock)
        {
            Directory.CreateDirectory(SettingsDir);
            var options = new JsonSerializerOptions { WriteIndented = true };
            // Serialize the dictionary to JSON and save
            string raw  = JsonSerializer.Serialize(_cache, options);
            // Every Set rewrites the complete file, so each setter costs a full serialize and
            // write.
            File.WriteAllText(SettingsFile, raw);
        }
    }

    // ── Read methods ─────────────────────────────────────────────────────────

    public static string? GetString(string key, string? defaultValue = null)
    {
        var c = Load(); 
        if (c.TryGetValue(key, out var el))
        {
            // For example, a stored 5 comes back as "5", true as "true", and a JSON null as
            // "null".
            if (el.ValueKind != JsonValueKind.String)
            {
                // Non-string values are returned as their raw JSON text.
                return el.GetRawText();
            }
            return el.GetString();
        }
        return defaultValue;
    }

    public static int GetInt(string key, int defaultValue = 0)
    {
        var c = Load();
        if (c.TryGetValue(key, out var el))
        {
            if (el.ValueKind == JsonValueKind.Number) return el.GetInt32();
            // A string such as "42" parses to 42. A string such as "abc" falls through to the
            // default.
            if (el.ValueKind == JsonValueKind.String && int.TryParse(el.GetString(), out int v)) return v;
        }
        return defaultValue;
    }

    public static bool GetBool(string key, bool defaultValue = false)
    {
        var c = Load();
        if (c.TryGetValue(key, out var el))
        {
            // Only real JSON booleans count here. A stored string "true" returns the default.
            if (el.ValueKind == JsonValueKind.True)  return true;
            if (el.ValueKind == JsonValueKind.False) return false;
        }
        return defaultValue;
    }

    // ── Writing methods ─────────────────────────────────────────────────────────

    public static void Set(string key, string value)
    {
        // Calling Load first ensures the cache exists before Save serializes it.
        Load()[key] = JsonSerializer.SerializeToElement(value); 
        Save();
    }

    public static void Set(string key, int value)
    {
        Load()[key] = JsonSerializer.SerializeToElement(value);
        Save();
    }

    public static void Set(string key, bool value)
    {
        Load()[key] = JsonSerializer.SerializeToElement(value);
        Save();
    }

    // ── Commonly used keys (parallel to Android SharedPreferences) ────────────

    public static string? DeviceAddress
    {
        get => GetString("deviceAddress");
        // A null is stored as an empty string, so later reads return "" rather than null.
        set => Set("deviceAddress", value ?? "");
    }

    public static string DefaultProjeId
    {
        get => GetString("varsayilanProje", "1") ?? "1";
        set => Set("varsayilanProje", value);
    }

    public static int VarsayilanSinyal
    {
        get => GetInt("varsayilanSinyal", Constants.DefaultVarsayilanSinyal);
        set => Set("varsayilanSinyal", value);
    }

    public static int Balance
    {
        get => GetInt("balance", Constants.DefaultBalance);
        set => Set("balance", value);
    }

    public static int Threshold
    {
        get => GetInt("threshold", Constants.DefaultThreshold);
        set => Set("threshold", value);
    }

    /// <summary>Serial communication baud rate — default 115200.</summary>
    public static int BaudRate
    {
        // Because GetString returns the raw text of numbers, both "115200" and 115200 parse.
        // Unparseable text gives Constants.DefaultBaudRate.
        get { var s = GetString("baudRate"); return s != null && int.TryParse(s, out int v) ? v : Constants.DefaultBaudRate; }
        // Stored as a string, unlike Balance or Threshold, which are stored as JSON numbers.
        set => Set("baudRate", value.ToString());
    }

    public static string DeviceMode
    {
        get => GetString("deviceMode", Constants.DefaultDeviceMode) ?? Constants.DefaultDeviceMode;
        set => Set("deviceMode", value);
    }

    public static int DeviceCount
    {
        get { var s = GetString("deviceCount"); return s != null && int.TryParse(s, out int v) ? v : Constants.DefaultDeviceCount; }
        set => Set("deviceCount", value.ToString());
    }

    /// <summary>Language preference ("" = not set).</summary>
    public static string Language
    {
        get => GetString("app_language", "") ?? "";
        set => Set("app_language", value);
    }

    // ── Extra shared configuration ────────────

    /// <summary>True if the left/right mapping is reversed.</summary>
    public static bool Reverse
    {
        get => GetBool("reverse");
        set => Set("reverse", value);
    }
}
