namespace MELLATRA.Core.Models;

/// <summary>
/// One piece of a segmented (parallel) download — owns its own byte range.
/// </summary>
public class DownloadSegment
{
    public int Index { get; init; }
    public long Start { get; init; }

    /// <summary>
    /// End is inclusive and settable, so a range can be shortened after creation.
    /// </summary>
    public long End { get; set; }

    /// <summary>Bytes already confirmed written to disk. Used for resume.</summary>
    public long Downloaded { get; set; }

    /// <summary>
    /// Inclusive bounds: Start 0, End 999 gives Length 1000.
    /// </summary>
    public long Length => End - Start + 1;
    /// <summary>
    /// Remaining is the resume point offset from Start.
    /// </summary>
    public long Remaining => Length - Downloaded;
    public bool IsCompleted => Downloaded >= Length;
    public double Percentage => Length > 0 ? (double)Downloaded / Length * 100 : 0;

    public string TempFilePath { get; init; } = string.Empty;
}
