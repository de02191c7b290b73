/*
 * Backs a dialog where the user enters a URL, optionally fetches file details over HTTP, and gets
 * a file name and category ready for a new download. Property-change hooks keep the URL prefixed
 * with a scheme, derive the category from the file name, and recompute CanAdd. FetchInfoAsync asks
 * the HTTP handler for the file's name, size and range support, then fills the fields from the
 * reply.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MELLATRA.Core.Enums;
using MELLATRA.UI.Services;
using MELLATRA.Network.Http;

namespace MELLATRA.UI.ViewModels;

/// <summary>
/// Backs the "Add New Download" modal dialog.
/// </summary>
public partial class AddDownloadViewModel : ObservableObject
{
    private readonly HttpProtocolHandler _handler = new(proxy: null);

    [ObservableProperty]
    private string _url = string.Empty;

    [ObservableProperty]
    private string _fileName = string.Empty;

    [ObservableProperty]
    private string _savePath = string.Empty;

    [ObservableProperty]
    private DownloadCategory _category;

    [ObservableProperty]
    private string _fileInfo = "Enter a URL and click Fetch Info";

    [ObservableProperty]
    private bool _isFetching;

    [ObservableProperty]
    private bool _canAdd;

    public Dictionary<string, string> ExtraHeaders { get; } = new();

    public IEnumerable<DownloadCategory> Categories
        => Enum.GetValues<DownloadCategory>();

    partial void OnUrlChanged(string value)
    {
        // Any edit to the URL clears the previous fetch result, since it described the old
        // address.
        FileInfo = "Enter a URL and click Fetch Info";
        if (!string.IsNullOrWhiteSpace(value)
            && !value.StartsWith("http://",  StringComparison.OrdinalIgnoreCase)
            && !value.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            && !value.StartsWith("ftp://",   StringComparison.OrdinalIgnoreCase))
        {
            Url = "https://" + value;
            return;
        }

        RefreshCanAdd();
    }

    partial void OnFileNameChanged(string value)
    {
        Category = CategoryHelper.FromFileName(value);
        RefreshCanAdd();
    }

    private void RefreshCanAdd()
    {
        CanAdd = !string.IsNullOrWhiteSpace(Url)
                 && !string.IsNullOrWhiteSpace(FileName);
    }

    [RelayCommand]
    private async Task FetchInfoAsync()
    {
        if (string.IsNullOrWhiteSpace(Url)) return;
        IsFetching = true;
        FileInfo   = "Fetching…";
        CanAdd     = false;   // disable while fetching
        try
        {
            var info = await _handler.GetFileInfoAsync(Url, new Dictionary<string, string>(), CancellationToken.None);

            // If the new name differs, this runs OnFileNameChanged, which sets Category and
            // CanAdd. The next lines then set both again explicitly.
            FileName = info.FileName;
            FileInfo = info.FileSize > 0
                ? $"{FormatBytes(info.FileSize)}  ·  {(info.SupportsRanges ? "Multi-part ✓" : "Single-thread only")}"
                : "Size unknown";
            Category = CategoryHelper.FromFileName(FileName);
            CanAdd   = true;
        }
        catch (Exception ex)
        {
            FileInfo = $"Error: {ex.Message}";
            // On failure, CanAdd follows the same rule as RefreshCanAdd, so a file name the user
            // typed in by hand still allows adding.
            CanAdd   = !string.IsNullOrWhiteSpace(Url) && !string.IsNullOrWhiteSpace(FileName);
        }
        finally
        {
            IsFetching = false;
        }
    }

    /// <summary>
    /// Uses 1024-based units, for example 1_572_864 gives "1.50 MB" and 512 gives "512 B".
    /// </summary>
    private static string FormatBytes(long b) =>
        b >= 1_073_741_824 ? $"{b / 1_073_741_824.0:F2} GB" :
        b >= 1_048_576     ? $"{b / 1_048_576.0:F2} MB" :
        b >= 1_024         ? $"{b / 1_024.0:F1} KB" :
                             $"{b} B";
}
