/*
 * Holds the editable fields of a scheduled download job for a form. FromJob fills it from a stored
 * job, turning the UTC start into a local date and an hours-and-minutes string. BuildJob turns the
 * edited fields back into a new ScheduledJob with a UTC start. Passing the original Id to BuildJob
 * keeps the job's identity, while leaving it null creates a fresh one.
 */
using System.Collections.Generic;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MELLATRA.Scheduler.Models;

namespace MELLATRA.UI.ViewModels;

public partial class EditJobViewModel : ObservableObject
{
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _url = string.Empty;
    [ObservableProperty] private string _savePath = string.Empty;
    [ObservableProperty] private RepeatMode _repeat;
    /// <summary>
    /// A new job defaults to starting tomorrow at 08:00.
    /// </summary>
    [ObservableProperty] private DateTime _startDate = DateTime.Today.AddDays(1);
    [ObservableProperty] private string _startTime = "08:00";
    /// <summary>
    /// Stored as the DayOfWeek number, which matches its position in DaysOfWeek because the names
    /// come back in value order, Sunday first.
    /// </summary>
    [ObservableProperty] private int _dayOfWeek = (int)DateTime.Today.DayOfWeek;
    [ObservableProperty] private int _minSpeedKbps = 0;
    [ObservableProperty] private PostAction _postAction;
    [ObservableProperty] private string _postProgram = string.Empty;
    [ObservableProperty] private bool _isEnabled = true;

    public IEnumerable<RepeatMode> RepeatModes => Enum.GetValues<RepeatMode>();
    public IEnumerable<PostAction> PostActions => Enum.GetValues<PostAction>();
    public IEnumerable<string> DaysOfWeek => Enum.GetNames<DayOfWeek>();
    public bool IsWeekly => Repeat == RepeatMode.Weekly;

    /// <summary>
    /// IsWeekly is computed from Repeat, so the view only learns that it changed through this hook.
    /// </summary>
    partial void OnRepeatChanged(RepeatMode value) => OnPropertyChanged(nameof(IsWeekly));

    [RelayCommand]
    private void BrowseSavePath()
    {
        // The picker opens at the current folder, and cancelling leaves SavePath unchanged.
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Select save folder",
            UseDescriptionForTitle = true,
            SelectedPath = SavePath
        };
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            SavePath = dialog.SelectedPath;
    }

    [RelayCommand]
    private void BrowseProgram()
    {
        using var dialog = new System.Windows.Forms.OpenFileDialog
        {
            Title = "Select program to run",
            Filter = "Executables (*.exe)|*.exe|All files (*.*)|*.*"
        };
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            PostProgram = dialog.FileName;
    }

    public ScheduledJob BuildJob(Guid? existingId = null)
    {
        // The parse result is ignored, so text that is not a time leaves time at midnight: "abc"
        // schedules 00:00, while "08:30" gives 08:30.
        TimeOnly.TryParse(StartTime, out var time);
        // Seconds are dropped and the offset is the local one at StartDate and that time, so a date
        // across a daylight-saving change gets that moment's offset rather than today's.
        var startAt = new DateTimeOffset(
            StartDate.Year, StartDate.Month, StartDate.Day,
            time.Hour, time.Minute, 0,
            TimeZoneInfo.Local.GetUtcOffset(StartDate.Date + time.ToTimeSpan()));

        return new ScheduledJob
        {
            Id = existingId ?? Guid.NewGuid(),
            Name = Name,
            Url = Url,
            SavePath = SavePath,
            Repeat = Repeat,
            StartAt = startAt.ToUniversalTime(),
            DayOfWeek = Repeat == RepeatMode.Weekly ? DayOfWeek : null,
            MinSpeedKbps = MinSpeedKbps,
            PostAction = PostAction,
            PostActionProgram = PostProgram,
            IsEnabled = IsEnabled
        };
    }

    public static EditJobViewModel FromJob(ScheduledJob job)
    {
        // The stored start is shown in the machine's local zone, and the HH:mm format drops its
        // seconds.
        var localStart = job.StartAt.ToLocalTime();
        return new EditJobViewModel
        {
            Name = job.Name,
            Url = job.Url,
            SavePath = job.SavePath,
            Repeat = job.Repeat,
            StartDate = localStart.Date,
            StartTime = localStart.ToString("HH:mm"),
            DayOfWeek = job.DayOfWeek ?? (int)localStart.DayOfWeek,
            MinSpeedKbps = job.MinSpeedKbps,
            PostAction = job.PostAction,
            PostProgram = job.PostActionProgram,
            IsEnabled = job.IsEnabled
        };
    }
}
