using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using desktop.Configuration;
using Newtonsoft.Json;

namespace desktop.Services;

/// <summary>Checks the web API for a newer release, downloads its installer and starts it.</summary>
public class UpdateService
{
    private readonly HttpClient _client = new() { BaseAddress = new Uri(AppConfig.Instance.ApiBaseUrl), Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>The current release, or null when the check could not be made.</summary>
    public async Task<UpdateInfo> CheckForUpdatesAsync()
    {
        try
        {
            var json = await _client.GetStringAsync("desktop/app/latest");
            var info = JsonConvert.DeserializeObject<UpdateInfo>(json);
            // Compared as versions, so 10.0 is above 9.9.
            info.UpdateAvailable = Version.TryParse(info.Version, out var latest)
                && Version.TryParse(AppConfig.Instance.AppVersion, out var current)
                && latest > current;
            return info;
        }
        catch (Exception ex)
        {
            Console.WriteLine("[UPDATE] Check failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>Downloads the installer to a temporary file, reporting whole percents, and returns its path.</summary>
    public async Task<string> DownloadUpdateAsync(UpdateInfo info, IProgress<int> progress)
    {
        using var response = await _client.GetAsync(info.DownloadUrl, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength ?? info.FileSize;

        var path = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(info.DownloadUrl).LocalPath));
        var lastPercent = -1;
        await using (var source = await response.Content.ReadAsStreamAsync())
        await using (var target = File.Create(path))
        {
            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read));
                received += read;
                var percent = total > 0 ? (int)(received * 100 / total) : 0;
                if (percent != lastPercent) progress?.Report(lastPercent = percent);
            }
        }
        if (lastPercent != 100) progress?.Report(100);
        return path;
    }

    /// <summary>Closes the main window for the update and starts the installer in its own process.</summary>
    public void InstallUpdate(string installerPath)
    {
        MainWindow.Instance.PrepareForUpdate();
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(installerPath, File.GetUnixFileMode(installerPath) | UnixFileMode.UserExecute);
        Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = OperatingSystem.IsWindows() });
    }
}
