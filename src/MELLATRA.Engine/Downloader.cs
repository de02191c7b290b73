using System.Collections.Concurrent;
using System.Linq;
using MELLATRA.Core.Enums;
using MELLATRA.Core.Events;
using MELLATRA.Core.Interfaces;
using MELLATRA.Core.Models;
using MELLATRA.Engine.Resume;
using MELLATRA.Engine.Segmentation;
using MELLATRA.Engine.Speed;
using Serilog;

namespace MELLATRA.Engine;

/// <summary>
/// Drives one download from start to finish: plan the segments, run them in parallel, split the
/// slow ones, assemble the final file and keep the resume state file up to date.
/// </summary>
public class Downloader : IDownloader
{
    private static readonly ILogger _log = Log.ForContext<Downloader>();

    private readonly IProtocolHandler _handler;
    private readonly int _maxSegments;

    // Don't split a segment unless its remaining range is at least this big
    private const long MinSplitBytes = 4 * 1024 * 1024;
    // A segment runs at most this fraction of the fastest segment's speed -> it's "slow"
    private const double SlowThreshold = 0.15;
    private const int SupervisorIntervalMs = 3000;
    private const int PollingIntervalMs = 200;

    public event EventHandler<DownloadProgressEvent>? ProgressChanged;
    public event EventHandler<DownloadStatusChangedEvent>? StatusChanged;

    /// <param name="maxSegments">
    /// Upper limit on concurrent segments.
    /// </param>
    public Downloader(IProtocolHandler handler, int maxSegments = 8)
    {
        _handler = handler;
        _maxSegments = maxSegments;
    }

    public async Task StartAsync(DownloadTask task, CancellationToken ct = default)
    {
        _log.Information("Download starting: {FileName} from {Url}", task.FileName, task.Url);

        try
        {
            SetStatus(task, DownloadStatus.Downloading);

            ServerFileInfo info = await _handler.GetFileInfoAsync(task.Url, task.Headers, ct);
            task.FileSize = info.FileSize;

            if (string.IsNullOrWhiteSpace(task.FileName))
            {
                task.FileName = info.FileName;
            }

            _log.Information("File info: {FileName}  Size={Size}  MultiPart={MultiPart}",
                task.FileName,
                info.FileSize > 0 ? $"{info.FileSize / 1048576.0:F2} MB" : "unknown",
                info.SupportsRanges);

            // Carry over partial progress if resuming
            if (task.Segments.Count == 0)
            {
                // Segments are planned only when the task brings none. A task loaded from a state
                // file keeps its ranges and Downloaded offsets, so a resume continues where each
                // segment stopped.
                task.Segments = SegmentPlanner.Plan(task.Id, info.FileSize, info.SupportsRanges, _maxSegments);
            }

            _log.Debug("Planned {Count} segment(s) for {FileName}", task.Segments.Count, task.FileName);

            // Write the state file up front
            await StateManager.SaveAsync(task);

            // The state file written above stays in place until the file is assembled. A crash
            // before that point leaves it behind for the next resume.
            await RunDynamicDownloadAsync(task, ct);

            // The download loop ends quietly when cancellation is requested, so this throw is what
            // sends a pause into the OperationCanceledException handler and skips assembly.
            ct.ThrowIfCancellationRequested();

            _log.Information("Assembling {Count} segment(s) → {FinalPath}", task.Segments.Count, task.FinalFilePath);
            await AssembleAsync(task, ct);

            // A size of zero or less means the server gave no length. The total is then known only
            // after the single segment has finished.
            if (task.FileSize <= 0)
            {
                // chunked transfer: we didn't know the size up front, report it now that it's final
                task.FileSize = task.Segments.Sum(s => s.Downloaded);
                ProgressChanged?.Invoke(this, new DownloadProgressEvent
                {
                    TaskId = task.Id,
                    BytesDownloaded = task.FileSize,
                    TotalBytes = task.FileSize,
                    SpeedBytesPerSecond = 0,
                    EstimatedTimeRemaining = null
                });
            }

            // This removes the state file and the temp segment directory. It must run after
            // assembly, because the parts live in that directory.
            StateManager.Delete(task);
            task.CompletedAt = DateTime.UtcNow;

            SetStatus(task, DownloadStatus.Completed);
            _log.Information("Download completed: {FileName}", task.FileName);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            _log.Information("Download paused: {FileName}", task.FileName);
            await StateManager.SaveAsync(task);
            SetStatus(task, DownloadStatus.Paused);
            // The exception is rethrown after saving state, so the caller sees both the pause and
            // its cause.
            throw;
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Download failed: {FileName}", task.FileName);
            await StateManager.SaveAsync(task);
            SetStatus(task, DownloadStatus.Failed);
            throw;
        }
    }

