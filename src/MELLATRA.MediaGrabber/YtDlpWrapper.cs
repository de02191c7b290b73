/*
 * Runs the yt-dlp executable as a child process for each operation and turns its output into
 * results. JSON from -J becomes a list of MediaFormat entries with readable labels, and -g output
 * gives a direct URL. During a download, progress lines are parsed into percentages. Every process
 * call goes through RunAsync, which collects standard output and error, kills the process tree on
 * cancellation and throws YtDlpException on a non-zero exit. The executable path is fixed at
 * construction and is the only instance state, while the static UpdateAsync fetches a new
 * executable over HTTP without starting any process.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MELLATRA.MediaGrabber;

/// <summary>
/// Wraps yt-dlp.exe: lists a page's formats, resolves direct URLs and downloads one format.
/// </summary>
public partial class YtDlpWrapper
{
    /// <summary>
    /// Where UpdateAsync fetches the newest yt-dlp from; a setting, so that it can point elsewhere.
    /// </summary>
    public static string LatestReleaseUrl { get; set; } =
        "https://github.com/yt-dlp/yt-dlp/releases/latest/download/yt-dlp.exe";

    /// <summary>
    /// Resolved once in the constructor; every RunAsync call starts this file.
    /// </summary>
    private readonly string _ytDlpPath;

    public YtDlpWrapper(string? ytDlpPath = null)
    {
        // An explicit path wins, then ToolLocator is asked; if both give null, construction
        // throws, so a built instance always has a path.
        _ytDlpPath = ytDlpPath
            ?? ToolLocator.FindYtDlp()
            ?? throw new FileNotFoundException("yt-dlp.exe not found. Place it in the tools/ directory or %AppData%\\MELLATRA\\tools\\.");
    }

    // ── Formats ──────────────────────────────────────────────────────────────────

    public async Task<IReadOnlyList<MediaFormat>> GetFormatsAsync(string pageUrl, CancellationToken ct = default)
    {
        // --no-playlist keeps a playlist page to a single item, so one JSON document describes one
        // media entry.
        string json = await RunAsync(["-J", "--no-playlist", pageUrl], null, ct);
        // Every value is copied out as a string or number before the method returns and the
        // document is disposed.
        using var doc = JsonDocument.Parse(json);
        JsonElement root = doc.RootElement;
        // The format yt-dlp would pick by itself
        string? picked = Text(root, "format_id");

        var result = new List<MediaFormat>();
        // A document without a formats array gives an empty list, not an error.
        if (!root.TryGetProperty("formats", out JsonElement formats))
            return result;

        foreach (JsonElement f in formats.EnumerateArray())
        {
            string id = Text(f, "format_id") ?? string.Empty;
            // Audio-only needs vcodec to be exactly "none" and acodec to differ from "none"; an
            // absent acodec reads as null and also passes, so {vcodec:"none"} alone counts as
            // audio-only.
            bool audioOnly = Text(f, "vcodec") == "none" && Text(f, "acodec") != "none";
            // Exact size first, then the approximate one, else -1 for unknown; the double is
            // truncated, so filesize_approx 26529792.0 gives 26529792.
            long size = (long?)Number(f, "filesize") ?? (long?)Number(f, "filesize_approx") ?? -1;

            // Numbers are cast from double? to int?, dropping any fraction. IsRecommended is set
            // where the entry's id equals the top-level format_id; when no entry matches, none is
            // marked.
            result.Add(new MediaFormat
            {
                FormatId = id,
                Label = BuildLabel(f, audioOnly, size),
                Url = Text(f, "url") ?? string.Empty,
                Extension = Text(f, "ext") ?? string.Empty,
                Height = (int?)Number(f, "height"),
                Width = (int?)Number(f, "width"),
                AudioBitrateKbps = (int?)Number(f, "abr"),
                VideoBitrateKbps = (int?)Number(f, "vbr"),
                FileSizeBytes = size,
                IsAudioOnly = audioOnly,
                IsRecommended = id == picked
            });
        }

        return result;
    }

    /// <summary>
    /// "1080p MP4 (H.264) · 25.3 MB" or "128kbps M4A · 3.1 MB"; the size part only when known.
    /// </summary>
    private static string BuildLabel(JsonElement f, bool audioOnly, long size)
    {
        // A missing extension shows as "?".
        string ext = (Text(f, "ext") ?? "?").ToUpperInvariant();
        double? height = Number(f, "height");
        double? abr = Number(f, "abr");
        string? vcodec = Text(f, "vcodec");

        // Audio with abr 128.0 and ext m4a gives "128kbps M4A", and audio without abr gives "Audio
        // M4A". Video with height 1080 gives "1080p MP4", and video without height shows only the
        // extension.
        string main = audioOnly
            ? (abr is null ? $"Audio {ext}" : $"{abr:F0}kbps {ext}")
            : (height is null ? ext : $"{height}p {ext}");
        // The codec is added only for video that names a real codec.
        if (!audioOnly && vcodec is not null && vcodec != "none")
            main += $" ({CodecName(vcodec)})";

        // 1048576 bytes make one MiB, so a size of 26529792 prints "25.3 MB"; -1 or 0 leaves the
        // size out.
        return size > 0 ? $"{main} · {size / 1048576.0:F1} MB" : main;
    }

    private static string CodecName(string vcodec) => vcodec.Split('.')[0] switch
    {
        "avc1" or "h264" => "H.264",
        "hev1" or "hvc1" or "h265" => "H.265",
        "vp9" or "vp09" => "VP9",
        "av01" => "AV1",
        var other => other
    };

    /// <summary>
    /// Absent properties and properties of another JSON kind, such as null or a number sent as a
    /// string, both read as null.
    /// </summary>
    private static string? Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static double? Number(JsonElement e, string name) =>
        e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;

    // ── URLs ─────────────────────────────────────────────────────────────────────

    public async Task<string> GetDirectUrlAsync(string pageUrl, string formatId, CancellationToken ct = default)
    {
        string output = await RunAsync(["-g", "-f", formatId, "--no-playlist", pageUrl], null, ct);
        // When several lines are printed, only the first non-empty one is returned.
        return output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)[0];
    }

    /// <summary>
    /// False when no extractor can handle the URL; cancellation still throws.
    /// </summary>
    public async Task<bool> IsUrlSupportedAsync(string url, CancellationToken ct = default)
    {
        // Any non-zero exit counts as unsupported, whatever yt-dlp wrote to its error output.
        try
        {
            await RunAsync(["--simulate", "--quiet", "--no-playlist", url], null, ct);
            return true;
        }
        catch (YtDlpException)
        {
            return false;
        }
    }

    // ── Download ─────────────────────────────────────────────────────────────────

    [GeneratedRegex(@"^\[download\]\s+(\d+(?:\.\d+)?)%")]
    private static partial Regex ProgressRegex();

    /// <summary>
    /// Downloads one format to exactly outputPath, reporting 0–100. Without ffmpeg nothing can be
    /// merged, so the best single-file format is taken instead.
    /// </summary>
    public async Task DownloadAsync(
        string pageUrl, string formatId, string outputPath,
        IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        // Whether ffmpeg is found decides the format selector below.
        string? ffmpeg = ToolLocator.FindFfmpeg();
        // --newline puts each progress update on its own line so the handler sees it, --no-part
        // writes straight to outputPath, and --force-overwrites replaces an existing file. For
        // example, "C:\50% off\a.mp4" becomes "C:\50%% off\a.mp4".
        var args = new List<string>
        {
            "--no-playlist", "--newline", "--no-part", "--force-overwrites",
            // The output is a template to yt-dlp, so a literal '%' in the path is doubled.
            "-o", outputPath.Replace("%", "%%"),
        };
        // Without ffmpeg, formatId is not passed at all.
        if (ffmpeg is not null)
            args.AddRange(["-f", formatId, "--ffmpeg-location", ffmpeg]);
        else
            args.AddRange(["-f", "b"]);
        args.Add(pageUrl);

        await RunAsync([.. args], line =>
        {
            // A line such as "[download]  42.7% of 10.00MiB" yields 42.7; other lines are ignored.
            // Invariant culture makes the dot parse as the decimal point whatever the machine's
            // locale.
            Match m = ProgressRegex().Match(line);
            if (progress is not null && m.Success)
                progress.Report(double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture));
        }, ct);

        // Sent after a successful exit, since the last progress line may stop short of 100.
        progress?.Report(100);
    }

    /// <summary>
    /// Downloads the release at LatestReleaseUrl to targetPath, reporting the bytes received so
    /// far; the old file is replaced only once the new one is complete.
    /// </summary>
    public static async Task UpdateAsync(
        string targetPath,
        IProgress<long>? progress = null,
        CancellationToken ct = default)
    {
        using var http = new HttpClient();
        // ResponseHeadersRead returns once the headers arrive, so the body is streamed in chunks
        // instead of buffered whole.
        using var response = await http.GetAsync(LatestReleaseUrl, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        // "tools\yt-dlp.exe" is first written as "tools\yt-dlp.exe.part".
        string partPath = targetPath + ".part";
        // Both streams close at the end of this block, before the move, so the file is flushed and
        // no longer open.
        await using (Stream body = await response.Content.ReadAsStreamAsync(ct))
        await using (var file = File.Create(partPath))
        {
            var buffer = new byte[81920];
            long total = 0;
            int read;
            while ((read = await body.ReadAsync(buffer, ct)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read), ct);
                total += read;
                // The reported value is the running total, not the chunk size.
                progress?.Report(total);
            }
        }

        // If reading fails or is cancelled, this line is never reached: the .part file stays
        // behind and targetPath keeps the old executable.
        File.Move(partPath, targetPath, overwrite: true);
    }

    // ── Process ──────────────────────────────────────────────────────────────────

    /// <summary>
    /// Runs yt-dlp and returns its standard output; each output line also goes to onLine. A non-zero
    /// exit throws YtDlpException with yt-dlp's error output.
    /// </summary>
    private async Task<string> RunAsync(string[] args, Action<string>? onLine, CancellationToken ct)
    {
        // ArgumentList passes each argument separately, so spaces in URLs or paths need no quoting
        // by hand. UTF-8 keeps non-ASCII titles and paths intact.
        var startInfo = new ProcessStartInfo(_ytDlpPath)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        foreach (var arg in args)
            startInfo.ArgumentList.Add(arg);

        using var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        var stdout = new StringBuilder();
        var stderr = new StringBuilder();

        // Handlers run on thread-pool threads, so onLine is called there and not on the caller's
        // context; null Data marks the end of the stream.
        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            stdout.AppendLine(e.Data);
            onLine?.Invoke(e.Data);
        };
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is not null) stderr.AppendLine(e.Data);
        };

        // The handlers are attached before Start, and both streams are read at once so neither
        // pipe fills and stalls yt-dlp.
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            await process.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            // The whole tree is killed so child processes started by yt-dlp end too; rethrowing
            // lets the caller see the cancellation.
            process.Kill(entireProcessTree: true);
            throw;
        }

        if (process.ExitCode != 0)
            throw new YtDlpException($"yt-dlp exited with code {process.ExitCode}:\n{stderr.ToString().Trim()}");

        return stdout.ToString();
    }
}

/// <summary>
/// Its message holds the exit code and error output; IsUrlSupportedAsync catches it to answer
/// false.
/// </summary>
public class YtDlpException : Exception
{
    public YtDlpException(string message) : base(message) { }
}
