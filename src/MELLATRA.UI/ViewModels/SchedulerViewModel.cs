/*
 * Loads the saved jobs from the repository once, when the view model is created, and wraps each
 * one in a row for the list. After that, adding, editing and deleting update the list locally
 * instead of loading it again. Each change goes through a modal dialog or a confirmation box
 * first, and the service is called only after the user confirms.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MELLATRA.Scheduler;
using MELLATRA.Scheduler.Storage;
using MELLATRA.UI.Views;

namespace MELLATRA.UI.ViewModels;

/// <summary>
/// Backs the Scheduler tab: lists saved jobs, and routes Add/Edit/Delete/Run-now through the
/// domain <see cref="SchedulerService"/>.
/// </summary>
public partial class SchedulerViewModel : ObservableObject
{
    private readonly SchedulerRepository _repo;
    private readonly SchedulerService _service;

    [ObservableProperty] private ObservableCollection<ScheduledJobViewModel> _jobs = new();
    /// <summary>
    /// Changing the selection makes the Edit, Delete and Run-now commands check HasSelection again,
    /// so their buttons turn on and off with it.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(EditJobCommand),
        nameof(DeleteJobCommand), nameof(RunNowCommand))]
    private ScheduledJobViewModel? _selectedJob;

    public SchedulerViewModel(SchedulerRepository repo, SchedulerService service)
    {
        _repo = repo;
        _service = service;
        Reload();
    }

    private void Reload()
    {
        // Clearing the list first means that calling Reload again replaces the rows instead of
        // adding duplicates.
        Jobs.Clear();
        foreach (var job in _repo.LoadAll())
            Jobs.Add(new ScheduledJobViewModel(job));
    }

    [RelayCommand]
    private async Task AddJobAsync()
    {
        var edit = new EditJobViewModel { SavePath = DefaultSavePath() };
        var dlg = new EditJobDialog(edit) { Owner = Application.Current.MainWindow };
        if (dlg.ShowDialog() != true) return;

        var job = edit.BuildJob();
        await _service.ScheduleAsync(job);
        Jobs.Add(new ScheduledJobViewModel(job));
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task EditJobAsync()
    {
        if (SelectedJob == null) return;
        // The stored copy is read by Id so the dialog shows the saved state; if the repository
        // returns null, the row's own job is used instead.
        var edit = EditJobViewModel.FromJob(_repo.Load(SelectedJob.Job.Id) ?? SelectedJob.Job);
        var dlg = new EditJobDialog(edit) { Owner = Application.Current.MainWindow };
        if (dlg.ShowDialog() != true) return;

        // The row is captured before the await, so the refresh still reaches the edited row if the
        // selection changes while the service call is running.
        var row = SelectedJob;
        var updated = edit.BuildJob(row.Job.Id);
        await _service.ScheduleAsync(updated);
        // Only the displayed fields change here; the row's Job property still refers to the object
        // it was created with.
        row.Refresh(updated);
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task DeleteJobAsync()
    {
        if (SelectedJob == null) return;
        var result = MessageBox.Show(
            $"Delete scheduled job \"{SelectedJob.Name}\"?",
            "MELLATRA Scheduler", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes) return;

        var row = SelectedJob;
        // The job is unscheduled before its row is removed, so if the service call throws, the row
        // stays in the list.
        await _service.UnscheduleAsync(row.Job.Id);
        Jobs.Remove(row);
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task RunNowAsync()
    {
        if (SelectedJob == null) return;
        await _service.TriggerNowAsync(SelectedJob.Job.Id);
    }

    private bool HasSelection() => SelectedJob != null;

    /// <summary>
    /// For example, a profile folder of C:\Users\me gives C:\Users\me\Downloads.
    /// </summary>
    private static string DefaultSavePath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
}