    /// <summary>
    /// Runs all segments through a bounded worker pool (<see cref="_maxSegments"/> at a time),
    /// and periodically splits the remaining work of active segments that
    /// fall far enough behind the rest.
    /// </summary>
    private async Task RunDynamicDownloadAsync(DownloadTask task, CancellationToken ct)
    {
        // Segments that are already complete are skipped. On resume, only unfinished ranges are
        // queued.
        var pending = new ConcurrentQueue<DownloadSegment>(
            task.Segments.Where(s => !s.IsCompleted));
        var active = new ConcurrentDictionary<int, ActiveSegment>();

        var globalSpeed = new SpeedCalculator(windowSeconds: 5);
        // Several segment workers report progress at once. This lock serializes the updates to the
        // shared speed calculator and the progress events.
        object progressLock = new();
        DateTime lastSupervise = DateTime.UtcNow;

        while (!ct.IsCancellationRequested)
        {
            // Reap finished workers first so a faulted one is seen (and ends the download) promptly,
            // instead of waiting for a supervision split pass to notice it.
            foreach (int idx in active.Keys.ToList())
            {
                if (active.TryGetValue(idx, out ActiveSegment? w) && w.Task.IsCompleted)
                {
                    if (!w.Task.IsCompletedSuccessfully)
                    {
                        // One faulted segment, or one cancelled by something other than its own
                        // token, ends the whole download. The other workers are stopped and waited
                        // for, then the worker's exception reaches StartAsync, which saves state
                        // and marks the task Failed.
                        foreach (ActiveSegment other in active.Values) other.Cts.Cancel();
                        await Task.WhenAll(active.Values.Select(a => Task.WhenAny(a.Task)));
                        await w.Task;
                    }

                    // A worker that was cancelled by a split is already out of this dictionary, so
                    // only workers that ended on their own are removed here.
                    if (active.TryRemove(idx, out ActiveSegment? done)) done.Cts.Dispose();
                }
            }

            // Start segments until the worker pool is full or there is nothing left to claim
            while (active.Count < _maxSegments && pending.TryDequeue(out DownloadSegment? segment))
            {
                // Each segment gets a linked source. A split can then stop one worker alone, while
                // a pause of the whole task still reaches every worker.
                var segmentCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                var segmentSpeed = new SpeedCalculator(windowSeconds: 5);

                Task runningTask = RunSegmentAsync(segment, task, segmentSpeed, globalSpeed, progressLock, segmentCts.Token);

                active[segment.Index] = new ActiveSegment(runningTask, segmentCts, segmentSpeed);
            }

            // The loop ends only when no worker is running and nothing is queued. New halves from
            // a split are queued before the next check, so they are not lost.
            if (active.IsEmpty && pending.IsEmpty)
            {
                break;
            }

            // The delay throws on cancellation, which makes a pause take effect within one polling
            // interval.
            await Task.Delay(PollingIntervalMs, ct);

            // A split cancels the victim's token (stopping its worker) and adds the victim's
            // remaining range to the queue; Dictionary.Remove before Cancel() keeps the finished-
            // worker cleanup above from mistaking this for a real fault.
            if ((DateTime.UtcNow - lastSupervise).TotalMilliseconds >= SupervisorIntervalMs)
            {
                await TrySplitSlowSegments(task, pending, active);
                // State is saved on each supervision pass, every 3 s or more, so new split ranges
                // and their progress survive a crash.
                await StateManager.SaveAsync(task);
                lastSupervise = DateTime.UtcNow;
            }
        }
    }

