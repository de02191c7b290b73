/*
 * Tests SchedulerRepository's stored rows, and how SchedulerService registers jobs with Quartz's
 * default scheduler. Next fire times and job keys are read straight from the scheduler that
 * StdSchedulerFactory returns. The download callback given to SchedulerService only records jobs
 * or does nothing, so no file is fetched. TriggerAsync runs one job through Quartz and waits on a
 * job listener until the run ends. Every test deletes its rows in a finally block.
 */
using MELLATRA.Scheduler;
using MELLATRA.Scheduler.Models;
using MELLATRA.Scheduler.Storage;
using MELLATRA.Scheduler.Triggers;
using MELLATRA.Tests.Helpers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Quartz;
using StdSchedulerFactory = Quartz.Impl.StdSchedulerFactory;

namespace MELLATRA.Tests.Scheduler;

/// <summary>
/// All scheduler tests share one scheduler.db and Quartz's one default scheduler, so none of them
/// runs beside another.
/// </summary>
[Collection(SharedStateCollection.Name)]
public class SchedulerTests
{
    /// <summary>
    /// A start 30 days ahead keeps the trigger from firing on its own during a test, so only
    /// TriggerNowAsync runs the job.
    /// </summary>
    private static ScheduledJob FutureJob() => new()
    {
        Name = "nightly",
        Url = "http://127.0.0.1:1/file.zip",
        StartAt = DateTimeOffset.UtcNow.AddDays(30),
    };

    [Fact]
    public void RepositoryRoundTripKeepsEveryFieldAndTheFirstCreatedAt()
    {
        using var repo = new SchedulerRepository();
        // Every field is set away from its default, so a column that is dropped or mixed up fails
        // the strict comparison.
        var job = new ScheduledJob
        {
            Name = "weekly backup", Url = "http://127.0.0.1/backup.7z", SavePath = "/tmp/dl",
            Repeat = RepeatMode.Weekly, StartAt = new DateTimeOffset(2026, 12, 16, 2, 30, 0, TimeSpan.FromHours(3.5)),
            DayOfWeek = 3, MinSpeedKbps = 250, PostAction = PostAction.RunProgram, PostActionProgram = "/bin/true",
            IsEnabled = false, LastRan = DateTimeOffset.UtcNow.AddDays(-7), NextRun = DateTimeOffset.UtcNow.AddDays(2),
            CreatedAt = DateTimeOffset.UtcNow.AddDays(-30),
        };
        // The first CreatedAt is kept, because the job's own value is overwritten before the
        // second save.
        DateTimeOffset created = job.CreatedAt;

        repo.Upsert(job);
        Assert.Equivalent(job, repo.Load(job.Id), strict: true);
        Assert.Contains(repo.LoadAll(), j => j.Id == job.Id);

        job.Name = "renamed";
        // Setting DayOfWeek back to null must store null rather than keep the old 3.
        job.DayOfWeek = null;
        job.CreatedAt = DateTimeOffset.UtcNow;
        repo.Upsert(job);
        ScheduledJob updated = repo.Load(job.Id)!;
        Assert.Equal("renamed", updated.Name);
        Assert.Null(updated.DayOfWeek);
        // The second Upsert must keep the stored CreatedAt and ignore the new value.
        Assert.Equal(created, updated.CreatedAt);

        repo.Delete(job.Id);
        Assert.Null(repo.Load(job.Id));
    }

    [Fact]
    public async Task ScheduleStoresTheNextRunForEachRepeatMode()
    {
        using var repo = new SchedulerRepository();
        // The callback does nothing.
        var service = new SchedulerService(repo, (_, _) => Task.CompletedTask);
        DateTimeOffset now = DateTimeOffset.UtcNow;
        var once = new ScheduledJob { Repeat = RepeatMode.Once, StartAt = now.AddDays(2) };
        var daily = new ScheduledJob { Repeat = RepeatMode.Daily, StartAt = new DateTimeOffset(2026, 1, 1, 7, 15, 0, TimeSpan.Zero) };
        var weekly = new ScheduledJob { Repeat = RepeatMode.Weekly, StartAt = new DateTimeOffset(2026, 1, 1, 8, 30, 0, TimeSpan.Zero), DayOfWeek = (int)DayOfWeek.Wednesday };
        try
        {
            foreach (ScheduledJob job in new[] { once, daily, weekly })
                await service.ScheduleAsync(job);

            Assert.Equal(once.StartAt, repo.Load(once.Id)!.NextRun);
            // The expected daily run is the UTC date after today plus 7.25 hours, that is 07:15
            // UTC; only StartAt's time of day enters the expectation.
            Assert.Equal(new DateTimeOffset(now.UtcDateTime.Date.AddDays(1), TimeSpan.Zero).AddHours(7.25), repo.Load(daily.Id)!.NextRun);
            DateTimeOffset nextWeekly = repo.Load(weekly.Id)!.NextRun!.Value;
            Assert.Equal(DayOfWeek.Wednesday, nextWeekly.DayOfWeek);
            Assert.Equal(new TimeSpan(8, 30, 0), nextWeekly.TimeOfDay);
            // The next weekly run must be a Wednesday at 08:30 and fall within seven days from
            // now.
            Assert.InRange(nextWeekly, now, now.AddDays(7));
        }
        finally
        {
            foreach (ScheduledJob job in new[] { once, daily, weekly })
                repo.Delete(job.Id);
        }
    }

