/*
 * Payload for IDownloader.StatusChanged: which task changed, with its status before and after.
 */
using MELLATRA.Core.Enums;

namespace MELLATRA.Core.Events;

public class DownloadStatusChangedEvent
{
    public Guid TaskId { get; init; }
    public DownloadStatus OldStatus { get; init; }
    public DownloadStatus NewStatus { get; init; }
}
