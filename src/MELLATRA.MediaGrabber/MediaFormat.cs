namespace MELLATRA.MediaGrabber;

/// <summary>
/// Represents a downloadable media format from a video source.
/// </summary>
public record MediaFormat
{
    /// <summary>Format ID used in yt-dlp decisions (e.g. "137+140").</summary>
    public string FormatId { get; init; } = string.Empty;

    /// <summary>Human-readable label like "1080p MP4 (H.264)" or "320kbps M4A".</summary>
    public string Label { get; init; } = string.Empty;

    /// <summary>Direct URL (resolved after extraction).</summary>
    public string Url { get; init; } = string.Empty;

    /// <summary>Container extension (mp4, webm, m4a, mp3, etc.).</summary>
    public string Extension { get; init; } = string.Empty;

    /// <summary>Video height in pixels. Null for audio-only or unknown.</summary>
    public int? Height { get; init; }

    /// <summary>Video width in pixels. Null for audio-only or unknown.</summary>
    public int? Width { get; init; }

    /// <summary>Audio bitrate in kbps. Null when unknown.</summary>
    public int? AudioBitrateKbps { get; init; }

    /// <summary>Video bitrate in kbps. Null for audio-only.</summary>
    public int? VideoBitrateKbps { get; init; }

    /// <summary>File size in bytes. –1 when unknown.</summary>
    public long FileSizeBytes { get; init; } = -1;

    /// <summary>True for audio-only formats.</summary>
    public bool IsAudioOnly { get; init; }

    /// <summary>True when format is platform-recommended (best quality).</summary>
    public bool IsRecommended { get; init; }
}