    [Fact]
    public async Task AWeeklyJobFiresOnItsLocalDayAndTime()
    {
        // As EditJobViewModel.BuildJob builds it: a local date and time stored in UTC, a local day.
        DateTime startDate = DateTime.Today.AddDays(1);
        var job = new ScheduledJob
        {
            Repeat = RepeatMode.Weekly, DayOfWeek = (int)DayOfWeek.Wednesday,
            StartAt = new DateTimeOffset(startDate.AddHours(8), TimeZoneInfo.Local.GetUtcOffset(startDate)).ToUniversalTime(),
        };
        using var repo = new SchedulerRepository();
        var service = new SchedulerService(repo, (_, _) => Task.CompletedTask);
        try
        {
            await service.StartAsync();
            await service.ScheduleAsync(job);

            // A new factory hands back the process's default scheduler, the same one the service
            // registered its trigger with.
            IScheduler quartz = await new StdSchedulerFactory().GetScheduler();
            DateTimeOffset next = (await quartz.GetTrigger(new TriggerKey($"trigger-{job.Id}")))!
                .GetNextFireTimeUtc()!.Value.ToLocalTime();
            // The fire time is read in local time. In a UTC+3:30 zone, 08:00 local is 04:30 UTC,
            // and the assertion holds only if the trigger keeps the local day and hour.
            Assert.Equal(DayOfWeek.Wednesday, next.DayOfWeek);
            Assert.Equal(new TimeSpan(8, 0, 0), next.TimeOfDay);
            Assert.InRange(next, job.StartAt, job.StartAt.AddDays(7));
        }
        finally
        {
            await service.StopAsync();
            repo.Delete(job.Id);
        }
    }

