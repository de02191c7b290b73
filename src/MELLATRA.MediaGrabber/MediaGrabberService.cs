namespace MELLATRA.MediaGrabber;

/// <summary>
/// High-level service combining yt-dlp + ffmpeg.
/// </summary>
public class MediaGrabberService
{
    private readonly YtDlpWrapper _ytDlp;
    private readonly FfmpegWrapper _ffmpeg;

    /// <summary>
    /// Both tools are resolved now, so a missing ffmpeg fails construction even when only yt-dlp
    /// calls are needed.
    /// </summary>
    public MediaGrabberService(string? ytDlpPath = null, string? ffmpegPath = null)
    {
        _ytDlp = new YtDlpWrapper(ytDlpPath);
        _ffmpeg = new FfmpegWrapper(ffmpegPath);
    }

    // ── yt-dlp wrappers ──────────────────────────────────────────────────────────

    /// <summary>
    /// Fetches available formats for the given page URL.
    /// </summary>
    public Task<IReadOnlyList<MediaFormat>> GetFormatsAsync(string pageUrl, CancellationToken ct = default) =>
        _ytDlp.GetFormatsAsync(pageUrl, ct);

    /// <summary>
    /// Gets the direct URL for a given format ID.
    /// </summary>
    public Task<string> GetDirectUrlAsync(string pageUrl, string formatId, CancellationToken ct = default) =>
        _ytDlp.GetDirectUrlAsync(pageUrl, formatId, ct);

    /// <summary>
    /// Checks if a URL is supported by any yt-dlp extractor.
    /// </summary>
    public Task<bool> IsUrlSupportedAsync(string url, CancellationToken ct = default) =>
        _ytDlp.IsUrlSupportedAsync(url, ct);

    /// <summary>
    /// Downloads a file with progress reporting (0-100).
    /// </summary>
    public Task DownloadAsync(
        string pageUrl, string formatId, string outputPath,
        IProgress<double>? progress = null,
        CancellationToken ct = default) =>
        _ytDlp.DownloadAsync(pageUrl, formatId, outputPath, progress, ct);

    // ── ffmpeg wrappers ──────────────────────────────────────────────────────────

    /// <summary>
    /// Extracts MP3 audio from a video file.
    /// </summary>
    public Task ExtractMp3Async(
        string videoFilePath, string mp3OutputPath,
        string bitrate = "192k",
        IProgress<int>? progress = null,
        CancellationToken ct = default) =>
        _ffmpeg.ExtractMp3Async(videoFilePath, mp3OutputPath, bitrate, progress, ct);

    // ── Utilities ────────────────────────────────────────────────────────────────

    /// <summary>
    /// Updates yt-dlp to the latest release.
    /// </summary>
    public static Task UpdateYtDlpAsync(
        string targetPath,
        IProgress<long>? progress = null,
        CancellationToken ct = default) =>
        YtDlpWrapper.UpdateAsync(targetPath, progress, ct);
}
