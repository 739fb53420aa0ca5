using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using desktop.Helpers;
using Xunit;

namespace desktop.Tests;

public class StartupTests
{
    [AvaloniaFact]
    public async Task Opens_on_the_sign_in_panel_with_the_version_and_offers_the_newer_release()
    {
        var window = Session.OpenWindow();

        Assert.True(window.LoginPanel.IsVisible);
        Assert.False(window.TrackingPanel.IsVisible);
        Assert.Equal("v1.0.0", window.lblVersion.Text);
        // The update window opens because the offered release is newer than v1.0.0.
        await Windows.Until(() => window.OwnedWindows.OfType<UpdateWindow>().Any());
    }

    [AvaloniaFact]
    public async Task A_fatal_error_is_written_to_the_log_and_reported_to_the_api()
    {
        Backend.EnsureStarted();
        Logger.Initialize();
        var marker = "Crash " + Guid.NewGuid();

        Logger.LogFatal(new InvalidOperationException(marker), "Fatal test crash.");

        Assert.Contains("FATAL Fatal test crash.", File.ReadAllText(Logger.LogFilePath));
        Assert.Contains(marker, File.ReadAllText(Logger.LogFilePath));
        // The crash report reaches the API asynchronously, so the test waits for it to appear in
        // the backend's log lines.
        await Windows.Until(() => Backend.Lines.Any(l => l.Contains("CRASH REPORT") && l.Contains(marker)));
    }
}