    [Theory]
    [InlineData(0, true)]
    [InlineData(1, true)]
    [InlineData(int.MaxValue, false)]
    public async Task TriggerNowRunsTheJobEndToEndBehindTheSpeedGate(int minSpeedKbps, bool runs)
    {
        await using var probe = await LocalServer.StartAsync(app =>
            app.MapGet("/probe", () => Results.Bytes(new byte[1024 * 1024], "application/octet-stream")));
        using var dir = new TempDir();
        string script = dir.File("post.sh");
        // The script writes a "mark" file next to itself, which shows that the post action ran.
        File.WriteAllText(script, "#!/bin/sh\necho done > \"$(dirname \"$0\")/mark\"\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        ScheduledJob job = FutureJob();
        job.MinSpeedKbps = minSpeedKbps;
        job.PostAction = PostAction.RunProgram;
        job.PostActionProgram = script;
        // ProbeUrl is static, so it points every speed check in the process at the local probe.
        SpeedGate.ProbeUrl = $"{probe.BaseUrl}/probe";

        (List<ScheduledJob> called, ScheduledJob? stored) = await TriggerAsync(job, schedule: true);

        // The probe is contacted only when MinSpeedKbps is above 0; a value of 0 skips the check.
        Assert.Equal(minSpeedKbps > 0, probe.Requests.Any());
        // A minimum of 1 kbps passes, while int.MaxValue kbps cannot be reached, so that job is
        // never handed to the callback.
        Assert.Equal(runs ? [job.Id] : [], called.Select(j => j.Id));
        Assert.Equal(runs, stored!.LastRan.HasValue);
        if (runs)
            Assert.True(SpinWait.SpinUntil(() => File.Exists(dir.File("mark")), TimeSpan.FromSeconds(10)));
        else
            Assert.False(File.Exists(dir.File("mark")));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task TriggerNowOnADisabledOrUnscheduledJobDoesNothing(bool storedDisabled)
    {
        ScheduledJob job = FutureJob();
        job.IsEnabled = false;

        (List<ScheduledJob> called, ScheduledJob? stored) = await TriggerAsync(job, schedule: storedDisabled);

        Assert.Empty(called);
        // The ?. covers the unstored case, where no row exists at all.
        Assert.Null(stored?.LastRan);
    }

    [Fact]
    public async Task AJobDeletedDuringItsDownloadStaysDeleted()
    {
        ScheduledJob job = FutureJob();

        (List<ScheduledJob> called, ScheduledJob? stored) =
            await TriggerAsync(job, schedule: true, duringDownload: service => service.UnscheduleAsync(job.Id));

        Assert.Single(called);
        Assert.Null(stored);
    }

    [Fact]
    public async Task AOneShotJobThatRanIsNotScheduledAgainAtStart()
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Both one-shot jobs started two hours ago, but only "missed" has no LastRan, so only it
        // should be scheduled when the service starts.
        var ran = new ScheduledJob { Url = "http://127.0.0.1:1/a.zip", StartAt = now.AddHours(-2), LastRan = now.AddHours(-1) };
        var missed = new ScheduledJob { Url = "http://127.0.0.1:1/b.zip", StartAt = now.AddHours(-2) };
        using var repo = new SchedulerRepository();
        var service = new SchedulerService(repo, (_, _) => Task.CompletedTask);
        repo.Upsert(ran);
        repo.Upsert(missed);
        try
        {
            await service.StartAsync();

            IScheduler quartz = await new StdSchedulerFactory().GetScheduler();
            // Job keys take the form "job-{Id}" in the group "mellatra".
            Assert.False(await quartz.CheckExists(new JobKey($"job-{ran.Id}", "mellatra")));
            Assert.True(await quartz.CheckExists(new JobKey($"job-{missed.Id}", "mellatra")));
        }
        finally
        {
            await service.StopAsync();
            repo.Delete(ran.Id);
            repo.Delete(missed.Id);
        }
    }

    /// <summary>
    /// Stores the job (when asked), starts the service as App does, triggers the job and waits
    /// until Quartz has run it; returns the jobs the download callback received and the stored row.
    /// </summary>
    private static async Task<(List<ScheduledJob> Called, ScheduledJob? Stored)> TriggerAsync(
        ScheduledJob job, bool schedule, Func<SchedulerService, Task>? duringDownload = null)
    {
        // The network check is pointed at loopback so that it finds a reachable host.
        NetworkChecker.PingHost = "127.0.0.1";
        using var repo = new SchedulerRepository();
        var called = new List<ScheduledJob>();
        // The lambda captures the variable, and it is assigned before any callback can run.
        SchedulerService service = null!;
        service = new SchedulerService(repo, (j, _) => { called.Add(j); return duringDownload?.Invoke(service) ?? Task.CompletedTask; });
        try
        {
            // When schedule is false, TriggerNowAsync is called on an id that was never stored.
            if (schedule) await service.ScheduleAsync(job);
            await service.StartAsync();
            // The listener is added after StartAsync, on the same default scheduler the service
            // uses.
            var listener = new RunListener();
            (await new StdSchedulerFactory().GetScheduler()).ListenerManager.AddJobListener(listener);

            await service.TriggerNowAsync(job.Id);

            // A disabled job never runs, so waiting would only time out; an enabled run gets at
            // most 30 s.
            if (job.IsEnabled)
                await listener.Ran.Task.WaitAsync(TimeSpan.FromSeconds(30));
            return (called, repo.Load(job.Id));
        }
        finally
        {
            // Stopping and deleting happen even when the trigger or the wait throws.
            await service.StopAsync();
            repo.Delete(job.Id);
        }
    }

    private sealed class RunListener : IJobListener
    {
        /// <summary>
        /// Continuations run asynchronously, so the test does not resume on Quartz's worker thread.
        /// </summary>
        public TaskCompletionSource Ran { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public string Name => "test-run-listener";

        public Task JobToBeExecuted(IJobExecutionContext context, CancellationToken ct = default) => Task.CompletedTask;
        public Task JobExecutionVetoed(IJobExecutionContext context, CancellationToken ct = default) => Task.CompletedTask;

        public Task JobWasExecuted(IJobExecutionContext context, JobExecutionException? error, CancellationToken ct = default)
        {
            // JobWasExecuted is called whether or not the job threw, so a failed run also ends the
            // wait. TrySetResult ignores any later runs.
            Ran.TrySetResult();
            return Task.CompletedTask;
        }
    }
}
