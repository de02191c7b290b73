using MELLATRA.Core.Enums;

namespace MELLATRA.Core.Models;

/// <summary>
/// The central model — everything about a single download lives here.
/// </summary>
public class DownloadTask
{
    /// <summary>
    /// A new Guid per task also gives each its own state file name.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Url { get; init; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string SavePath { get; set; } = string.Empty;

    /// <summary>
    /// Size in bytes; segment ranges are cut from this.
    /// </summary>
    public long FileSize { get; set; }
    public DownloadStatus Status { get; set; } = DownloadStatus.Queued;
    public DownloadCategory Category { get; set; } = DownloadCategory.General;

    public Dictionary<string, string> Headers { get; init; } = [];
    public List<DownloadSegment> Segments { get; set; } = [];

    /// <summary>Bytes per second cap for this download.</summary>
    public long SpeedLimitBytesPerSecond { get; set; }

    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public DateTime? CompletedAt { get; set; }

    /// <summary>
    /// Each download's own resume file — one per download.
    /// </summary>
    public string StateFilePath =>
        Path.Combine(Path.GetTempPath(), "MELLATRA", $"{Id}.mellatra");

    /// <summary>
    /// Changing SavePath or FileName changes where the finished file lands.
    /// </summary>
    public string FinalFilePath => Path.Combine(SavePath, FileName);
}
