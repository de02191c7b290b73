using System.IO;
using System.Text.Json;
using MELLATRA.Core.Enums;
using MELLATRA.Network.Bandwidth;
using MELLATRA.Network.OffPeak;
using MELLATRA.Network.Proxy;

namespace MELLATRA.UI.Data;

public class AppSettings
{
    private static readonly string _filePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "MELLATRA", "settings.json");

    private static readonly JsonSerializerOptions _json = new() { WriteIndented = true };

    public int MaxConcurrentDownloads { get; set; } = 3;
    public int MaxSegmentsPerDownload { get; set; } = 8;

    public string DefaultSavePath { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    public Dictionary<string, string> CategoryPaths { get; set; } = new();

    public bool StartWithWindows { get; set; }
    public bool MinimizeToTray { get; set; } = true;
    public bool ShowNotifications { get; set; } = true;
    public string Theme { get; set; } = "Dark";
    public ProxyConfig Proxy { get; set; } = new();
    public string LicenseServerUrl { get; set; } = "http://www.dlmanager.example:5000";
    public string UpdateServerUrl { get; set; } = "http://www.dlmanager.example:5200";
    public long MaxSpeedKbps { get; set; }   // 0 = unlimited

    // Bandwidth limit (KB/s, 0 = unlimited)
    public int BandwidthLimitKbps { get; set; } = 0;

    // Off-peak scheduling
    public bool OffPeakEnabled { get; set; } = false;
    public string OffPeakStart { get; set; } = "22:00";
    public string OffPeakEnd { get; set; } = "08:00";

    public static AppSettings Load()
    {
        try
        {
            // An unreadable or invalid file gives fresh defaults for this run and is left on disk;
            // only a missing file gets the defaults written.
            if (File.Exists(_filePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_filePath)) ?? new AppSettings();
        }
        catch { return new AppSettings(); }

        var settings = new AppSettings();
        settings.Save();
        return settings;
    }

    public void Save()
    {
        // The MELLATRA folder may not exist on first run.
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        File.WriteAllText(_filePath, JsonSerializer.Serialize(this, _json));
    }
    
    /// <summary>
    /// A category with no entry or a blank path falls back to DefaultSavePath; keys are the enum
    /// names, such as "Video".
    /// </summary>
    public string GetSavePath(DownloadCategory category)
    {
        var key = category.ToString();
        return CategoryPaths.TryGetValue(key, out var path) && !string.IsNullOrWhiteSpace(path)
            ? path
            : DefaultSavePath;
    }
    
    public void ApplyRuntimeSettings()
    {
        // Bandwidth limiter — prefer MaxSpeedKbps (KB/s) then BandwidthLimitKbps
        var limitKbps = MaxSpeedKbps > 0 ? MaxSpeedKbps
                      : BandwidthLimitKbps > 0 ? BandwidthLimitKbps
                      : 0L;
        BandwidthLimiter.Instance.LimitBytesPerSecond = limitKbps * 1024;

        // Off-peak
        OffPeakSchedule.Instance.Enabled = OffPeakEnabled;
        // A time that does not parse leaves the schedule's previous start or end unchanged, while
        // Enabled is still set.
        if (TimeOnly.TryParse(OffPeakStart, out var s)) OffPeakSchedule.Instance.StartTime = s;
        if (TimeOnly.TryParse(OffPeakEnd, out var e)) OffPeakSchedule.Instance.EndTime = e;
    }
}
