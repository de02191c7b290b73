using MELLATRA.Core.Models;

namespace MELLATRA.Core.Interfaces;

/// <summary>
/// Protocol strategy (Strategy Pattern) — one implementation per URL scheme.
/// </summary>
public interface IProtocolHandler
{
    /// <summary>
    /// Picks which handler serves a given URL.
    /// </summary>
    bool CanHandle(string url);

    /// <summary>
    /// The same headers dictionary is used for the info request and the range requests.
    /// </summary>
    Task<ServerFileInfo> GetFileInfoAsync(string url, Dictionary<string, string> headers, CancellationToken ct = default);

    /// <summary>
    /// Downloads one segment's byte range.
    /// </summary>
    Task DownloadSegmentAsync(
        DownloadSegment segment,
        string url,
        Dictionary<string, string> headers,
        IProgress<long> progress,
        CancellationToken ct = default);
}