    private async Task RunSegmentAsync(
        DownloadSegment segment,
        DownloadTask task,
        SpeedCalculator segSpeed,
        SpeedCalculator globalSpeed,
        object progressLock,
        CancellationToken ct)
    {
        var progress = new Progress<long>(bytes =>
        {
            segSpeed.Add(bytes);

            lock (progressLock)
            {
                globalSpeed.Add(bytes);

                long totalDownloaded;
                lock (task.Segments) totalDownloaded = task.Segments.Sum(s => s.Downloaded);

                ProgressChanged?.Invoke(this, new DownloadProgressEvent
                {
                    TaskId = task.Id,
                    BytesDownloaded = totalDownloaded,
                    TotalBytes = task.FileSize,
                    SpeedBytesPerSecond = globalSpeed.GetBytesPerSecond(),
                    EstimatedTimeRemaining = globalSpeed.GetEta(task.FileSize - totalDownloaded)
                });
            }
        });

        try
        {
            await _handler.DownloadSegmentAsync(segment, task.Url, task.Headers, progress, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Finds active segments that are far enough behind the fastest one
    /// and big enough to be worth it, stops them and re-plans their remaining range
    /// as new segments that idle workers can claim.
    /// </summary>
    private async Task TrySplitSlowSegments(
        DownloadTask task,
        ConcurrentQueue<DownloadSegment> pending,
        ConcurrentDictionary<int, ActiveSegment> active)
    {
        // With fewer than two workers there is nothing to compare against.
        if (active.Count < 2)
        {
            return;
        }

        var snapshot = active.Select(kv => (Index: kv.Key, Speed: kv.Value.Speed.GetBytesPerSecond())).ToList();
        double maxSpeed = snapshot.Max(x => x.Speed);

        if (maxSpeed <= 0)
        {
            return; // not enough samples yet to compare against
        }

        foreach ((int idx, double speed) in snapshot)
        {
            // A segment counts as slow at 15% or less of the fastest. For example, with the
            // fastest at 2 MB/s, a segment at 300 KB/s or slower qualifies.
            if (speed > maxSpeed * SlowThreshold)
            {
                continue;
            }

            DownloadSegment? segment = task.Segments.FirstOrDefault(s => s.Index == idx);
            if (segment is null)
            {
                continue;
            }

            // The range is inclusive. For example, Start=0, End=99 and Downloaded=40 leaves bytes
            // 40 to 99, which is 60 bytes.
            long remaining = segment.End - (segment.Start + segment.Downloaded) + 1;

            if (remaining < MinSplitBytes)
            {
                continue;
            }

            // remove first so the worker's own faulted-status cleanup doesn't read our Cancel() below
            if (!active.TryRemove(idx, out ActiveSegment? victim))
            {
                // If the worker already finished or was removed in the meantime, the segment is
                // left alone.
                continue;
            }

            // The token is cancelled after the removal, so the loop never inspects this worker's
            // cancelled task. The worker is waited for, so its last bytes are counted before the
            // rest of its range is re-planned.
            victim.Cts.Cancel();
            await Task.WhenAny(victim.Task);
            victim.Cts.Dispose();

            _log.Debug("Splitting slow segment {Index} ({Speed:F0} B/s) for {FileName}",
                idx, speed, task.FileName);

            SplitSegment(segment, task, pending);
        }
    }

    /// <summary>
    /// Re-plans the not yet downloaded part of a just-stopped segment as two new segments.
    /// The stopped segment keeps what it already has; if it has nothing, it and its
    /// .tmp file are dropped.
    /// </summary>
    private static void SplitSegment(DownloadSegment segment, DownloadTask task, ConcurrentQueue<DownloadSegment> pending)
    {
        string tempDir = Path.GetDirectoryName(segment.TempFilePath)!;

        long downloaded = segment.Downloaded;
        long remainingStart = segment.Start + downloaded;
        long remainingEnd = segment.End;
        // The first half takes the lower part of the range including the midpoint. For example,
        // bytes 40 to 99 give a midpoint of 69, so the halves are 40–69 and 70–99.
        long midpoint = remainingStart + (remainingEnd - remainingStart) / 2;

        lock (task.Segments)
        {
            if (downloaded > 0)
            {
                // The stopped segment's End is trimmed to its last downloaded byte, so the segment
                // becomes complete and its part is not fetched twice.
                segment.End = remainingStart - 1; // keep only what it already has
            }
            else
            {
                // nothing of this segment worth keeping -- drop it and its (empty) file
                task.Segments.Remove(segment);

                if (File.Exists(segment.TempFilePath))
                {
                    File.Delete(segment.TempFilePath);
                }
            }

            // New indexes go past the current maximum, so their temp file names and dictionary
            // keys never collide with existing segments.
            int firstIndex = task.Segments.Count == 0 ? 0 : task.Segments.Max(s => s.Index) + 1;
            int secondIndex = firstIndex + 1;

            var firstHalf = new DownloadSegment
            {
                Index = firstIndex,
                Start = remainingStart,
                End = midpoint,
                TempFilePath = Path.Combine(tempDir, $"seg_{firstIndex:D4}.tmp")
            };

            var secondHalf = new DownloadSegment
            {
                Index = secondIndex,
                Start = midpoint + 1,
                End = remainingEnd,
                TempFilePath = Path.Combine(tempDir, $"seg_{secondIndex:D4}.tmp")
            };

            task.Segments.Add(firstHalf);
            task.Segments.Add(secondHalf);

            pending.Enqueue(firstHalf);
            pending.Enqueue(secondHalf);
        }
    }

    private static async Task AssembleAsync(DownloadTask task, CancellationToken ct)
    {
        Directory.CreateDirectory(task.SavePath);

        string destPath = task.FinalFilePath;
        // Assembly follows start offset, not index, because split halves get higher indexes than
        // the segments that come after them in the file.
        var parts = task.Segments.Where(s => s.Downloaded > 0 && File.Exists(s.TempFilePath)).OrderBy(s => s.Start).ToList();

        // Single part: just move it into place, no need for a copy loop
        if (parts.Count == 1)
        {
            // A single part is moved, not copied, which removes it from the temp directory.
            File.Move(parts[0].TempFilePath, destPath, overwrite: true);
            return;
        }

        await using var output = new FileStream(
            destPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 80 * 1024,
            useAsync: true);

        foreach (DownloadSegment segment in parts)
        {
            await using var input = File.OpenRead(segment.TempFilePath);
            await input.CopyToAsync(output, ct);
        }
    }

    private void SetStatus(DownloadTask task, DownloadStatus newStatus)
    {
        DownloadStatus old = task.Status;
        task.Status = newStatus;

        StatusChanged?.Invoke(this, new DownloadStatusChangedEvent
        {
            TaskId = task.Id,
            OldStatus = old,
            NewStatus = newStatus
        });
    }

    private record ActiveSegment(Task Task, CancellationTokenSource Cts, SpeedCalculator Speed);
}
