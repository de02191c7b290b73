using MELLATRA.Core.Events;
using MELLATRA.Core.Models;

namespace MELLATRA.Core.Interfaces;

/// <summary>
/// Engine-level contract for running a single download.
/// </summary>
public interface IDownloader
{
    event EventHandler<DownloadProgressEvent>? ProgressChanged;
    event EventHandler<DownloadStatusChangedEvent>? StatusChanged;

    /// <summary>
    /// The supplied task object is what the run works on.
    /// </summary>
    Task StartAsync(DownloadTask task, CancellationToken ct = default);
}
