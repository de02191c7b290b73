using MELLATRA.Scheduler.Jobs;
using MELLATRA.Scheduler.Models;
using MELLATRA.Scheduler.Storage;
using Quartz;
using Quartz.Impl;
using SchedulerRepository = MELLATRA.Scheduler.Storage.SchedulerRepository;

namespace MELLATRA.Scheduler;

/// <summary>
/// Wraps Quartz's IScheduler.
/// Call <see cref="StartAsync"/> once.
/// Call <see cref="ScheduleAsync"/> to add / update a job.
/// </summary>
public sealed class SchedulerService : IAsyncDisposable
{
    /// <summary>
    /// The repository is handed to every Quartz job through its job data map, so it must stay open
    /// for as long as the scheduler can fire.
    /// </summary>
    private readonly SchedulerRepository _repo;
    private readonly Func<ScheduledJob, CancellationToken, Task> _downloadCallback;

    private IScheduler? _scheduler;

    public SchedulerService(
        SchedulerRepository repo,
        Func<ScheduledJob, CancellationToken, Task> downloadCallback)
    {
        _repo = repo;
        _downloadCallback = downloadCallback;
    }

    // ── Lifecycle ──────────────────────────────────────────────────────────────

    public async Task StartAsync(CancellationToken ct = default)
    {
        // A factory with no properties uses Quartz's in-memory store, so triggers live only in
        // this process. The SQLite table is what lets StartAsync rebuild them after a restart.
        _scheduler = await new StdSchedulerFactory().GetScheduler(ct);
        await _scheduler.Start(ct);

        // Re-schedule all enabled jobs from persisted store. A one-shot job that has run since its
        // start time is done.
        foreach (var saved in _repo.LoadAll().Where(j => j.IsEnabled &&
                     !(j.Repeat == RepeatMode.Once && j.LastRan >= j.StartAt)))
            await ScheduleInternalAsync(saved, ct);
    }

    public async Task StopAsync(CancellationToken ct = default)
    {
        if (_scheduler is not null)
            await _scheduler.Shutdown(waitForJobsToComplete: false, ct);
    }

    // ── CRUD ──────────────────────────────────────────────────────────────────

    /// <summary>Schedule a new or updated job.</summary>
    public async Task ScheduleAsync(ScheduledJob job, CancellationToken ct = default)
    {
        // NextRun is worked out before the upsert so the stored row and the list agree. It is only
        // an estimate; Quartz keeps the real fire time.
        job.NextRun = ComputeNextRun(job);
        _repo.Upsert(job);

        // A job saved before StartAsync is still persisted and gets picked up by the reload loop
        // in StartAsync. Disabled jobs are stored but never handed to Quartz.
        if (_scheduler is not null && job.IsEnabled)
            await ScheduleInternalAsync(job, ct);
    }

    /// <summary>Remove a job from both Quartz and persistent store.</summary>
    public async Task UnscheduleAsync(Guid jobId, CancellationToken ct = default)
    {
        // The row goes first, so a run that fires in between finds no row in DownloadJob and
        // returns without doing anything.
        _repo.Delete(jobId);

        if (_scheduler is not null)
        {
            var key = JobKey(jobId);
            if (await _scheduler.CheckExists(key, ct))
                await _scheduler.DeleteJob(key, ct);
        }
    }

    /// <summary>Fire a scheduled job immediately (manual trigger).</summary>
    public async Task TriggerNowAsync(Guid jobId, CancellationToken ct = default)
    {
        // Before StartAsync a manual trigger is ignored.
        if (_scheduler is null) return;
        var key = JobKey(jobId);
        // Disabled jobs have no Quartz job, so triggering one does nothing.
        if (await _scheduler.CheckExists(key, ct))
            await _scheduler.TriggerJob(key, ct);
    }

    // ── Internal Quartz wiring ────────────────────────────────────────────────

