using System;
using System.Globalization;
using System.Linq;
using System.Resources;
using System.Threading;
using System.Windows;

namespace PowerPulseWin.Helpers;

/// <summary>
/// Centrally manages language changes: thread culture + resource dictionary swap.
/// </summary>
public static class LocaleHelper
{
    // All supported language codes
    public static readonly string[] LangCodes =
        { "en","de","fr","ru","zh","ar","fa","sq","tr","ja","ko","it","es","nb","sv","fi","el" };

    /// <summary>
    /// LangCodes, LangNames and LangFlags are parallel arrays indexed together and must stay the
    /// same length and order.
    /// </summary>
    public static readonly string[] LangNames =
        { "English","Deutsch","Français","Русский","中文","العربية","فارسی","Shqip",
          "Türkçe","日本語","한국어","Italiano","Español","Norsk","Svenska","Suomi","Ελληνικά" };

    public static readonly string[] LangFlags =
        { "🇬🇧","🇩🇪","🇫🇷","🇷🇺","🇨🇳","🇸🇦","🇮🇷","🇦🇱",
          "🇹🇷","🇯🇵","🇰🇷","🇮🇹","🇪🇸","🇳🇴","🇸🇪","🇫🇮","🇬🇷" };

    /// <summary>Returns the flag emoji for the language code (English flag if unknown).</summary>
    public static string GetFlagForLang(string langCode)
    {
        for (int i = 0; i < LangCodes.Length; i++)
            if (LangCodes[i] == langCode) return LangFlags[i];
        return LangFlags[0];
    }

    /// <summary>
    /// Applies the given language code to the entire application.
    /// If no language is given, English is used.
    /// </summary>
    public static void ApplyLocale(string langCode)
    {
        // Null or empty becomes English.
        if (string.IsNullOrEmpty(langCode))
            langCode = "en";

        try
        {
            // An unknown culture code is ignored, keeping the previous culture, but the dictionary
            // load is still attempted.
            var culture = new CultureInfo(langCode);
            CultureInfo.CurrentCulture    = culture;
            CultureInfo.CurrentUICulture  = culture;
            Thread.CurrentThread.CurrentCulture   = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
        }
        catch { }

        LoadStringResources(langCode);
    }

    private static void LoadStringResources(string langCode)
    {
        var app = Application.Current;
        if (app is null) return;

        // Remove old locale dictionaries
        var toRemove = app.Resources.MergedDictionaries
            .Where(d => d.Source?.ToString().Contains("Locales/") == true)
            .ToList();

        foreach (var d in toRemove)
            app.Resources.MergedDictionaries.Remove(d);

        // Add the new locale dictionary from the Strings.xx.xaml files
        var uri = new Uri($"Resources/Locales/Strings.{langCode}.xaml", UriKind.Relative);
        try
        {
            // Setting Source loads the XAML at once, so a missing file throws here and the English
            // fallback is used.
            var dict = new ResourceDictionary { Source = uri };
            app.Resources.MergedDictionaries.Add(dict);
        }
        catch
        {
            // Fallback to English
            try
            {
                var dict = new ResourceDictionary { Source = new Uri("Resources/Locales/Strings.en.xaml", UriKind.Relative) };
                app.Resources.MergedDictionaries.Add(dict);
            }
            catch { }
        }
    }

    /// <summary>
    /// Looks up the string resource for the key in the current language dictionary and formats it with args;
    /// if the key is not found, the key itself is returned.
    /// </summary>
    public static string S(string key, params object[] args)
    {
        var app = Application.Current;
        if (app is not null && app.Resources.Contains(key))
        {
            string val = app.Resources[key]?.ToString() ?? key;
            // With args, val must be a valid format string; string.Format throws on a bad
            // placeholder.
            return args.Length > 0 ? string.Format(val, args) : val;
        }
        return key;
    }
}
