namespace MELLATRA.Core.Models;

/// <summary>
/// What the server tells about a file before its download; a FileSize of zero or less means unknown.
/// </summary>
public class ServerFileInfo
{
    public long FileSize { get; init; }
    public string FileName { get; init; } = string.Empty;
    public bool SupportsRanges { get; init; }
}
