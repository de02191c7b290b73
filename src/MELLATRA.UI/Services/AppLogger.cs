using System.IO;
using Serilog;

namespace MELLATRA.UI.Services;

public static class AppLogger
{
    /// <summary>
    /// Logs go under the user's roaming application data, in MELLATRA\logs.
    /// </summary>
    private static readonly string LogDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MELLATRA", "logs");

    public static void Initialize()
    {
        Directory.CreateDirectory(LogDir);
        // With daily rolling, Serilog puts the date between the dash and the extension, giving
        // files like mellatra-20240131.log; TodayLogPath must build the same pattern.
        var logPath = Path.Combine(LogDir, "mellatra-.log");

        // Seven daily files are kept, each capped at 1 GiB (1,073,741,824 bytes).
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
            .Enrich.WithProperty("App", "MELLATRA")
            .WriteTo.File(
                logPath,
                rollingInterval: RollingInterval.Day,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                retainedFileCountLimit: 7,
                fileSizeLimitBytes: 1_073_741_824)
            .CreateLogger();

        Log.Information("MELLATRA started. Log directory: {LogDir}", LogDir);
    }

    public static void CloseAndFlush() => Log.CloseAndFlush();

    /// <summary>
    /// Uses local time, so it names the file for the current local day.
    /// </summary>
    public static string TodayLogPath =>
        Path.Combine(LogDir, $"mellatra-{DateTime.Now:yyyyMMdd}.log");
}
