using System;
using Newtonsoft.Json;

namespace desktop.Services;

/// <summary>The current release as the web API describes it, and whether it is newer than this program.</summary>
public class UpdateInfo
{
    [JsonIgnore]
    public bool UpdateAvailable { get; set; }

    [JsonProperty("version")]
    public string Version { get; set; }

    [JsonProperty("release_notes")]
    public string ReleaseNotes { get; set; }

    [JsonProperty("release_date")]
    public DateTime? ReleaseDate { get; set; }

    /// <summary>The installer's size in bytes.</summary>
    [JsonProperty("file_size")]
    public long FileSize { get; set; }

    [JsonProperty("is_critical")]
    public bool IsCritical { get; set; }

    [JsonProperty("download_url")]
    public string DownloadUrl { get; set; }
}
