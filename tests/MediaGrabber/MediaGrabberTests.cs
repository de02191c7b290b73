/*
 * Runs MediaGrabberService against the real yt-dlp and ffmpeg binaries at fixed /usr/bin paths. A
 * class fixture generates a two-second clip with ffmpeg once, serves it over HTTP from the
 * in-process server, and removes both when the class is done. The tests list formats, download,
 * convert, cancel and update against that clip, then compare bytes and the last progress value
 * reported.
 */
using System.Diagnostics;
using MELLATRA.MediaGrabber;
using MELLATRA.Tests.Helpers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace MELLATRA.Tests.MediaGrabber;

/// <summary>
/// A two-second clip made by ffmpeg, served as video/mp4 from 127.0.0.1; the real yt-dlp and
/// ffmpeg from Debian's packages do the work.
/// </summary>
public sealed class ClipServer : IAsyncLifetime
{
    public const string YtDlp = "/usr/bin/yt-dlp";
    public const string Ffmpeg = "/usr/bin/ffmpeg";

    public TempDir Dir { get; } = new();
    public byte[] Clip { get; private set; } = [];
    public LocalServer Server { get; private set; } = null!;
    public string ClipUrl => $"{Server.BaseUrl}/clip.mp4";

    public async Task InitializeAsync()
    {
        // The inputs are a generated test-pattern video and a 440 Hz tone; -shortest ends the
        // output with the shorter of the two.
        var ffmpeg = Process.Start(Ffmpeg,
        [
            "-loglevel", "error", "-f", "lavfi", "-i", "testsrc=duration=2:size=320x240:rate=25",
            "-f", "lavfi", "-i", "sine=frequency=440:duration=2", "-shortest", Dir.File("clip.mp4")
        ]);
        await ffmpeg.WaitForExitAsync();
        // The clip is read only after ffmpeg has exited, so the file is complete.
        Clip = File.ReadAllBytes(Dir.File("clip.mp4"));
        // The route reads Clip on each request, so Clip must be set before the server starts.
        Server = await LocalServer.StartAsync(app =>
            app.MapGet("/clip.mp4", () => Results.Bytes(Clip, "video/mp4", enableRangeProcessing: true)));
    }

    public async Task DisposeAsync()
    {
        await Server.DisposeAsync();
        Dir.Dispose();
    }
}

public class MediaGrabberTests(ClipServer clip) : IClassFixture<ClipServer>
{
    private readonly MediaGrabberService _grabber = new(ClipServer.YtDlp, ClipServer.Ffmpeg);

    /// <summary>Collects reports as they come, not on a thread pool afterwards.</summary>
    private sealed class Reports<T> : IProgress<T>
    {
        public List<T> Values { get; } = [];
        /// <summary>
        /// The lock is there because reports may arrive from more than one thread.
        /// </summary>
        public void Report(T value) { lock (Values) Values.Add(value); }
    }

    [Fact]
    public async Task FormatsAreListedAndTheRecommendedOneDownloadsWhole()
    {
        using var dir = new TempDir();
        IReadOnlyList<MediaFormat> formats = await _grabber.GetFormatsAsync(clip.ClipUrl);
        // Exactly one format may be flagged as recommended.
        MediaFormat recommended = Assert.Single(formats, f => f.IsRecommended);
        Assert.Equal("mp4", recommended.Extension);
        Assert.Equal(clip.ClipUrl, recommended.Url);

        var progress = new Reports<double>();
        // The target name holds a space and a percent sign, and the file must still land at
        // exactly that path.
        await _grabber.DownloadAsync(clip.ClipUrl, recommended.FormatId, dir.File("grab 100%.mp4"), progress);

        // The saved file must equal the served clip byte for byte.
        Assert.Equal(clip.Clip, File.ReadAllBytes(dir.File("grab 100%.mp4")));
        Assert.Equal(100, progress.Values.Last());
    }

    [Fact]
    public async Task Mp3ExtractionWritesAnMp3AndReportsItsEnd()
    {
        using var dir = new TempDir();
        var progress = new Reports<int>();

        await _grabber.ExtractMp3Async(clip.Dir.File("clip.mp4"), dir.File("clip.mp3"), progress: progress);

        byte[] mp3 = File.ReadAllBytes(dir.File("clip.mp3"));
        Assert.True(mp3.Length > 1000);
        // A real MP3 here is over 1000 bytes and begins with an ID3 tag header.
        Assert.Equal("ID3", System.Text.Encoding.ASCII.GetString(mp3, 0, 3));
        Assert.Equal(100, progress.Values.Last());
    }

    [Fact]
    public async Task FfmpegOnAMissingInputThrows()
    {
        using var dir = new TempDir();
        await Assert.ThrowsAsync<FfmpegException>(() =>
            _grabber.ExtractMp3Async(dir.File("nothing.mp4"), dir.File("nothing.mp3")));
    }

    [Fact]
    public async Task CancellingAConversionStopsFfmpeg()
    {
        using var dir = new TempDir();
        string input = dir.File("live.mp4");
        // Opening a named pipe for reading blocks until a writer appears, so ffmpeg stalls until
        // the 1 s token cancels it.
        await Process.Start("mkfifo", [input]).WaitForExitAsync();   // an input nobody has written yet
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(1));

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            _grabber.ExtractMp3Async(input, dir.File("live.mp3"), ct: cts.Token));

        // The check counts every process named ffmpeg, so the cancelled one must have exited
        // within 5 s.
        Assert.True(SpinWait.SpinUntil(() => Process.GetProcessesByName("ffmpeg").Length == 0, TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task MissingPageThrowsAndIsNotSupported()
    {
        string missing = $"{clip.Server.BaseUrl}/missing.mp4";

        var error = await Assert.ThrowsAsync<YtDlpException>(() => _grabber.GetFormatsAsync(missing));
        // The server's 404 must show up in the error message.
        Assert.Contains("404", error.Message);
        Assert.False(await _grabber.IsUrlSupportedAsync(missing));
        Assert.True(await _grabber.IsUrlSupportedAsync(clip.ClipUrl));
    }

    [Fact]
    public async Task DirectUrlIsTheServedOne()
    {
        IReadOnlyList<MediaFormat> formats = await _grabber.GetFormatsAsync(clip.ClipUrl);

        Assert.Equal(clip.ClipUrl, await _grabber.GetDirectUrlAsync(clip.ClipUrl, formats[0].FormatId));
    }

    [Fact]
    public async Task UpdateWritesTheServedReleaseAndReportsItsBytes()
    {
        using var dir = new TempDir();
        string old = YtDlpWrapper.LatestReleaseUrl;
        // A static setting is swapped for the clip's URL, so the clip's bytes act as the release;
        // the old value is restored in finally.
        YtDlpWrapper.LatestReleaseUrl = clip.ClipUrl;
        try
        {
            var progress = new Reports<long>();
            await MediaGrabberService.UpdateYtDlpAsync(dir.File("yt-dlp.exe"), progress);

            Assert.Equal(clip.Clip, File.ReadAllBytes(dir.File("yt-dlp.exe")));
            // The last report equals the total byte count of the file written.
            Assert.Equal(clip.Clip.Length, progress.Values.Last());
        }
        finally
        {
            YtDlpWrapper.LatestReleaseUrl = old;
        }
    }
}
