namespace MELLATRA.Core.Events;

/// <summary>
/// TotalBytes of zero or less means the size is not known yet.
/// </summary>
public class DownloadProgressEvent
{
    public Guid TaskId { get; init; }
    public long BytesDownloaded { get; init; }
    public long TotalBytes { get; init; }
    public double SpeedBytesPerSecond { get; init; }
    public TimeSpan? EstimatedTimeRemaining { get; init; }
}
