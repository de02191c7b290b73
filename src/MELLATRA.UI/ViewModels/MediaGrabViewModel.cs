/*
 * Fetches the downloadable formats for a video page address through the grabber service and
 * exposes them for the user to pick. Each fetch clears earlier results, fills Formats and picks a
 * default format. Changing the address cancels any fetch still running and resets the list, and
 * the chosen format drives CanDownload.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MELLATRA.MediaGrabber;

namespace MELLATRA.UI.ViewModels;

public partial class MediaGrabViewModel : ObservableObject
{
    private readonly MediaGrabberService _grabber;

    [ObservableProperty] private string _url = string.Empty;
    [ObservableProperty] private bool _isFetching;
    [ObservableProperty] private string _statusText = "Enter a video page URL and click Fetch Formats.";
    [ObservableProperty] private MediaFormat? _selectedFormat;
    [ObservableProperty] private bool _canDownload;
    [ObservableProperty] private bool _extractMp3;

    public ObservableCollection<MediaFormat> Formats { get; } = new();

    public MediaGrabViewModel(MediaGrabberService grabber)
    {
        _grabber = grabber;
    }

    [RelayCommand]
    private async Task FetchFormatsAsync(CancellationToken ct)
    {
        // A blank address returns before any state changes, so the previous list and status stay
        // as they were.
        if (string.IsNullOrWhiteSpace(Url)) return;

        Formats.Clear();
        CanDownload = false;
        IsFetching = true;
        StatusText = "Fetching formats…";

        try
        {
            var result = await _grabber.GetFormatsAsync(Url, ct);
            // The service call can return after the address has changed; checking the token here
            // keeps old results out of the list that was just cleared.
            ct.ThrowIfCancellationRequested();
            foreach (var f in result) Formats.Add(f);

            // Picks the first recommended format, else the first format; with no formats found it
            // is null, which keeps CanDownload false through OnSelectedFormatChanged.
            SelectedFormat = Formats.FirstOrDefault(f => f.IsRecommended) ?? Formats.FirstOrDefault();
            // For example, a count of 1 gives "1 format found." and a count of 3 gives "3 formats
            // found."
            StatusText = Formats.Count > 0
                ? $"{Formats.Count} format{(Formats.Count == 1 ? "" : "s")} found."
                : "No downloadable formats found.";
        }
        catch (OperationCanceledException)
        {
            StatusText = "Cancelled.";
        }
        catch (YtDlpException ex)
        {
            StatusText = "Error: " + ex.Message;
        }
        catch (Exception ex)
        {
            StatusText = "Unexpected error: " + ex.Message;
        }
        finally
        {
            // This runs on every exit path, including cancellation and errors, so the busy flag is
            // always cleared.
            IsFetching = false;
        }
    }

    /// <summary>
    /// Any edit to the address drops formats fetched for the old one and cancels a fetch still
    /// running for it, so a download can't pair a new address with stale formats.
    /// </summary>
    partial void OnUrlChanged(string value)
    {
        FetchFormatsCommand.Cancel();
        Formats.Clear();
        CanDownload = false;
        StatusText = "Enter a video page URL and click Fetch Formats.";
    }

    partial void OnSelectedFormatChanged(MediaFormat? value)
    {
        CanDownload = value != null;
    }
}
