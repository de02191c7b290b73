using MELLATRA.Scheduler.Models;
using MELLATRA.Scheduler.PostActions;
using MELLATRA.Scheduler.Storage;
using MELLATRA.Scheduler.Triggers;
using Quartz;

namespace MELLATRA.Scheduler.Jobs;

/// <summary>
/// Quartz job that fires when a <see cref="ScheduledJob"/> is due.
/// Validates network first, then signals the main app to start the download,
/// then runs the configured post-action.
/// </summary>
[DisallowConcurrentExecution]
public class DownloadJob : IJob
{
    /// <summary>
    /// These keys must match the ones SchedulerService uses to fill the job data map.
    /// </summary>
    public const string JobIdKey = "ScheduledJobId";
    public const string RepoKey = "Repository";
    public const string CallbackKey = "DownloadCallback";

    public async Task Execute(IJobExecutionContext context)
    {
        var data = context.JobDetail.JobDataMap;
        var jobId = Guid.Parse(data.GetString(JobIdKey)!);
        // These casts rely on the in-memory store holding the original objects.
        var repo = (SchedulerRepository)data[RepoKey];
        var callback = (Func<ScheduledJob, CancellationToken, Task>)data[CallbackKey];
        var ct = context.CancellationToken;

        // Reloading the row applies edits made since scheduling and skips a job that was deleted
        // or disabled.
        var job = repo.Load(jobId);
        if (job is null || !job.IsEnabled) return;

        // ── Step 1: Network check ─────────────────────────────────────────
        if (!NetworkChecker.IsInternetAvailable())
        {
            // Wait up to 10 minutes for connection before giving up.
            using var waitCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Counted from this point; for example, a run due at 02:00 gives up at 02:10 if still
            // offline.
            waitCts.CancelAfter(TimeSpan.FromMinutes(10));
            try
            {
                await NetworkChecker.WaitForInternetAsync(ct: waitCts.Token);
            }
            catch (OperationCanceledException)
            {
                // No internet after 10 min — skip silently.
                return;
            }
        }

        // ── Step 2: Speed gate ────────────────────────────────────────────
        if (job.MinSpeedKbps > 0)
        {
            // A failed measurement returns 0, so this run is skipped.
            bool fast = await SpeedGate.IsAboveThresholdAsync(job.MinSpeedKbps, ct);
            if (!fast) return;   // speed too low — skip this run
        }

        // ── Step 3: Start the download via the app ────────────────────────
        try
        {
            // A cancelled download leaves LastRan unchanged and skips the post-action. Other
            // exceptions pass on to Quartz.
            await callback(job, ct);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // ── Step 4: Update last-ran ───────────────────────────────────────
        job.LastRan = DateTimeOffset.UtcNow;
        // The row is read again, so an edit saved during the download is kept and a job deleted
        // meanwhile stays deleted.
        if (repo.Load(jobId) is { } saved)
        {
            saved.LastRan = job.LastRan;
            repo.Upsert(saved);
        }

        // ── Step 5: Run post-action ───────────────────────────────────────
        PostActionRunner.Execute(job.PostAction, job.PostActionProgram);
    }
}
