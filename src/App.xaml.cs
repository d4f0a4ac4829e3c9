/*
 * At startup, installs crash reporting, then applies the saved interface language, falling back to
 * English when none is stored. Finally it shows any crash report left pending in a message box and
 * clears it.
 */
using System.Windows;
using PowerPulseWin.Helpers;

namespace PowerPulseWin
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            CrashReporter.Install();

            // Kayıtlı dil yoksa İngilizce kullanılır
            string lang = AppSettings.Language;
            if (string.IsNullOrEmpty(lang))
                lang = "en";
            LocaleHelper.ApplyLocale(lang);

            if (CrashReporter.HasPendingCrash())
            {
                MessageBox.Show(CrashReporter.GetPendingCrashReport(), Constants.AppName);
                CrashReporter.ClearPendingCrash();
            }
        }
    }
}
