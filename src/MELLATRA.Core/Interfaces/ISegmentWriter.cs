namespace MELLATRA.Core.Interfaces;

/// <summary>
/// Abstracts writing downloaded bytes to disk.
/// </summary>
public interface ISegmentWriter : IDisposable
{
    /// <summary>
    /// Writes count bytes starting at offset in buffer.
    /// </summary>
    Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct = default);
    Task FlushAsync();
}
