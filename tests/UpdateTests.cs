using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using desktop.Configuration;
using desktop.Services;
using Xunit;

namespace desktop.Tests;

public class UpdateTests
{
    /// <summary>
    /// Collects every progress value the download reports, so the last one can be checked.
    /// </summary>
    private class Percents : IProgress<int>
    {
        public readonly List<int> Reported = new();
        public void Report(int value) => Reported.Add(value);
    }

    [AvaloniaFact]
    public async Task A_manual_check_opens_the_update_window_with_the_release()
    {
        var window = Session.OpenWindow();
        await Windows.Until(() => window.OwnedWindows.OfType<UpdateWindow>().Any());
        // The start-up check has already opened an update window, so it is closed first and Single
        // below finds only the manual one.
        foreach (var automatic in window.OwnedWindows.OfType<UpdateWindow>().ToList()) automatic.Close();

        Private.Call(window, "LblVersion_PointerPressed", null, null);
        await Windows.Until(() => window.OwnedWindows.OfType<UpdateWindow>().Any());

        var update = window.OwnedWindows.OfType<UpdateWindow>().Single();
        Assert.Equal("Version 10.0", update.lblVersion.Text);
        Assert.Equal("Faster start-up, a clearer history window and several bug fixes.", update.txtReleaseNotes.Text);
        Assert.Equal("Jan 10, 2025", update.lblDate.Text);
        Assert.Equal($"{new FileInfo(Path.Combine(Backend.Folder, "installer.sh")).Length / 1024.0 / 1024.0:F1} MB", update.lblSize.Text);
        // The seed marks the release critical, so the badge shows and the Later button cannot be
        // pressed.
        Assert.True(update.CriticalBadge.IsVisible);
        Assert.False(update.btnLater.IsEnabled);
        update.Close();
    }

    [AvaloniaFact]
    public async Task The_download_reports_progress_to_100_and_leaves_the_whole_installer()
    {
        Backend.EnsureStarted();
        var service = new UpdateService();
        var info = await service.CheckForUpdatesAsync();
        var progress = new Percents();

        var path = await service.DownloadUpdateAsync(info, progress);

        Assert.Equal(100, progress.Reported.Last());
        // Matching both the length and the bytes shows that the whole installer was written, not
        // just a part of it.
        Assert.Equal(info.FileSize, new FileInfo(path).Length);
        Assert.Equal(File.ReadAllBytes(Path.Combine(Backend.Folder, "installer.sh")), File.ReadAllBytes(path));
    }

    [AvaloniaFact]
    public async Task Releases_are_compared_as_versions()
    {
        Backend.EnsureStarted();
        var appVersion = AppConfig.Instance.AppVersion;
        try
        {
            // As text, "9.9" would sort after "10.0", so this case shows a version comparison.
            // 10.0.1 is newer than the release, so it gets no offer.
            AppConfig.Instance.AppVersion = "9.9";
            Assert.True((await new UpdateService().CheckForUpdatesAsync()).UpdateAvailable);
            AppConfig.Instance.AppVersion = "10.0";
            Assert.False((await new UpdateService().CheckForUpdatesAsync()).UpdateAvailable);
            AppConfig.Instance.AppVersion = "10.0.1";
            Assert.False((await new UpdateService().CheckForUpdatesAsync()).UpdateAvailable);
        }
        finally
        {
            AppConfig.Instance.AppVersion = appVersion;
        }
    }

    [AvaloniaFact]
    public async Task An_unreachable_api_gives_no_release_and_the_check_failed_message()
    {
        var window = Session.OpenWindow();
        await Windows.Until(() => window.OwnedWindows.OfType<UpdateWindow>().Any());
        window.OwnedWindows.OfType<UpdateWindow>().Single().Close();
        var apiBaseUrl = AppConfig.Instance.ApiBaseUrl;
        try
        {
            // Port 9 on the same host has no listener, so every request fails.
            AppConfig.Instance.ApiBaseUrl = new UriBuilder(apiBaseUrl) { Port = 9 }.Uri.ToString();
            Assert.Null(await new UpdateService().CheckForUpdatesAsync());

            // The window's own check, called with true, must report the failure in a message
            // window titled "UPDATE CHECK FAILED". It is started unawaited until that message is
            // closed.
            var check = Private.CallAsync(window, "CheckForUpdatesAsync", true);
            await Windows.Until(() => window.OwnedWindows.OfType<MessageWindow>().Any());
            var message = window.OwnedWindows.OfType<MessageWindow>().Single();
            Assert.Equal("UPDATE CHECK FAILED", message.FindControl<TextBlock>("txtTitle")!.Text);
            message.Close();
            await check;
        }
        finally
        {
            AppConfig.Instance.ApiBaseUrl = apiBaseUrl;
        }
    }
}
