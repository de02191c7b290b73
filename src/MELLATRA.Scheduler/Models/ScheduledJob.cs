namespace MELLATRA.Scheduler.Models;

/// <summary>
/// Values are stored as integers, so reordering members changes the meaning of rows already saved.
/// </summary>
public enum RepeatMode
{
    Once,   // one-shot at StartAt
    Daily,  // every day at StartAt time
    Weekly, // specific day of week at StartAt time
}

/// <summary>
/// Stored as an integer as well, so the order of members must stay fixed.
/// </summary>
public enum PostAction
{
    Nothing,
    Shutdown,
    Sleep,
    Hibernate,
    DisconnectInternet,
    RunProgram,
}

public class ScheduledJob
{
    // ── Identity ──────────────────────────────────────────────────────────
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;

    // ── DownloadItem link ─────────────────────────────────────────────────
    public string Url { get; set; } = string.Empty;
    public string SavePath { get; set; } = string.Empty;

    // ── Schedule ──────────────────────────────────────────────────────────
    public RepeatMode Repeat { get; set; } = RepeatMode.Once;

    /// <summary>When the job should first run.</summary>
    public DateTimeOffset StartAt { get; set; } = DateTimeOffset.UtcNow.AddMinutes(5);

    /// <summary>For Weekly mode: 0 = Sunday … 6 = Saturday.</summary>
    public int? DayOfWeek { get; set; }

    // ── Triggers ──────────────────────────────────────────────────────────
    /// <summary>Only run when network speed ≥ this KB/s (0 = disabled).</summary>
    public int MinSpeedKbps { get; set; } = 0;

    // ── Post-action ───────────────────────────────────────────────────────
    public PostAction PostAction { get; set; } = PostAction.Nothing;
    /// <summary>
    /// When this is empty or whitespace, RunProgram does nothing.
    /// </summary>
    public string PostActionProgram { get; set; } = string.Empty; // used with RunProgram

    // ── State ─────────────────────────────────────────────────────────────
    public bool IsEnabled { get; set; } = true;
    /// <summary>
    /// Set only after the download callback finishes without cancellation.
    /// </summary>
    public DateTimeOffset? LastRan { get; set; }
    public DateTimeOffset? NextRun { get; set; }

    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}
