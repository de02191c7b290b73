/*
 * Backs the settings screen: the constructor copies selected AppSettings values into observable
 * properties, the UI edits those copies, and the Save command writes them back, persists the file,
 * pushes the speed and off-peak values to the running limiter and schedule, and syncs the Windows
 * Run entry. Values not mirrored here, such as Theme, Proxy or the off-peak fields, pass through
 * Save unchanged.
 */
using System.Windows.Forms;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MELLATRA.UI.Data;

namespace MELLATRA.UI.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    private readonly AppSettings _settings;

    /// <summary>
    /// Each field becomes a generated property, for example MaxConcurrentDownloads, that raises
    /// change notifications for binding.
    /// </summary>
    [ObservableProperty] private int _maxConcurrentDownloads;
    [ObservableProperty] private int _maxSegmentsPerDownload;
    [ObservableProperty] private long _maxSpeedKbps;
    [ObservableProperty] private string _defaultSavePath = string.Empty;
    [ObservableProperty] private bool _startWithWindows;
    [ObservableProperty] private bool _minimizeToTray;
    [ObservableProperty] private bool _showNotifications;
    [ObservableProperty] private string _licenseServerUrl = string.Empty;
    [ObservableProperty] private string _updateServerUrl = string.Empty;

    public SettingsViewModel(AppSettings settings)
    {
        _settings = settings;
        Load();
    }

    private void Load()
    {
        MaxConcurrentDownloads  = _settings.MaxConcurrentDownloads;
        MaxSegmentsPerDownload  = _settings.MaxSegmentsPerDownload;
        MaxSpeedKbps            = _settings.MaxSpeedKbps;
        DefaultSavePath         = _settings.DefaultSavePath;
        StartWithWindows        = _settings.StartWithWindows;
        MinimizeToTray          = _settings.MinimizeToTray;
        ShowNotifications       = _settings.ShowNotifications;
        LicenseServerUrl        = _settings.LicenseServerUrl;
        UpdateServerUrl         = _settings.UpdateServerUrl;
    }

    /// <summary>
    /// Exposed as BrowseSavePathCommand; cancelling the dialog leaves DefaultSavePath as it was.
    /// </summary>
    [RelayCommand]
    private void BrowseSavePath()
    {
        var dlg = new FolderBrowserDialog
        {
            SelectedPath = DefaultSavePath,
            Description  = "Select default download folder"
        };
        if (dlg.ShowDialog() == DialogResult.OK)
            DefaultSavePath = dlg.SelectedPath;
    }

    [RelayCommand]
    private void Save()
    {
        _settings.MaxConcurrentDownloads = MaxConcurrentDownloads;
        _settings.MaxSegmentsPerDownload = MaxSegmentsPerDownload;
        _settings.MaxSpeedKbps           = MaxSpeedKbps;
        _settings.DefaultSavePath        = DefaultSavePath;
        _settings.StartWithWindows       = StartWithWindows;
        _settings.MinimizeToTray         = MinimizeToTray;
        _settings.ShowNotifications      = ShowNotifications;
        _settings.LicenseServerUrl       = LicenseServerUrl;
        _settings.UpdateServerUrl        = UpdateServerUrl;
        // The file is written before runtime settings and the registry are applied, so an
        // exception while writing skips both.
        _settings.Save();
        _settings.ApplyRuntimeSettings();
        SetWindowsStartup(StartWithWindows);
    }

    private static void SetWindowsStartup(bool enable)
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", writable: true);
        // If the Run key cannot be opened, startup registration is skipped without any message.
        if (key is null) return;

        if (enable)
        {
            // With no process path, nothing is written; quoting the path keeps one containing
            // spaces intact, and --minimized is passed at logon.
            var exePath = Environment.ProcessPath ?? string.Empty;
            if (!string.IsNullOrEmpty(exePath))
                key.SetValue("MELLATRA", $"\"{exePath}\" --minimized");
        }
        else
        {
            key.DeleteValue("MELLATRA", throwOnMissingValue: false);
        }
    }
}
