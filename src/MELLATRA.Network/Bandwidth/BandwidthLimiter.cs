namespace MELLATRA.Network.Bandwidth;

/// <summary>
/// One limit shared by every running download: each chunk books its share of time on a common
/// clock, so all chunks together never pass LimitBytesPerSecond.
/// </summary>
public sealed class BandwidthLimiter
{
    public static BandwidthLimiter Instance { get; } = new();

    private readonly object _lock = new();
    private DateTime _nextFree = DateTime.MinValue;

    /// <summary>0 = unlimited.</summary>
    public long LimitBytesPerSecond { get; set; }

    public Task WaitAsync(int bytes, CancellationToken ct = default)
    {
        long limit = LimitBytesPerSecond;
        if (limit <= 0)
        {
            return Task.CompletedTask;
        }

        TimeSpan delay;
        lock (_lock)
        {
            DateTime now = DateTime.UtcNow;
            // Time left unused while idle is not saved up, so a pause is not followed by a burst.
            if (_nextFree < now)
            {
                _nextFree = now;
            }

            _nextFree += TimeSpan.FromSeconds((double)bytes / limit);
            delay = _nextFree - now;
        }

        return Task.Delay(delay, ct);
    }
}
