/*
 * Drives the main download window. It loads saved history into item view models, filters them by
 * category for display, and starts, pauses, resumes and deletes downloads through a DownloadQueue.
 * Each queued run gets a CancellationTokenSource kept in a dictionary under a lock; pausing
 * cancels that token, and the run's continuation removes the entry when it ends. Queue progress
 * and status events are marshalled through the dispatcher before they touch the list, the
 * repository or the status bar. Media grabs bypass the queue, run on a background task and map
 * percentages onto the row's byte counters, while license and scheduler hooks reuse the same badge
 * and start paths.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MELLATRA.Core.Enums;
using MELLATRA.Core.Events;
using MELLATRA.Core.Models;
using MELLATRA.Engine.Queue;
using MELLATRA.MediaGrabber;
using MELLATRA.Network.Http;
using MELLATRA.Scheduler;
using MELLATRA.Scheduler.Models;
using MELLATRA.Scheduler.Storage;
using MELLATRA.UI.Data;
using MELLATRA.UI.Services;
using MELLATRA.UI.Views;
using MELLATRA.Licensing;

namespace MELLATRA.UI.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    private readonly DownloadQueue _queue;
    private readonly DownloadRepository _repo;
    private readonly AppSettings _settings;
    private readonly MediaGrabberService? _grabber;
    private readonly SchedulerRepository? _schedulerRepo;
    private readonly SchedulerService? _schedulerService;
    /// <summary>
    /// Maps a task id to the token source of its current queued run. A new run for the same id
    /// overwrites the entry. All access goes through _ctsLock because ContinueWith callbacks remove
    /// entries off the UI thread.
    /// </summary>
    private readonly Dictionary<Guid, CancellationTokenSource> _taskCts = [];
    private readonly object _ctsLock = new();

    /// <summary>
    /// Master list of every row. VisibleDownloads is a copy rebuilt only by ApplyCategoryFilter, so
    /// every change here must be followed by that call to show up.
    /// </summary>
    [ObservableProperty] private ObservableCollection<DownloadItemViewModel> _allDownloads = [];
    [ObservableProperty] private ObservableCollection<DownloadItemViewModel> _visibleDownloads = [];
    /// <summary>
    /// When non-empty, this multi-selection takes precedence over SelectedItem for the pause,
    /// resume and delete selection commands.
    /// </summary>
    internal List<DownloadItemViewModel> SelectedItems { get; set; } = [];
    [ObservableProperty] private string _selectedCategory = "All";
    [ObservableProperty] private DownloadItemViewModel? _selectedItem;
    [ObservableProperty] private string _statusText = "Ready";
    [ObservableProperty] private double _totalSpeed;
    [ObservableProperty] private int _activeCount;

    // ── License status bar ───────────────────────────────────────────────────
    private readonly LicenseChecker? _licenseChecker;
    [ObservableProperty] private string _licenseBadge = "🔑 License";
    [ObservableProperty] private string _licenseTooltip = "Click to manage license";

    /// <summary>
    /// "All" followed by each DownloadCategory name; ApplyCategoryFilter compares SelectedCategory
    /// against these strings.
    /// </summary>
    public IEnumerable<string> Categories { get; } =
        new[] { "All" }.Concat(Enum.GetNames<DownloadCategory>());

    public MainViewModel(AppSettings settings, DownloadRepository repo,
                         SchedulerRepository? schedulerRepo = null,
                         SchedulerService? schedulerService = null,
                         LicenseChecker? licenseChecker = null)
    {
        _settings         = settings;
        _repo             = repo;
        _schedulerRepo    = schedulerRepo;
        _schedulerService = schedulerService;

        // License checker integration
        _licenseChecker = licenseChecker;
        // With no checker, Current is null, so the badge starts in its "No License" form.
        UpdateLicenseBadge(licenseChecker?.Current);
        if (licenseChecker is not null)
            licenseChecker.LicenseChanged += OnLicenseChanged;
        var handler = new HttpProtocolHandler(settings.Proxy);
        _queue = new DownloadQueue(handler, settings.MaxConcurrentDownloads, settings.MaxSegmentsPerDownload);
        _queue.ProgressChanged += OnProgressChanged;
        _queue.StatusChanged   += OnStatusChanged;

        // _grabber stays null if construction throws; GrabVideoAsync checks for that and shows a
        // warning instead.
        try { _grabber = new MediaGrabberService(); } catch { /* yt-dlp not found */ }
        // History rows are only displayed here; none of them is enqueued until the user resumes
        // it.
        LoadHistory();
    }

    /// <summary>
    /// The three selection commands decide CanExecute from SelectedItem's status, so they must be
    /// re-evaluated whenever the selection changes.
    /// </summary>
    partial void OnSelectedItemChanged(DownloadItemViewModel? value)
    {
        PauseSelectedCommand.NotifyCanExecuteChanged();
        ResumeSelectedCommand.NotifyCanExecuteChanged();
        DeleteSelectedCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedCategoryChanged(string value) => ApplyCategoryFilter();

    private void LoadHistory()
    {
        foreach (var rec in _repo.LoadAll())
        {
            // A task that was Downloading or Queued when history was saved cannot still be running at
            // startup, so it is shown as Paused and can be resumed by the user.
            var status = rec.Status is DownloadStatus.Downloading or DownloadStatus.Queued
                ? DownloadStatus.Paused : rec.Status;
            var task = new DownloadTask
            {
                Id = rec.Id, Url = rec.Url, FileName = rec.FileName, SavePath = rec.SavePath,
                FileSize = rec.FileSize, Status = status, Category = rec.Category,
            };
            // Only records whose status was rewritten are saved again, keeping the stored status
            // in line with what is shown.
            if (task.Status != rec.Status) _repo.Upsert(task);

            var vm = CreateItemVm(task);
            // Restores the progress bar from the stored byte count, with zero speed and no time
            // estimate.
            vm.UpdateProgress(rec.Downloaded, rec.FileSize, 0, null);
            AllDownloads.Add(vm);
        }
        ApplyCategoryFilter();
    }

    [RelayCommand]
    private void AddDownload()
    {
        var vm = new AddDownloadViewModel { SavePath = _settings.DefaultSavePath };
        var dlg = new AddDownloadDialog(vm) { Owner = Application.Current.MainWindow };
        if (dlg.ShowDialog() != true) return;

        var task = new DownloadTask
        {
            Url          = vm.Url,
            FileName     = vm.FileName,
            SavePath     = string.IsNullOrWhiteSpace(vm.SavePath) ? _settings.DefaultSavePath : vm.SavePath,
            Category     = vm.Category,
            SpeedLimitBytesPerSecond = _settings.MaxSpeedKbps > 0 ? _settings.MaxSpeedKbps * 1024L : 0,
        };
        StartDownload(task);
    }

    /// <summary>Starts a download requested from the browser.
    /// Opens AddDownloadDialog with the URL pre-filled so the user can confirm/edit.</summary>
    internal void StartDownloadFromBrowser(string url, Dictionary<string, string>? headers,
        string? suggestedFileName)
    {
        var vm = new AddDownloadViewModel { Url = url, SavePath = _settings.DefaultSavePath };
        if (!string.IsNullOrWhiteSpace(suggestedFileName))
            vm.FileName = suggestedFileName;
        if (headers is not null)
            foreach (var (k, v) in headers)
                vm.ExtraHeaders[k] = v;

        var dlg = new AddDownloadDialog(vm) { Owner = Application.Current.MainWindow };
        if (dlg.ShowDialog() != true) return;

        var task = new DownloadTask
        {
            Url                      = vm.Url,
            FileName                 = vm.FileName,
            SavePath                 = string.IsNullOrWhiteSpace(vm.SavePath)
                                           ? _settings.DefaultSavePath : vm.SavePath,
            Category                 = vm.Category,
            Headers                  = vm.ExtraHeaders,
            SpeedLimitBytesPerSecond = _settings.MaxSpeedKbps > 0 ? _settings.MaxSpeedKbps * 1024L : 0,
        };
        StartDownload(task);
    }

    /// <summary>
    /// Returns the name unchanged if nothing exists under it; otherwise it counts up from 1.
    /// Example: if "a.zip" and "a (1).zip" exist, the result is "a (2).zip". Only files already on
    /// disk are checked.
    /// </summary>
    private static string UniqueFileName(string saveDir, string fileName)
    {
        if (!File.Exists(Path.Combine(saveDir, fileName))) return fileName;
        var name = Path.GetFileNameWithoutExtension(fileName);
        var ext  = Path.GetExtension(fileName);
        int n = 1;
        while (File.Exists(Path.Combine(saveDir, $"{name} ({n}){ext}"))) n++;
        return $"{name} ({n}){ext}";
    }

    internal Task StartDownload(DownloadTask task)
    {
        // The name is fixed before the row is built and saved, so the list and the repository both
        // carry the final name.
        task.FileName = UniqueFileName(task.SavePath, task.FileName);
        var vm = CreateItemVm(task);
        AllDownloads.Insert(0, vm);
        ApplyCategoryFilter();
        _repo.Upsert(task);

        var cts = new CancellationTokenSource();
        // The token is registered before EnqueueAsync so that a pause issued right after starting
        // can find it.
        lock (_ctsLock) _taskCts[task.Id] = cts;

        var run = _queue.EnqueueAsync(task, DownloadPriority.Normal, cts.Token);
        // Runs whether the download completes, faults or is cancelled. It drops the token entry
        // and then refreshes the status bar on the UI thread.
        run.ContinueWith(_ => { RemoveCts(task.Id); Application.Current.Dispatcher.Invoke(UpdateStatusBar); });
        return run;
    }

    [RelayCommand(CanExecute = nameof(CanPause))]
    private void PauseSelected()
    {
        // Pause, resume and delete all resolve their targets this way: multi-selection first, then
        // the single selection, then nothing.
        var targets = SelectedItems.Count > 0 ? SelectedItems : SelectedItem is null ? [] : [SelectedItem];
        lock (_ctsLock)
            foreach (var item in targets)
                if (_taskCts.TryGetValue(item.Task.Id, out var cts)) cts.Cancel();
    }
    /// <summary>
    /// Only SelectedItem is checked, so the button state ignores the rest of a multi-selection.
    /// </summary>
    private bool CanPause() => SelectedItem?.Status == DownloadStatus.Downloading
                               || SelectedItem?.Status == DownloadStatus.Queued;

    [RelayCommand(CanExecute = nameof(CanResume))]
    private void ResumeSelected()
    {
        var targets = SelectedItems.Count > 0 ? SelectedItems : SelectedItem is null ? [] : [SelectedItem];
        // Only Paused rows are resumed; other rows in the selection are ignored.
        foreach (var item in targets.Where(v => v.Status == DownloadStatus.Paused))
            ResumeTask(item.Task);
    }
    private bool CanResume() => SelectedItem?.Status == DownloadStatus.Paused;
    /// <summary>
    /// Re-enqueues an existing task under its same id and row, without renaming or re-inserting it.
    /// The continuation only removes the token entry and does not refresh the status bar.
    /// </summary>
    private Task ResumeTask(DownloadTask task)
    {
        task.Status   = DownloadStatus.Queued;
        // Status goes back to Queued so the queue treats this as a new run.
        task.Segments = []; // clear paused segment state so EnqueueAsync probes fresh
        var cts = new CancellationTokenSource();
        lock (_ctsLock) _taskCts[task.Id] = cts;
        var run = _queue.EnqueueAsync(task, DownloadPriority.Normal, cts.Token);
        run.ContinueWith(_ => RemoveCts(task.Id));
        return run;
    }

    [RelayCommand(CanExecute = nameof(CanDelete))]
    private void DeleteSelected()
    {
        var targets = SelectedItems.Count > 0 ? SelectedItems : SelectedItem is null ? [] : [SelectedItem];
        DeleteItems(targets);
    }
    private bool CanDelete() => SelectedItem is not null;

    internal void DeleteItems(IEnumerable<DownloadItemViewModel> items)
    {
        // The snapshot keeps the loop valid even if the caller passes a collection that the
        // removal below changes.
        foreach (var item in items.ToList())
        {
            // The running download is cancelled before its row and record disappear. The token
            // entry itself is removed later by the run's continuation. Files on disk are not
            // touched here.
            lock (_ctsLock) { if (_taskCts.TryGetValue(item.Task.Id, out var c)) c.Cancel(); }
            _repo.Delete(item.Task.Id);
            AllDownloads.Remove(item);
        }
        ApplyCategoryFilter();
    }

    [RelayCommand]
    private void PauseAll()
    {
        // Every registered run is cancelled; the entries stay until each run's continuation
        // removes them.
        lock (_ctsLock) foreach (var cts in _taskCts.Values) cts.Cancel();
    }

    [RelayCommand]
    private void ResumeAll()
    {
        foreach (var item in AllDownloads.Where(v => v.Status == DownloadStatus.Paused))
            ResumeTask(item.Task);
    }

    [RelayCommand]
    private void ToggleTheme()
    {
        ThemeManager.Toggle();
        // The new theme is persisted at once.
        _settings.Theme = ThemeManager.Current.ToString();
        _settings.Save();
    }

    // ── Scheduler ────────────────────────────────────────────────────────────

    [RelayCommand]
    private void OpenScheduler()
    {
        // Without both scheduler dependencies, the command silently does nothing.
        if (_schedulerRepo is null || _schedulerService is null) return;
        var vm  = new SchedulerViewModel(_schedulerRepo, _schedulerService);
        var dlg = new SchedulerWindow(vm) { Owner = Application.Current.MainWindow };
        dlg.ShowDialog();
    }

    /// <summary>Marshals to UI thread.
    /// If the URL is already a paused download, resumes it; otherwise starts a new one.</summary>
    internal Task StartScheduledDownloadAsync(ScheduledJob job, CancellationToken ct)
    {
        // InvokeAsync yields an operation whose Task wraps the download's Task; Unwrap flattens
        // it, so callers wait for the download itself to finish, not just for the dispatch.
        return Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // Matching is a case-insensitive comparison of the whole URL and only looks at Paused
            // rows; a row with the same URL in any other state leads to a new download.
            var existing = AllDownloads.FirstOrDefault(v =>
                string.Equals(v.Task.Url, job.Url, StringComparison.OrdinalIgnoreCase) &&
                v.Status == DownloadStatus.Paused);

            if (existing is not null) return ResumeTask(existing.Task);

            var uri      = new Uri(job.Url);
            var fileName = Path.GetFileName(Uri.UnescapeDataString(uri.AbsolutePath));

            var task = new DownloadTask
            {
                Url      = job.Url,
                FileName = fileName,
                SavePath = string.IsNullOrWhiteSpace(job.SavePath)
                               ? _settings.DefaultSavePath : job.SavePath,
                Category = DownloadCategory.General,
            };
            return StartDownload(task);
        }).Task.Unwrap();
    }

    [RelayCommand]
    private void OpenSettings()
    {
        var vm = new SettingsViewModel(_settings);
        var dlg = new SettingsWindow(vm) { Owner = Application.Current.MainWindow };
        dlg.ShowDialog();
    }

    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        await AutoUpdater.CheckAsync(silent: true, serverUrl: _settings.UpdateServerUrl);
    }

    [RelayCommand]
    private void OpenLicense()
    {
        if (_licenseChecker is null) return;
        var vm   = new LicenseActivationViewModel(_licenseChecker);
        var view = new LicenseActivationWindow(vm) { Owner = Application.Current.MainWindow };
        view.ShowDialog();
        // The badge is refreshed after the dialog closes regardless of what happened in it, in
        // addition to LicenseChanged events.
        UpdateLicenseBadge(_licenseChecker.Current);
    }

    /// <summary>
    /// The event is raised from the checker; the badge properties are set on the UI thread.
    /// </summary>
    private void OnLicenseChanged(LicenseInfo info) =>
        Application.Current.Dispatcher.InvokeAsync(() => UpdateLicenseBadge(info));

    private void UpdateLicenseBadge(LicenseInfo? info)
    {
        // A missing checker or a NoLicense state both show the activation prompt.
        if (info is null || info.State == LicenseState.NoLicense)
        {
            LicenseBadge   = "⚠ No License";
            LicenseTooltip = "Click to activate MELLATRA";
            return;
        }

        // Formatted as day, abbreviated month and year. It is appended to both trial and paid
        // badges and is omitted when there is no expiry.
        var expiry = info.ExpiresAt.HasValue
            ? $" · Expires {info.ExpiresAt.Value:dd MMM yyyy}"
            : string.Empty;

        // A non-trial license shows its plan name, or "Licensed" when Plan is null.
        LicenseBadge = info.State == LicenseState.Trial
            ? $"🔑 Trial{expiry}"
            : $"✓ {info.Plan ?? "Licensed"}{expiry}";

        LicenseTooltip = info.IsOffline ? "License verified offline" : "License verified online";
    }


    [RelayCommand]
    private void OpenFolder()
    {
        if (SelectedItem is null) return;
        // Delegates to the row's own command, so the folder logic lives in DownloadItemViewModel.
        SelectedItem.OpenFolderCommand.Execute(null);
    }

    // ── Media Grabber ────────────────────────────────────────────────────────

    [RelayCommand]
    private async Task GrabVideoAsync()
    {
        if (_grabber is null)
        {
            MessageBox.Show(
                "yt-dlp.exe was not found.\n\nPlace yt-dlp.exe in the tools/ folder next to MELLATRA.exe.",
                "MELLATRA — Media Grabber", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var vm = new MediaGrabViewModel(_grabber);
        var dlg = new MediaGrabDialog(vm) { Owner = Application.Current.MainWindow };
        // Cancelling the dialog or choosing no format aborts before any row is created.
        if (dlg.ShowDialog() != true || vm.SelectedFormat is null) return;

        var format = vm.SelectedFormat;

        // The prompt appears only when ffmpeg is missing and the format is taller than 720;
        // declining aborts before anything is created.
        if (ToolLocator.FindFfmpeg() is null && format.Height > 720)
        {
            var ans = MessageBox.Show(
                $"ffmpeg.exe was not found in the tools/ folder.\n\n" +
                $"Without ffmpeg, MELLATRA cannot merge video+audio for {format.Height}p.\n" +
                $"A lower quality pre-muxed format with audio will be downloaded instead.\n\n" +
                $"To get {format.Height}p with audio, place ffmpeg.exe in the tools/ folder.\n\n" +
                $"Continue anyway?",
                "MELLATRA — ffmpeg not found",
                MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (ans != MessageBoxResult.Yes) return;
        }

        var savePath = _settings.GetSavePath(DownloadCategory.Video);
        // Keeps the text before the first '·' and replaces spaces with underscores. For example,
        // "Audio only · m4a" becomes "Audio_only".
        var safeLabel = format.Label.Split('·')[0].Trim()
                              .Replace(" ", "_");
        var ext       = vm.ExtractMp3 ? ".mp3" : ".mp4";
        var grabFileName = UniqueFileName(savePath, safeLabel + ext);
        var fullPath  = Path.Combine(savePath, grabFileName);

        // A size of 0 means unknown; the progress code then reports against a total of 100, so the
        // bar shows a percentage.
        var knownSize = format.FileSizeBytes > 0 ? format.FileSizeBytes : 0L;
        var task = new DownloadTask
        {
            Url      = vm.Url,
            FileName = grabFileName,
            SavePath = savePath,
            Category = DownloadCategory.Video,
            FileSize = knownSize,
        };

        // The row is never enqueued and gets no token entry, so Pause, Pause All and delete cannot
        // stop a running grab.
        var itemVm = CreateItemVm(task);
        AllDownloads.Insert(0, itemVm);
        ApplyCategoryFilter();
        _repo.Upsert(task);

        // The queue does not drive this row, so its status and progress are set directly here.
        itemVm.UpdateStatus(DownloadStatus.Downloading);
        if (knownSize > 0) itemVm.UpdateProgress(0, knownSize, 0, null);

        _ = Task.Run(async () =>
        {
            // Download intermediate file (audio-only mp4 for MP3, final path otherwise)
            var intermediateFile = vm.ExtractMp3
                ? Path.ChangeExtension(fullPath, ".tmp.mp4")
                : fullPath;

            try
            {
                Directory.CreateDirectory(savePath);
                // For MP3, the download fills 0–90% of the bar and conversion fills the last 10%.
                var downloadScale = vm.ExtractMp3 ? 0.9 : 1.0;
                var dlProgress    = new Progress<double>(pct =>
                    Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        var mapped = pct * downloadScale;
                        // Example: pct 50 in MP3 mode maps to 45; with knownSize 10,000,000 the
                        // bar shows 4,500,000 bytes. With an unknown size it shows 45 of 100.
                        long bytes = knownSize > 0 ? (long)(mapped / 100.0 * knownSize) : (long)mapped;
                        itemVm.UpdateProgress(bytes, knownSize > 0 ? knownSize : 100, 0, null);
                    }));

                await _grabber.DownloadAsync(vm.Url, format.FormatId, intermediateFile,
                                             dlProgress);

                // ── Post-process: MP3 extraction via ffmpeg ───────────────────
                if (vm.ExtractMp3)
                {
                    var convProgress = new Progress<int>(pct =>
                        Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            // Conversion progress is mapped into 90–100%. For example, pct 40
                            // gives 94, which is 9,400,000 of 10,000,000 bytes.
                            var bytes = knownSize > 0 ? (long)((90.0 + pct * 0.1) / 100.0 * knownSize)
                                                      : (long)(90.0 + pct * 0.1);
                            itemVm.UpdateProgress(bytes, knownSize > 0 ? knownSize : 100, 0, null);
                        }));

                    await _grabber.ExtractMp3Async(intermediateFile, fullPath,
                                                   bitrate: "192k", convProgress);
                    // The intermediate file is deleted only after extraction succeeds; on failure,
                    // the catch block removes it.
                    File.Delete(intermediateFile); // remove intermediate .mp4
                }

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // A row deleted during the grab stays deleted.
                    if (!AllDownloads.Contains(itemVm)) return;
                    // The final size is read from the file on disk and replaces any estimate from
                    // the format list.
                    task.FileSize = new FileInfo(fullPath).Length;
                    itemVm.UpdateProgress(task.FileSize, task.FileSize, 0, null);
                    task.Status = DownloadStatus.Completed;
                    itemVm.UpdateStatus(DownloadStatus.Completed);
                    _repo.Upsert(task);
                    ((App)Application.Current).ShowDownloadCompleteNotification(task.FileName);
                    UpdateStatusBar();
                });
            }
            catch (Exception ex)
            {
                // Only the MP3 intermediate is cleaned up; in direct mode, a partial output file
                // is left as is.
                if (vm.ExtractMp3 && File.Exists(intermediateFile))
                    File.Delete(intermediateFile);

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // As on success, a row deleted during the grab is neither updated nor saved.
                    if (!AllDownloads.Contains(itemVm)) return;
                    task.Status = DownloadStatus.Failed;
                    itemVm.UpdateStatus(DownloadStatus.Failed);
                    _repo.Upsert(task);
                    MessageBox.Show($"Media grab failed:\n{ex.Message}",
                        "MELLATRA — Media Grabber", MessageBoxButton.OK, MessageBoxImage.Error);
                });
            }
        });
    }

    /// <summary>
    /// Each call replaces VisibleDownloads with a fresh collection, so the view rebinds to it.
    /// Categories are matched by enum name.
    /// </summary>
    private void ApplyCategoryFilter()
    {
        var filtered = SelectedCategory == "All"
            ? AllDownloads
            : AllDownloads.Where(d => d.Category.ToString() == SelectedCategory);
        VisibleDownloads = new ObservableCollection<DownloadItemViewModel>(filtered);
    }

    private void OnProgressChanged(object? sender, DownloadProgressEvent e)
        => Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // Events for ids with no row, such as deleted ones, are ignored through the null
            // check.
            FindVm(e.TaskId)?.UpdateProgress(
                e.BytesDownloaded, e.TotalBytes, e.SpeedBytesPerSecond, e.EstimatedTimeRemaining);
            UpdateStatusBar();
        });

    private void OnStatusChanged(object? sender, DownloadStatusChangedEvent e)
        => Application.Current.Dispatcher.InvokeAsync(() =>
        {
            var vm = FindVm(e.TaskId);
            if (vm is null) return;
            vm.UpdateStatus(e.NewStatus);
            // Every status change is persisted, so the history reflects the last known state.
            _repo.Upsert(vm.Task);
            if (e.NewStatus == DownloadStatus.Completed)
                ((App)Application.Current).ShowDownloadCompleteNotification(vm.Task.FileName);
            // Status drives CanPause, CanResume and CanDelete, so their buttons are refreshed
            // here.
            PauseSelectedCommand.NotifyCanExecuteChanged();
            ResumeSelectedCommand.NotifyCanExecuteChanged();
            DeleteSelectedCommand.NotifyCanExecuteChanged();
            UpdateStatusBar();
        });

    private DownloadItemViewModel? FindVm(Guid id) => AllDownloads.FirstOrDefault(v => v.Task.Id == id);

    private void UpdateStatusBar()
    {
        // Only Downloading rows count as active; Queued rows do not. One active row gives "1
        // active download" and three give "3 active downloads".
        ActiveCount = AllDownloads.Count(v => v.Status == DownloadStatus.Downloading);
        // Sums the current speed of every row; grab rows always report 0 speed.
        TotalSpeed  = AllDownloads.Sum(v => v.Speed);
        StatusText  = ActiveCount > 0
            ? $"{ActiveCount} active download{(ActiveCount > 1 ? "s" : "")}"
            : "Ready";
    }

    private DownloadItemViewModel CreateItemVm(DownloadTask task)
    {
        var vm = new DownloadItemViewModel(task);
        // A row-level pause takes the same lock and cancels the same token source as
        // PauseSelected.
        vm.PauseRequested  += v => { lock (_ctsLock) { if (_taskCts.TryGetValue(v.Task.Id, out var c)) c.Cancel(); } };
        // A row-level resume calls ResumeTask without checking that the row is actually Paused.
        vm.ResumeRequested += v => ResumeTask(v.Task);
        // Row-level delete goes through DeleteItems, so a running download is cancelled as well.
        vm.DeleteRequested += v => DeleteItems([v]);
        return vm;
    }

    /// <summary>
    /// Called from run continuations, which can run on thread-pool threads, so it takes the same
    /// lock as every other access.
    /// </summary>
    private void RemoveCts(Guid id) { lock (_ctsLock) _taskCts.Remove(id); }

    /// <summary>
    /// Unsubscribes from the checker so it no longer holds a reference to this instance, then
    /// disposes the queue and the repository. The token sources left in _taskCts are not disposed
    /// here.
    /// </summary>
    public void Dispose()
    {
        if (_licenseChecker is not null)
            _licenseChecker.LicenseChanged -= OnLicenseChanged;
        _queue.Dispose();
        _repo.Dispose();
    }
}
