/*
 * Allows a single running instance: a named mutex is tried without waiting, and if it is already
 * held, this process sets a named event and exits; otherwise it starts the Avalonia desktop app.
 */
using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;

namespace desktop
{
    class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // Initialized outside the try so the fatal handler below can log.
            desktop.Helpers.Logger.Initialize();
            try
            {
                using var mutex = new System.Threading.Mutex(false, "VelsaBexTrackerMutex");
                if (!mutex.WaitOne(TimeSpan.Zero, true))
                {
                    try
                    {
                        // Any failure to open or set the event is swallowed and the process still
                        // exits.
                        using var signal = System.Threading.EventWaitHandle.OpenExisting("VelsaBexTrackerShowSignal");
                        signal.Set();
                    }
                    catch {}
                    return;
                }
                
                BuildAvaloniaApp()
                    .StartWithClassicDesktopLifetime(args);
            }
            catch (Exception ex)
            {
                desktop.Helpers.Logger.LogFatal(ex, "Fatal application crash during Main runtime.");
            }
        }

        public static AppBuilder BuildAvaloniaApp()
            => AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .WithInterFont()
                .LogToTrace();
    }
}
