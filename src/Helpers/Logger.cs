using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using desktop.Configuration;
using desktop.Services;

namespace desktop.Helpers;

/// <summary>Writes the program's log file and reports fatal errors to the web API.</summary>
public static class Logger
{
    public static string LogFilePath { get; private set; }

    public static void Initialize()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelsaBex");
        Directory.CreateDirectory(folder);
        LogFilePath = Path.Combine(folder, "app.log");
        Write("INFO", $"Application started (v{AppConfig.Instance.AppVersion})");

        AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            LogFatal(e.ExceptionObject as Exception ?? new Exception(Convert.ToString(e.ExceptionObject)), "Unhandled exception.");
        TaskScheduler.UnobservedTaskException += (s, e) =>
        {
            LogFatal(e.Exception, "Unobserved task exception.");
            e.SetObserved();
        };
    }

    public static void LogFatal(Exception ex, string message)
    {
        var crashedAt = DateTime.Now;
        Write("FATAL", $"{message}{Environment.NewLine}{ex}");

        // Runs on the thread pool so waiting for it cannot deadlock a UI thread that crashed.
        var api = new ApiClient(AppConfig.Instance.ApiBaseUrl);
        var reported = Task.Run(() => api.ReportCrashAsync(ex.Message, ex.StackTrace ?? "", ex.GetType().FullName,
            AppConfig.Instance.AppVersion, RuntimeInformation.OSDescription, Environment.MachineName, crashedAt)).GetAwaiter().GetResult();
        if (!reported) Write("WARN", "The crash report could not be sent.");
    }

    private static void Write(string level, string text)
    {
        try
        {
            File.AppendAllText(LogFilePath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {level} {text}{Environment.NewLine}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[LOGGER] {level} {text} (log file not written: {ex.Message})");
        }
    }
}
