/*
 * Fills the language, baud-rate and device-mode controls from AppSettings when the window is
 * built, then writes each change back to AppSettings as the user makes it. A language change is
 * also applied at once through LocaleHelper. The _initializing flag stays true while the
 * constructor sets the first selections, so the change handlers ignore those selections. Only the
 * device count waits for OK, where it is saved if multi mode is chosen and the text parses to at
 * least 1.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PowerPulseWin.Helpers;

namespace PowerPulseWin.Views;

public partial class SettingsDialog : Window
{
    /// <summary>
    /// Cleared only at the end of the constructor; every change handler returns early while it is
    /// true.
    /// </summary>
    private bool _initializing = true;

    public SettingsDialog()
    {
        // Must run first so that cmbLanguage and the other named controls exist before the loaders
        // fill them.
        InitializeComponent();
        LoadLanguages();
        LoadBaudRates();
        LoadDeviceMode();
        _initializing = false;
    }

    private void LoadLanguages()
    {
        var currentLang = AppSettings.Language;
        var baseDir = AppContext.BaseDirectory;

        // Items are added in LangCodes order, so a combo index maps straight back to a code in
        // CmbLanguage_SelectionChanged; LangNames is read with the same index.
        for (int i = 0; i < LocaleHelper.LangCodes.Length; i++)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };

            // Load flag image
            var flagPath = Path.Combine(baseDir, "Assets", "Flags",
                LocaleHelper.LangCodes[i] + ".png");
            // A missing flag file leaves the entry as text only.
            if (File.Exists(flagPath))
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(flagPath, UriKind.Absolute);
                // OnLoad reads the whole image during EndInit, so the file is not held open
                // afterwards.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                var img = new Image
                {
                    Source = bmp,
                    Width = 32, Height = 22,
                    Stretch = Stretch.UniformToFill,
                    Margin = new Thickness(0, 0, 10, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
                panel.Children.Add(img);
            }

            panel.Children.Add(new TextBlock
            {
                Text = LocaleHelper.LangNames[i],
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 14
            });

            cmbLanguage.Items.Add(panel);
            // If no code matches, SelectedIndex stays -1 and nothing shows as selected.
            if (LocaleHelper.LangCodes[i] == currentLang)
                cmbLanguage.SelectedIndex = i;
        }
    }

    private void LoadBaudRates()
    {
        var current = AppSettings.BaudRate;
        foreach (var br in Constants.BaudRates)
            cmbBaudRate.Items.Add($"{br} baud");

        var idx = Array.IndexOf(Constants.BaudRates, current);
        // A saved rate that is not in the list falls back to the position of DefaultBaudRate; a
        // stored 1234 gives idx -1, so the default is selected.
        cmbBaudRate.SelectedIndex = idx >= 0 ? idx : Array.IndexOf(Constants.BaudRates, Constants.DefaultBaudRate);
    }

    private void LoadDeviceMode()
    {
        var mode = AppSettings.DeviceMode;
        if (mode == "multi")
        {
            rbMulti.IsChecked = true;
            pnlDeviceCount.Visibility = Visibility.Visible;
        }
        else
        {
            rbSingle.IsChecked = true;
        }

        // The count text is filled in either mode, but its panel is made visible only for multi.
        var count = AppSettings.GetInt("deviceCount", Constants.DefaultDeviceCount);
        txtDeviceCount.Text = count.ToString();
    }

    private void CmbLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_initializing || cmbLanguage.SelectedIndex < 0) return;
        var newLang = LocaleHelper.LangCodes[cmbLanguage.SelectedIndex];
        AppSettings.Language = newLang;
        LocaleHelper.ApplyLocale(newLang);
    }

    private void CmbBaudRate_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_initializing || cmbBaudRate.SelectedIndex < 0) return;
        AppSettings.BaudRate = Constants.BaudRates[cmbBaudRate.SelectedIndex];
    }

    private void DeviceMode_Changed(object sender, RoutedEventArgs e)
    {
        if (_initializing) return;
        // Both radio buttons share this handler, and reading rbMulti covers whichever one was
        // checked.
        var multi = rbMulti.IsChecked == true;
        AppSettings.Set("deviceMode", multi ? "multi" : "single");
        pnlDeviceCount.Visibility = multi ? Visibility.Visible : Visibility.Collapsed;
    }

    private void BtnAbout_Click(object sender, RoutedEventArgs e)
    {
        // Show the About view in the main window and close this dialog.
        MainWindow.Instance?.NavigateTo(new AboutView(), addToStack: false);
        DialogResult = true;
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        // Bad or zero text is dropped silently; "0" or "abc" keep the saved count, while " 4 " is
        // trimmed and saved as 4.
        if (rbMulti.IsChecked == true &&
            int.TryParse(txtDeviceCount.Text.Trim(), out var count) && count >= 1)
        {
            AppSettings.Set("deviceCount", count);
        }
        DialogResult = true;
    }
}