    private async Task ScheduleInternalAsync(ScheduledJob job, CancellationToken ct)
    {
        // The key depends only on Id, so scheduling the same job again replaces it rather than
        // adding a second copy.
        var key = JobKey(job.Id);

        // Remove existing Quartz job if present (e.g. schedule was edited).
        if (await _scheduler!.CheckExists(key, ct))
            await _scheduler.DeleteJob(key, ct);

        // The in-memory store keeps these object references as they are; the repository and
        // callback are passed by reference, not serialized.
        var jobData = new JobDataMap
        {
            [DownloadJob.JobIdKey] = job.Id.ToString(),
            [DownloadJob.RepoKey] = _repo,
            [DownloadJob.CallbackKey] = _downloadCallback,
        };

        var quartzJob = JobBuilder.Create<DownloadJob>()
            .WithIdentity(key)
            .UsingJobData(jobData)
            .Build();

        // A start time already in the past becomes now plus 5 seconds, so a missed start still
        // fires once. For example, StartAt 09:00 and now 09:30 fires at 09:30:05, and a daily
        // repeat then counts 24 hours from that moment.
        var trigger = TriggerBuilder.Create()
            .WithIdentity($"trigger-{job.Id}")
            .StartAt(job.StartAt < DateTimeOffset.UtcNow
                     ? DateTimeOffset.UtcNow.AddSeconds(5)
                     : job.StartAt);

        // Quartz reads a cron in the machine's time zone, so the weekly day and time are local.
        var localStart = job.StartAt.ToLocalTime();

        // Apply repeat variant.
        trigger = job.Repeat switch
        {
            RepeatMode.Daily =>
                trigger.WithSimpleSchedule(s => s.WithIntervalInHours(24).RepeatForever()),
            RepeatMode.Weekly =>
                trigger.WithCronSchedule(BuildWeeklyCron(
                                             job.DayOfWeek ?? (int)localStart.DayOfWeek,
                                             localStart.Hour,
                                             localStart.Minute)),
            _ => trigger,  // Once – no repeat
        };

        // The trigger name also comes from Id. Deleting the job above removed its old trigger, so
        // reusing the name does not clash.
        await _scheduler.ScheduleJob(quartzJob, trigger.Build(), ct);
    }

    /// <summary>
    /// All jobs share the group "mellatra" and differ only by Id.
    /// </summary>
    private static JobKey JobKey(Guid id) => new($"job-{id}", "mellatra");

    /// <summary>
    /// Quartz uses 1=Sunday … 7=Saturday (0 is not valid in Quartz day-of-week field).
    /// .NET DayOfWeek: Sunday=0 … Saturday=6.
    /// Mapping: Quartz = (int)DayOfWeek + 1, so Sunday→1, Monday→2, …, Saturday→7.
    /// </summary>
    private static string BuildWeeklyCron(int dayOfWeek, int hour, int minute)
    {
        // The % 7 keeps the result in 1..7, so 7 maps to 1 (Sunday). For Wednesday (3) at 02:30
        // this gives 4 and "0 30 2 ? * 4". Quartz needs "?" in day-of-month when day-of-week is
        // set.
        int quartzDay = (dayOfWeek % 7) + 1;  // .NET Sun=0 → Quartz Sun=1 … .NET Sat=6 → Quartz Sat=7
        return $"0 {minute} {hour} ? * {quartzDay}";
    }

    /// <summary>Estimate the next fire time for display in the list.</summary>
    private static DateTimeOffset ComputeNextRun(ScheduledJob job)
    {
        var now = DateTimeOffset.UtcNow;
        return job.Repeat switch
        {
            RepeatMode.Once => job.StartAt,
            RepeatMode.Daily => job.StartAt <= now
                                     ? new DateTimeOffset(now.Date.AddDays(1), TimeSpan.Zero) + job.StartAt.TimeOfDay
                                     : job.StartAt,
            RepeatMode.Weekly => ComputeNextWeekly(job.StartAt, job.DayOfWeek, now),
            _ => job.StartAt,
        };
    }

    /// <summary>
    /// Steps forward at most six days from today's UTC date to the target day. If that moment has
    /// already passed, it moves on a week. For example, on Monday at 10:00 a Monday 08:00 job gives
    /// next Monday 08:00.
    /// </summary>
    private static DateTimeOffset ComputeNextWeekly(
        DateTimeOffset startAt, int? dayOfWeek, DateTimeOffset now)
    {
        var target = (DayOfWeek)(dayOfWeek ?? (int)startAt.DayOfWeek);
        var candidate = now.Date;
        while (candidate.DayOfWeek != target) candidate = candidate.AddDays(1);
        var result = new DateTimeOffset(candidate, TimeSpan.Zero) + startAt.TimeOfDay;
        return result <= now ? result.AddDays(7) : result;
    }

    /// <summary>
    /// Disposing shuts Quartz down without waiting for running jobs.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await StopAsync();
    }
}
