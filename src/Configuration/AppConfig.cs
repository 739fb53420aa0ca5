using System;
using System.IO;
using Newtonsoft.Json;

namespace desktop.Configuration;

/// <summary>The program's settings, read once from the appsettings.json shipped beside it.</summary>
public class AppConfig
{
    public static AppConfig Instance { get; } =
        JsonConvert.DeserializeObject<AppConfig>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")));

    /// <summary>The web API's base address, which every endpoint path is relative to.</summary>
    public string ApiBaseUrl { get; set; }
    public string AppVersion { get; set; }
    public bool EnableWellnessAlerts { get; set; }
    public int DefaultWellnessIntervalMinutes { get; set; }
    public int DefaultHydrationIntervalMinutes { get; set; }
}
