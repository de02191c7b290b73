/*
 * Estimates transfer speed from byte counts reported within a rolling time window, and derives a
 * time remaining from that speed.
 */
namespace MELLATRA.Engine.Speed;

public class SpeedCalculator
{
    private readonly Queue<(DateTime Time, long Bytes)> _samples = new();
    private readonly int _windowSeconds;

    private long _totalBytes;

    public SpeedCalculator(int windowSeconds = 5)
    {
        _windowSeconds = windowSeconds;
    }

    public void Add(long bytes)
    {
        DateTime now = DateTime.UtcNow;

        _samples.Enqueue((now, bytes));
        _totalBytes += bytes;

        // Drop samples that have fallen outside the rolling window
        var cutoff = now.AddSeconds(-_windowSeconds);

        // Old samples are trimmed only when Add runs, so if reports stop, elapsed keeps growing
        // and the reported speed decays.
        while (_samples.Count > 0 && _samples.Peek().Time < cutoff)
        {
            _totalBytes -= _samples.Dequeue().Bytes;
        }
    }

    public double GetBytesPerSecond()
    {
        if (_samples.Count < 2)
        {
            return 0;
        }

        // Rate is window total over time since the oldest kept sample: 5,000 bytes with the oldest
        // sample 2 s old gives 2,500 B/s.
        TimeSpan elapsed = DateTime.UtcNow - _samples.Peek().Time;

        return elapsed.TotalSeconds <= 0 ? 0 : _totalBytes / elapsed.TotalSeconds;
    }

    public TimeSpan? GetEta(long remainingBytes)
    {
        double speed = GetBytesPerSecond();

        // Example: 10,000,000 bytes left at 2,000,000 B/s gives 5 s; zero speed gives null.
        return speed <= 0 ? null : TimeSpan.FromSeconds(remainingBytes / speed);
    }
}
