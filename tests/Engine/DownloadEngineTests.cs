/*
 * Drives the download engine end to end against an in-process HTTP server that serves one fixed
 * block of pseudo-random bytes under several routes. The routes differ in behaviour: ranged,
 * ranged with an attachment file name, unranged, chunked with no length, cut off halfway, and slow
 * in 16 KiB pieces. Most tests go through DownloadAsync, which enqueues one task on a fresh
 * DownloadQueue and hands back the task whatever state it ended in. They then compare the saved
 * file byte for byte with Data and read the server's request log to see which ranges were asked
 * for. SharedLimitTests changes process-wide singletons, so it runs in the non-parallel collection
 * and restores every setting in a finally block.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using MELLATRA.Core.Enums;
using MELLATRA.Core.Events;
using MELLATRA.Core.Interfaces;
using MELLATRA.Core.Models;
using MELLATRA.Engine;
using MELLATRA.Engine.Queue;
using MELLATRA.Engine.Resume;
using MELLATRA.Network.Bandwidth;
using MELLATRA.Network.Http;
using MELLATRA.Network.OffPeak;
using MELLATRA.Tests.Helpers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace MELLATRA.Tests.Engine;

public class DownloadEngineTests
{
    /// <summary>
    /// The length is 3,158,073 bytes, which is not a multiple of 16384. The last 16 KiB write on
    /// /slow.bin is therefore a short 12345 bytes, and segment splits rarely land evenly.
    /// </summary>
    internal static readonly byte[] Data = RandomBytes(3 * 1024 * 1024 + 12345);

    internal static byte[] RandomBytes(int length)
    {
        var data = new byte[length];
        // The fixed seed 42 gives the same bytes on every run, so a mismatch reproduces.
        new Random(42).NextBytes(data);
        return data;
    }

    /// <summary>Serves Data under /files/ with ranges, slowly under /slow.bin, and without ranges or length.</summary>
    internal static Task<LocalServer> StartServerAsync() => LocalServer.StartAsync(app =>
    {
        // The {name} value is ignored, so every file name serves the same bytes and only shapes
        // the name saved on disk.
        app.MapMethods("/files/{name}", ["GET", "HEAD"], () =>
            Results.Bytes(Data, "application/octet-stream", enableRangeProcessing: true));
        // Passing a download name makes the response carry Content-Disposition with "Quarterly
        // report.pdf", which differs from the "report" path segment.
        app.MapMethods("/report", ["GET", "HEAD"], () =>
            Results.Bytes(Data, "application/pdf", "Quarterly report.pdf", enableRangeProcessing: true));
        // Range processing is off, so a Range header is ignored and the full body comes back with
        // 200, forcing a single segment.
        app.MapMethods("/plain.bin", ["GET", "HEAD"], () => Results.Bytes(Data, "application/octet-stream"));
        app.MapMethods("/chunked.bin", ["GET", "HEAD"], async (HttpContext ctx) =>
        {
            // HEAD gets neither body nor length, and GET writes without setting Content-Length, so
            // the body goes out chunked and the size is known only once it ends.
            if (!HttpMethods.IsHead(ctx.Request.Method))
                await ctx.Response.Body.WriteAsync(Data);
        });
        app.MapMethods("/cut.bin", ["GET", "HEAD"], async (HttpContext ctx) =>
        {
            // The full length is promised but only half the bytes are written before the
            // connection is aborted, so the client sees a body shorter than its Content-Length.
            ctx.Response.ContentLength = Data.Length;
            if (HttpMethods.IsHead(ctx.Request.Method)) return;
            await ctx.Response.Body.WriteAsync(Data.AsMemory(0, Data.Length / 2));
            ctx.Abort();
        });
        app.MapMethods("/slow.bin", ["GET", "HEAD"], async (HttpContext ctx) =>
        {
            // Ranges are handled by hand here so that the bytes can be paced; with no Range header
            // the whole file is sent with status 200.
            long from = 0, to = Data.Length - 1;
            ctx.Response.Headers.AcceptRanges = "bytes";
            if (RangeHeaderValue.TryParse(ctx.Request.Headers.Range, out var range))
            {
                // Only the first range of the header is served.
                RangeItemHeaderValue item = range.Ranges.First();
                (from, to) = (item.From ?? 0, item.To ?? to);
                ctx.Response.StatusCode = StatusCodes.Status206PartialContent;
                ctx.Response.Headers.ContentRange = $"bytes {from}-{to}/{Data.Length}";
            }
            // For "bytes=0-99" this gives a Content-Length of 100.
            ctx.Response.ContentLength = to - from + 1;
            if (HttpMethods.IsHead(ctx.Request.Method)) return;
            // The whole file takes 193 chunks of at most 16 KiB with a 10 ms pause after each,
            // about 1.9 s in delays alone. That leaves room to cancel mid-download.
            for (long p = from; p <= to; p += 16 * 1024)
            {
                await ctx.Response.Body.WriteAsync(Data.AsMemory((int)p, (int)Math.Min(16 * 1024, to - p + 1)));
                await Task.Delay(10);
            }
        });
    });

    /// <summary>Runs one download through DownloadQueue, as MainViewModel does.</summary>
    internal static async Task<DownloadTask> DownloadAsync(
        string url, string saveDir, CancellationToken ct = default, EventHandler<DownloadProgressEvent>? onProgress = null)
    {
        // SavePath is a folder; the tests read the file name that the engine puts into FileName.
        var task = new DownloadTask { Url = url, SavePath = saveDir };
        using var queue = new DownloadQueue(new HttpProtocolHandler());
        // The handler is attached before enqueueing so that the first progress events are not
        // missed.
        if (onProgress is not null) queue.ProgressChanged += onProgress;
        try
        {
            await queue.EnqueueAsync(task, DownloadPriority.Normal, ct);
        }
        catch (Exception) when (task.Status is DownloadStatus.Failed or DownloadStatus.Paused)
        {
        }
        return task;
    }

    private static string TempDirOf(DownloadTask task) =>
        Path.Combine(Path.GetTempPath(), "MELLATRA", task.Id.ToString());

    /// <summary>
    /// Parses log entries of the form "GET /slow.bin bytes=1000-1999" into (1000, 1999); the 6
    /// skips "bytes=". HEAD entries and GETs without a range are left out, and both ends of each
    /// range are expected to be present.
    /// </summary>
    private static IEnumerable<(long From, long To)> RangesAsked(LocalServer server) =>
        server.Requests.Where(r => r.StartsWith("GET") && r.Contains("bytes=")).Select(r =>
        {
            string[] parts = r[(r.IndexOf("bytes=") + 6)..].Split('-');
            return (long.Parse(parts[0]), long.Parse(parts[1]));
        });

    [Fact]
    public async Task RangedDownloadArrivesWholeInSeveralSegmentsAndCleansUp()
    {
        await using var server = await StartServerAsync();
        using var dir = new TempDir();

        // The %20 in the URL must come out as a space, both in FileName and in the name on disk.
        DownloadTask task = await DownloadAsync($"{server.BaseUrl}/files/big%20file.bin", dir.Path);

        Assert.Equal(DownloadStatus.Completed, task.Status);
        Assert.Equal("big file.bin", task.FileName);
        Assert.Equal(Data, File.ReadAllBytes(dir.File("big file.bin")));
        // More than one segment and more than one ranged GET show that the file was fetched in
        // parallel pieces.
        Assert.True(task.Segments.Count > 1);
        Assert.True(RangesAsked(server).Count() > 1);
        // After completion, neither the state file nor the per-task temp folder may remain.
        Assert.False(File.Exists(task.StateFilePath));
        Assert.False(Directory.Exists(TempDirOf(task)));
    }

    [Theory]
    [InlineData("plain.bin")]
    [InlineData("chunked.bin")]
    public async Task ServerWithoutRangesOrLengthStillDeliversTheWholeFile(string name)
    {
        await using var server = await StartServerAsync();
        using var dir = new TempDir();

        DownloadTask task = await DownloadAsync($"{server.BaseUrl}/{name}", dir.Path);

        Assert.Equal(DownloadStatus.Completed, task.Status);
        // A server that gives no ranges must lead to exactly one segment.
        Assert.Single(task.Segments);
        // For chunked.bin the size is learned only from the bytes received, yet FileSize must
        // still equal the full length.
        Assert.Equal(Data.Length, task.FileSize);
        Assert.Equal(Data, File.ReadAllBytes(dir.File(name)));
    }

    [Fact]
    public async Task PauseKeepsStateAndResumeAsksOnlyForTheMissingRanges()
    {
        await using var server = await StartServerAsync();
        using var dir = new TempDir();
        using var cts = new CancellationTokenSource();

        // Cancellation fires once progress passes Data.Length / 3 = 1,052,691 bytes; DownloadAsync
        // then returns the task as Paused.
        DownloadTask paused = await DownloadAsync($"{server.BaseUrl}/slow.bin", dir.Path, cts.Token,
            (_, e) => { if (e.BytesDownloaded > Data.Length / 3) cts.Cancel(); });

        Assert.Equal(DownloadStatus.Paused, paused.Status);
        Assert.True(File.Exists(paused.StateFilePath));

        // Reloading from the state file stands in for a restart, and the per-segment Downloaded
        // counts must have survived.
        DownloadTask? loaded = await StateManager.LoadAsync(paused.StateFilePath);
        Assert.NotNull(loaded);
        long alreadyHad = loaded.Segments.Sum(s => s.Downloaded);
        Assert.True(alreadyHad > 0);
        // The log is cleared so that only requests made by the resume are counted.
        server.Requests.Clear();

        // The resume runs on Downloader directly, without a queue.
        await new Downloader(new HttpProtocolHandler()).StartAsync(loaded);

        Assert.Equal(DownloadStatus.Completed, loaded.Status);
        Assert.Equal(Data, File.ReadAllBytes(dir.File("slow.bin")));
        // The resume must ask for exactly the missing bytes. If 1,100,000 were already on disk,
        // the resumed ranges must sum to 2,058,073, with nothing fetched twice.
        Assert.Equal(Data.Length - alreadyHad, RangesAsked(server).Sum(r => r.To - r.From + 1));
        Assert.False(File.Exists(loaded.StateFilePath));
    }

    [Theory]
    [InlineData("missing.bin")]
    [InlineData("cut.bin")]
    public async Task MissingFileOrCutConnectionEndsFailed(string name)
    {
        await using var server = await StartServerAsync();
        using var dir = new TempDir();

        DownloadTask task = await DownloadAsync($"{server.BaseUrl}/{name}", dir.Path);

        Assert.Equal(DownloadStatus.Failed, task.Status);
        Assert.False(File.Exists(dir.File(name)));
        // Removes whatever state the failed task saved, so that nothing outlives the test.
        StateManager.Delete(task);
    }

    /// <summary>The real handler, except that segment 0 throws at once; Running counts the segments still at work.</summary>
    private sealed class FirstSegmentFails(Exception error) : IProtocolHandler
    {
        private readonly HttpProtocolHandler _http = new();
        /// <summary>
        /// Running is a field so that Interlocked can take it by ref; it returns to 0 only after
        /// every started segment has finished or thrown.
        /// </summary>
        public int Running;

        public bool CanHandle(string url) => _http.CanHandle(url);

        public Task<ServerFileInfo> GetFileInfoAsync(string url, Dictionary<string, string> headers, CancellationToken ct = default) =>
            _http.GetFileInfoAsync(url, headers, ct);

        public async Task DownloadSegmentAsync(DownloadSegment segment, string url, Dictionary<string, string> headers,
            IProgress<long> progress, CancellationToken ct = default)
        {
            // The throw comes before the increment, so the failing segment is never counted in
            // Running.
            if (segment.Index == 0) throw error;
            Interlocked.Increment(ref Running);
            try { await _http.DownloadSegmentAsync(segment, url, headers, progress, ct); }
            finally { Interlocked.Decrement(ref Running); }
        }
    }

    [Theory]
    [InlineData(typeof(TaskCanceledException))]
    [InlineData(typeof(IOException))]
    public async Task AFailedSegmentFailsTheDownloadAndStopsTheOthers(Type errorType)
    {
        await using var server = await StartServerAsync();
        using var dir = new TempDir();
        // Both exception types have a (string) constructor. The test expects Failed even for
        // TaskCanceledException, because no caller token was cancelled.
        var handler = new FirstSegmentFails((Exception)Activator.CreateInstance(errorType, "timed out")!);
        var task = new DownloadTask { Url = $"{server.BaseUrl}/slow.bin", SavePath = dir.Path };

        // With two segments per download, segment 1 runs a real slow download while segment 0
        // fails at once.
        using (var queue = new DownloadQueue(handler, maxConcurrent: 3, maxSegmentsPerDownload: 2))
            await Assert.ThrowsAsync(errorType, () => queue.EnqueueAsync(task));

        Assert.Equal(DownloadStatus.Failed, task.Status);
        // Zero means the surviving segment was stopped and had ended before EnqueueAsync
        // completed.
        Assert.Equal(0, handler.Running);
        Assert.False(File.Exists(dir.File("slow.bin")));
        StateManager.Delete(task);
    }

    [Fact]
    public async Task DisposingTheQueueCancelsRunningAndWaitingDownloads()
    {
        await using var server = await StartServerAsync();
        using var dir = new TempDir();
        // With one slot, the second download waits in the queue behind the first.
        var queue = new DownloadQueue(new HttpProtocolHandler(), maxConcurrent: 1);
        var running = new DownloadTask { Url = $"{server.BaseUrl}/slow.bin", SavePath = dir.Path };
        // Continuations run asynchronously, so the test does not resume inline on the thread that
        // raised progress.
        var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        queue.ProgressChanged += (_, _) => started.TrySetResult();

        Task first = queue.EnqueueAsync(running);
        Task second = queue.EnqueueAsync(new DownloadTask { Url = $"{server.BaseUrl}/files/b.bin", SavePath = dir.Path });
        await started.Task;
        queue.Dispose();

        // WaitAsync caps the wait. A hang raises TimeoutException, which is not an
        // OperationCanceledException, so it fails the assertion.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => first.WaitAsync(TimeSpan.FromSeconds(10)));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => second.WaitAsync(TimeSpan.FromSeconds(10)));
        // The interrupted download must end Paused rather than Failed, so its state is kept and is
        // removed here.
        Assert.Equal(DownloadStatus.Paused, running.Status);
        StateManager.Delete(running);
    }

    [Fact]
    public async Task FileNameComesFromContentDisposition()
    {
        await using var server = await StartServerAsync();
        using var dir = new TempDir();

        DownloadTask task = await DownloadAsync($"{server.BaseUrl}/report", dir.Path);

        Assert.Equal("Quarterly report.pdf", task.FileName);
        Assert.Equal(Data, File.ReadAllBytes(dir.File("Quarterly report.pdf")));
    }
}

[Collection(SharedStateCollection.Name)]
public class SharedLimitTests
{
    [Fact]
    public async Task BandwidthLimitStretchesTheDownloadToItsSize()
    {
        await using var server = await DownloadEngineTests.StartServerAsync();
        using var dir = new TempDir();
        long old = BandwidthLimiter.Instance.LimitBytesPerSecond;
        // At 1 MiB/s, the 3,158,073 bytes need at least about 3.01 s.
        const long limit = 1024 * 1024;
        BandwidthLimiter.Instance.LimitBytesPerSecond = limit;
        try
        {
            var watch = Stopwatch.StartNew();
            DownloadTask task = await DownloadEngineTests.DownloadAsync($"{server.BaseUrl}/files/a.bin", dir.Path);

            Assert.Equal(DownloadStatus.Completed, task.Status);
            Assert.True(watch.Elapsed.TotalSeconds >= (double)DownloadEngineTests.Data.Length / limit,
                $"took {watch.Elapsed.TotalSeconds:F2} s");
        }
        finally
        {
            // The limiter is process-wide, so the old limit is put back whatever the outcome.
            BandwidthLimiter.Instance.LimitBytesPerSecond = old;
        }
    }

    [Fact]
    public async Task OffPeakHoldsQueuedDownloadsOutsideTheWindowOnly()
    {
        await using var server = await DownloadEngineTests.StartServerAsync();
        using var dir = new TempDir();
        OffPeakSchedule peak = OffPeakSchedule.Instance;
        (bool enabled, TimeOnly start, TimeOnly end) = (peak.Enabled, peak.StartTime, peak.EndTime);
        // The window is a time of day, so the local time is taken without its date.
        var now = TimeOnly.FromDateTime(DateTime.Now);
        try
        {
            peak.Enabled = true;
            (peak.StartTime, peak.EndTime) = (now.AddHours(1), now.AddHours(-1));
            // The 1.5 s timeout is the only thing that ends the hold.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(1.5));
            var held = new DownloadTask { Url = $"{server.BaseUrl}/files/a.bin", SavePath = dir.Path };
            using (var queue = new DownloadQueue(new HttpProtocolHandler()))
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => queue.EnqueueAsync(held, ct: cts.Token));
            Assert.Equal(DownloadStatus.Queued, held.Status);
            // The held task must not have sent any request, not even a HEAD.
            Assert.Empty(server.Requests);

            (peak.StartTime, peak.EndTime) = (now.AddHours(-1), now.AddHours(1));
            // The window is now from an hour ago to an hour ahead, so the same download must start
            // and complete.
            DownloadTask inside = await DownloadEngineTests.DownloadAsync($"{server.BaseUrl}/files/a.bin", dir.Path);
            Assert.Equal(DownloadStatus.Completed, inside.Status);
        }
        finally
        {
            (peak.Enabled, peak.StartTime, peak.EndTime) = (enabled, start, end);
        }
    }
}
