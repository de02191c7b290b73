using MELLATRA.Core.Enums;
using MELLATRA.Core.Events;
using MELLATRA.Core.Interfaces;
using MELLATRA.Core.Models;
using MELLATRA.Network.OffPeak;
using Serilog;

namespace MELLATRA.Engine.Queue;

/// <summary>
/// Priority-aware download queue.
/// Controls how many Downloaders run concurrently.
/// </summary>
public class DownloadQueue : IDisposable
{
    private static readonly ILogger _log = Log.ForContext<DownloadQueue>();

    private readonly IProtocolHandler _handler;
    private readonly SemaphoreSlim    _slots;
    private readonly int              _maxSegmentsPerDownload;

    // Track active downloaders per task
    private readonly List<ActiveEntry> _active     = [];
    private readonly object            _activeLock = new();

    private bool _disposed;
    private readonly CancellationTokenSource _disposing = new();

    public event EventHandler<DownloadProgressEvent>?    ProgressChanged;
    public event EventHandler<DownloadStatusChangedEvent>? StatusChanged;

    public int MaxConcurrent { get; }

    // ─── Constructor ──────────────────────────────────────────────────────────

    public DownloadQueue(
        IProtocolHandler handler,
        int maxConcurrent               = 3,
        int maxSegmentsPerDownload      = 8)
    {
        _handler               = handler;
        MaxConcurrent          = maxConcurrent;
        // Initial and maximum counts are equal, so at most maxConcurrent downloads hold a slot at
        // once, e.g. 3 gives three running and the rest waiting.
        _slots                 = new SemaphoreSlim(maxConcurrent, maxConcurrent);
        _maxSegmentsPerDownload = maxSegmentsPerDownload;
    }

    // ─── Public API ───────────────────────────────────────────────────────────

    /// <summary>Enqueue a task. It will start immediately if a slot is free.</summary>
    public Task EnqueueAsync(
        DownloadTask    task,
        DownloadPriority priority = DownloadPriority.Normal,
        CancellationToken ct      = default)
    {
        _log.Information("Queued: {FileName}  Priority={Priority}", task.FileName, priority);
        task.Status = DownloadStatus.Queued;
        return RunWithSlotAsync(task, ct);
    }

    /// <summary>Enqueue multiple tasks with different priorities.</summary>
    public Task EnqueueBatchAsync(
        IEnumerable<(DownloadTask Task, DownloadPriority Priority)> items,
        CancellationToken ct = default)
    {
        // Items are enqueued in ascending order of their priority value
        var sorted = items.OrderBy(x => x.Priority);
        // Ordering only affects the order in which the calls begin waiting; the returned task
        // completes when every item has finished and faults if any fails.
        return Task.WhenAll(sorted.Select(x => EnqueueAsync(x.Task, x.Priority, ct)));
    }

    /// <summary>Cancel all queued and active downloads.</summary>
    public void CancelAll()
    {
        // Only downloads holding a slot are in the list; tasks still waiting for the off-peak
        // window or a slot are not reached here and stop only through their own token.
        lock (_activeLock)
        {
            foreach (var entry in _active)
                entry.Cts.Cancel();
        }
    }

    /// <summary>Pause all active downloads by cancelling them.</summary>
    public void PauseAll()
    {
        CancelAll();
    }

    /// <summary>Resume all paused downloads.</summary>
    public Task ResumeAllAsync(
        IEnumerable<DownloadTask> pausedTasks,
        CancellationToken ct = default)
    {
        // Every resumed task goes back in at Normal priority and waits for the window and a slot
        // again.
        return Task.WhenAll(pausedTasks.Select(t => EnqueueAsync(t, ct: ct)));
    }

    // ─── Private ──────────────────────────────────────────────────────────────

    private async Task RunWithSlotAsync(DownloadTask task, CancellationToken ct)
    {
        // Wait for off-peak window
        await OffPeakSchedule.Instance.WaitForWindowAsync(ct);

        // The active count is read without locking, so it is approximate in the log.
        _log.Debug("Waiting for download slot: {FileName}  (active={Active}/{Max})",
            task.FileName, MaxConcurrent - _slots.CurrentCount, MaxConcurrent);

        // Dispose also ends the wait, so no caller is left waiting on a disposed semaphore.
        await _slots.WaitAsync(ct).WaitAsync(_disposing.Token);
        _log.Debug("Slot acquired for: {FileName}", task.FileName);

        // The linked source lets CancelAll stop this one download without cancelling the caller's
        // token; the using disposes it only after the finally block has removed the entry, so
        // CancelAll never sees a disposed source.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var entry = new ActiveEntry(task, linkedCts);

        lock (_activeLock) _active.Add(entry);

        try
        {
            var downloader = new Downloader(_handler, _maxSegmentsPerDownload);
            downloader.ProgressChanged += (s, e) => ProgressChanged?.Invoke(s, e);
            downloader.StatusChanged   += (s, e) => StatusChanged?.Invoke(s, e);
            await downloader.StartAsync(task, linkedCts.Token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.Error(ex, "Unhandled error in queue slot for: {FileName}", task.FileName);
            throw;
        }
        finally
        {
            // Removal and Release run on success, failure and cancellation alike, so a slot is
            // never lost; Release happens only after WaitAsync succeeded, because a cancelled wait
            // throws before the try, and not once Dispose has disposed the semaphore.
            lock (_activeLock) _active.Remove(entry);
            if (!_disposed) _slots.Release();
            _log.Debug("Slot released for: {FileName}", task.FileName);
        }
    }

    // ─── Dispose ──────────────────────────────────────────────────────────────

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Cancelling before disposing the semaphore lets running and waiting downloads unwind.
        CancelAll();
        _disposing.Cancel();
        _slots.Dispose();
    }

    // ─── Internal record ──────────────────────────────────────────────────────

    private record ActiveEntry(DownloadTask Task, CancellationTokenSource Cts);
}
