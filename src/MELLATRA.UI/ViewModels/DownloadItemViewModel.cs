/*
 * Mirrors one DownloadTask as bindable state for a row in a download list. The constructor copies
 * the task's name, size, status, category and creation time, and the owner then pushes changes
 * through UpdateProgress and UpdateStatus. Pause, resume and delete do no work here: they raise
 * events that the owner subscribes to and handles, while opening the folder is done locally.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MELLATRA.Core.Enums;
using MELLATRA.Core.Models;

namespace MELLATRA.UI.ViewModels;

public partial class DownloadItemViewModel : ObservableObject
{
    public DownloadTask Task { get; }

    [ObservableProperty] private string _fileName = string.Empty;
    [ObservableProperty] private long _fileSize;
    [ObservableProperty] private long _downloaded;
    [ObservableProperty] private double _speed;
    [ObservableProperty] private TimeSpan? _eta;
    [ObservableProperty] private DownloadStatus _status;
    [ObservableProperty] private DownloadCategory _category;
    [ObservableProperty] private DateTime _createdAt;

    /// <summary>
    /// Percentage from 0 to 100, so 512 of 2048 bytes gives 25.0; a size that is zero or not yet
    /// known yields 0 instead of dividing by zero.
    /// </summary>
    public double Progress => FileSize > 0
        ? (double)Downloaded / FileSize * 100.0
        : 0;

    /// <summary>
    /// Stays empty while the size is not positive, so a row of unknown size shows no percentage.
    /// </summary>
    public string ProgressText => FileSize > 0
        ? $"{Progress:F1}%"
        : string.Empty;

    public event Action<DownloadItemViewModel>? PauseRequested;
    public event Action<DownloadItemViewModel>? ResumeRequested;
    public event Action<DownloadItemViewModel>? DeleteRequested;

    public DownloadItemViewModel(DownloadTask task)
    {
        Task = task;
        FileName = task.FileName;
        FileSize = task.FileSize;
        Status = task.Status;
        Category = task.Category;
        CreatedAt = task.CreatedAt;
    }

    public void UpdateProgress(long bytesDownloaded, long totalBytes, double bps, TimeSpan? eta)
    {
        Downloaded = bytesDownloaded;
        FileSize = totalBytes;
        Speed = bps;
        Eta = eta;
        // Progress and ProgressText are computed, so their change has to be raised by hand after
        // both of their inputs are set.
        OnPropertyChanged(nameof(Progress));
        OnPropertyChanged(nameof(ProgressText));
    }

    public void UpdateStatus(DownloadStatus newStatus)
    {
        Status = newStatus;
        // Terminal states clear the speed and time left, so the last live reading does not linger.
        if (newStatus is DownloadStatus.Completed or DownloadStatus.Failed or DownloadStatus.Cancelled)
        {
            Speed = 0;
            Eta = null;
        }
        OnPropertyChanged(nameof(Progress));
        OnPropertyChanged(nameof(ProgressText));
    }

    [RelayCommand]
    private void Pause() => PauseRequested?.Invoke(this);

    [RelayCommand]
    private void Resume() => ResumeRequested?.Invoke(this);

    [RelayCommand]
    private void Delete() => DeleteRequested?.Invoke(this);

    [RelayCommand]
    private void OpenFolder()
    {
        var filePath = Task.FinalFilePath;
        // If the finished file exists, Explorer opens its folder with the file selected; otherwise
        // the task's save folder opens, and nothing happens when that folder is missing.
        var savePath = System.IO.File.Exists(filePath)
            ? System.IO.Path.GetDirectoryName(filePath)!
            : Task.SavePath;
        if (System.IO.Directory.Exists(savePath))
        {
            if (System.IO.File.Exists(filePath))
                System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{filePath}\"");
            else
                System.Diagnostics.Process.Start("explorer.exe", savePath);
        }
    }
}
