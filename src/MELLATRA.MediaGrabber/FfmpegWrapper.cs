/*
 * Runs ffmpeg as a child process, either to extract MP3 audio or to convert with caller-supplied
 * options; both entry points build an argument list and hand it to RunAsync. RunAsync reads
 * ffmpeg's stderr line by line. It takes the total duration from the first "Duration:" line and
 * turns each later "time=" stamp into a percentage. Cancellation kills the whole process tree and
 * rethrows. A nonzero exit raises FfmpegException with the collected stderr.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace MELLATRA.MediaGrabber;

/// <summary>
/// Wraps ffmpeg.exe for audio extraction (MP3 from video) and progress parsing.
/// </summary>
public partial class FfmpegWrapper
{
    private readonly string _ffmpegPath;

    public FfmpegWrapper(string? ffmpegPath = null)
    {
        // Resolution order is the explicit path, then the ToolLocator search, else construction
        // fails.
        _ffmpegPath = ffmpegPath
            ?? ToolLocator.FindFfmpeg()
            ?? throw new FileNotFoundException("ffmpeg.exe not found. Place it in the tools/ directory or %AppData%\\MELLATRA\\tools\\.");
    }

    /// <summary>
    /// Extracts MP3 audio from a video file.
    /// </summary>
    public Task ExtractMp3Async(
        string inputPath, string outputPath,
        string bitrate = "192k",
        IProgress<int>? progress = null,
        CancellationToken ct = default)
    {
        // "-y" overwrites an existing output without prompting and "-vn" drops the video stream,
        // so only audio is encoded.
        var args = new List<string>
        {
            "-y",
            "-i", inputPath,
            "-vn",
            "-acodec", "libmp3lame",
            "-ab", bitrate,
            outputPath
        };

        return RunAsync(args.ToArray(), progress, ct);
    }

    /// <summary>
    /// Converts video to another format with specified codec options.
    /// </summary>
    public Task ConvertAsync(
        string inputPath, string outputPath,
        string[] extraArgs,
        IProgress<int>? progress = null,
        CancellationToken ct = default)
    {
        var args = new List<string> { "-y", "-i", inputPath };
        // Extra arguments sit after the input and before the output path, so ffmpeg applies them
        // to the output.
        args.AddRange(extraArgs);
        args.Add(outputPath);
        return RunAsync(args.ToArray(), progress, ct);
    }

    /// <summary>
    /// The last group is hundredths of a second, so "00:01:30.50" becomes 1 min 30 s plus 50*10 =
    /// 500 ms.
    /// </summary>
    [GeneratedRegex(@"Duration:\s*(\d{2}):(\d{2}):(\d{2})\.(\d{2})", RegexOptions.Compiled)]
    private static partial Regex DurationRegex();

    [GeneratedRegex(@"time=(\d{2}):(\d{2}):(\d{2})\.(\d{2})", RegexOptions.Compiled)]
    private static partial Regex TimeRegex();

    private async Task RunAsync(string[] args, IProgress<int>? progress, CancellationToken ct)
    {
        var startInfo = new ProcessStartInfo(_ffmpegPath)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };

        // Each item becomes its own argument, so paths containing spaces need no manual quoting.
        foreach (var arg in args)
            startInfo.ArgumentList.Add(arg);

        using var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };

        var totalDuration = TimeSpan.Zero;
        var stderr = new StringBuilder();

        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            stderr.AppendLine(e.Data);

            // Parse total duration once
            if (totalDuration == TimeSpan.Zero)
            {
                var dm = DurationRegex().Match(e.Data);
                if (dm.Success)
                {
                    totalDuration = new TimeSpan(
                        0,
                        int.Parse(dm.Groups[1].Value),
                        int.Parse(dm.Groups[2].Value),
                        int.Parse(dm.Groups[3].Value),
                        int.Parse(dm.Groups[4].Value) * 10);
                }
            }

            // Report progress
            if (progress is not null && totalDuration > TimeSpan.Zero)
            {
                var tm = TimeRegex().Match(e.Data);
                if (tm.Success)
                {
                    var current = new TimeSpan(
                        0,
                        int.Parse(tm.Groups[1].Value),
                        int.Parse(tm.Groups[2].Value),
                        int.Parse(tm.Groups[3].Value),
                        int.Parse(tm.Groups[4].Value) * 10);

                    // For example, time=00:00:45.00 against a 00:01:30.00 duration gives 45/90*100
                    // = 50. The cap of 99 keeps 100 for a successful exit.
                    var pct = (int)Math.Min(99, current.TotalSeconds / totalDuration.TotalSeconds * 100);
                    progress.Report(pct);
                }
            }
        };

        process.Start();
        process.BeginErrorReadLine();
        // Stdout is drained and discarded so its pipe cannot fill.
        _ = process.StandardOutput.ReadToEndAsync(ct);

        try
        {
            await process.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            // Kills the process before rethrowing, so a cancelled ffmpeg does not keep running.
            process.Kill(entireProcessTree: true);
            throw;
        }

        if (process.ExitCode != 0)
            throw new FfmpegException($"ffmpeg exited with code {process.ExitCode}:\n{stderr.ToString().Trim()}");

        progress?.Report(100);
    }
}

public class FfmpegException : Exception
{
    public FfmpegException(string message) : base(message) { }
}
