namespace MELLATRA.Network.OffPeak;

/// <summary>
/// A daily window in local time in which downloads may start; StartTime after EndTime means the
/// window crosses midnight, as 22:00–08:00 does.
/// </summary>
public sealed class OffPeakSchedule
{
    public static OffPeakSchedule Instance { get; } = new();

    // Checked at least this often, so a changed setting is seen while waiting
    private static readonly TimeSpan MaxWait = TimeSpan.FromMinutes(1);

    public bool Enabled { get; set; }
    public TimeOnly StartTime { get; set; } = new(22, 0);
    public TimeOnly EndTime { get; set; } = new(8, 0);

    /// <summary>
    /// Returns at once when disabled or inside the window; otherwise waits until the window opens,
    /// and throws when the token is cancelled first.
    /// </summary>
    public async Task WaitForWindowAsync(CancellationToken ct = default)
    {
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var now = TimeOnly.FromDateTime(DateTime.Now);
            if (!Enabled || IsInWindow(now))
            {
                return;
            }

            // TimeOnly subtraction wraps around midnight, so this is the time until the next start.
            TimeSpan untilStart = StartTime - now;
            await Task.Delay(untilStart < MaxWait ? untilStart : MaxWait, ct);
        }
    }

    private bool IsInWindow(TimeOnly now) =>
        StartTime <= EndTime
            ? now >= StartTime && now < EndTime
            : now >= StartTime || now < EndTime;
}
