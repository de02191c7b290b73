/*
 * Lifecycle states of a download; each new DownloadTask starts as Queued.
 */
namespace MELLATRA.Core.Enums;

public enum DownloadStatus
{
    Queued,
    Downloading,
    Paused,
    Completed,
    Failed,
    Cancelled
}
