using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace PowerPulseWin.Helpers;

/// <summary>
/// Collects unhandled exceptions from all three sources (AppDomain, Dispatcher, Task) in a single file,
/// so that a pending crash report can be read and sent after the next start.
/// </summary>
public static class CrashReporter
{
    private static readonly string CrashDir  = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "PowerPulseWin", "crash");
    private static readonly string CrashFile = Path.Combine(CrashDir, "pending_crash_report.txt");

    /// <summary>Installs handlers when the application starts.</summary>
    public static void Install()
    {
        AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
        {
            if (args.ExceptionObject is Exception ex)
                WriteCrashReport(ex);
        };

        // This event is fired if an unhandled exception occurs on the UI thread.
        System.Windows.Application.Current.DispatcherUnhandledException += (sender, args) =>
        {
            WriteCrashReport(args.Exception);
            // Marking the exception handled keeps the app from terminating on UI-thread
            // exceptions.
            args.Handled = true; // the user can see it and close the app safely
        };

        // asynchronous (Task.Run) exceptions may not otherwise be captured
        TaskScheduler.UnobservedTaskException += (sender, args) =>
        {
            WriteCrashReport(args.Exception);
            // Marking the exception observed stops an unobserved task exception from escalating to
            // process termination.
            args.SetObserved();
        };
    }

    /// <summary>Returns true if a non-empty crash report is pending.</summary>
    public static bool HasPendingCrash() => File.Exists(CrashFile) && new FileInfo(CrashFile).Length > 0;

    /// <summary>Reads and returns the entire crash report if one is pending; otherwise null.</summary>
    public static string? GetPendingCrashReport()
    {
        if (!HasPendingCrash()) return null;
        return File.ReadAllText(CrashFile);
    }

    /// <summary>Deletes the pending crash report.</summary>
    public static void ClearPendingCrash()
    {
        if (File.Exists(CrashFile)) File.Delete(CrashFile);
    }

    private static void WriteCrashReport(Exception ex)
    {
        try
        {
            Directory.CreateDirectory(CrashDir);

            var sb = new StringBuilder();
            sb.AppendLine($"Time: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"Thread: {Thread.CurrentThread.Name ?? "unknown"}");
            sb.AppendLine($"OS: {Environment.OSVersion}");
            sb.AppendLine($"App: {Constants.AppVersion} ({Constants.VersionCode})");
            sb.AppendLine();
            sb.AppendLine("Stacktrace:");
            sb.AppendLine(ex.ToString());

            // Each report overwrites the file, so only the latest crash is kept.
            File.WriteAllText(CrashFile, sb.ToString());
        }
        catch
        {
            // If writing also fails, nothing can be done.
        }
    }
}
