using CommunityToolkit.Mvvm.ComponentModel;
using MELLATRA.Scheduler.Models;

namespace MELLATRA.UI.ViewModels;

/// <summary>
/// Display wrapper around a <see cref="ScheduledJob"/> for the list. Kept separate from the
/// domain model so the table can refresh next-run/last-ran without mutating the job itself.
/// </summary>
public partial class ScheduledJobViewModel : ObservableObject
{
    public ScheduledJob Job { get; }

    [ObservableProperty] private bool _isEnabled;
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _url = string.Empty;
    [ObservableProperty] private string _repeat = string.Empty;
    [ObservableProperty] private string _nextRun = string.Empty;
    [ObservableProperty] private string _lastRan = string.Empty;

    /// <summary>
    /// The wrapped job stays the one passed in here; Refresh only copies display text and never
    /// replaces Job.
    /// </summary>
    public ScheduledJobViewModel(ScheduledJob job)
    {
        Job = job;
        Refresh(job);
    }

    public void Refresh(ScheduledJob job)
    {
        IsEnabled = job.IsEnabled;
        Name      = job.Name;
        Url       = job.Url;
        Repeat    = job.Repeat.ToString();
        // Times are shown in local time in the short "g" pattern; with no time set, a placeholder
        // is shown instead.
        NextRun   = job.NextRun?.ToLocalTime().ToString("g") ?? "—";
        LastRan   = job.LastRan?.ToLocalTime().ToString("g") ?? "Never";
    }
}
