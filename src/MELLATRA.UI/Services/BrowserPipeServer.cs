/*
 * Runs a background loop that accepts one named-pipe client at a time, reads a single JSON line
 * from it and, when the line asks for a download with a URL, hands the URL, headers and file name
 * to the main view model on the UI thread. Start launches the loop without awaiting it, and
 * Dispose cancels the shared token, which ends the wait for a connection and with it the loop.
 */
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Windows;
using MELLATRA.UI.ViewModels;
using Serilog;

namespace MELLATRA.UI.Services;

/// <summary>
/// Listens on a named pipe for download requests from the browser.
/// Each connection delivers one JSON message line.
/// </summary>
public sealed class BrowserPipeServer : IDisposable
{
    public const string PipeName = "MellatraDownload";

    private readonly MainViewModel _mainVm;
    private readonly CancellationTokenSource _cts = new();
    private bool _disposed;

    public BrowserPipeServer(MainViewModel mainVm) => _mainVm = mainVm;

    public void Start() => Task.Run(() => ListenLoopAsync(_cts.Token));

    private async Task ListenLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // A fresh server instance is created for each connection and disposed when the
                // iteration ends, before the next one is opened.
                using var pipe = new NamedPipeServerStream(
                    PipeName,
                    PipeDirection.In,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);

                await pipe.WaitForConnectionAsync(ct);
                await HandleConnectionAsync(pipe, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Browser download request failed");
                // Brief pause before retrying so a transient error doesn't spin the loop.
                await Task.Delay(500, ct);
            }
        }
    }

    private async Task HandleConnectionAsync(PipeStream pipe, CancellationToken ct)
    {
        // leaveOpen stops the reader from closing the pipe, whose lifetime belongs to the using in
        // ListenLoopAsync.
        using var reader = new StreamReader(pipe, Encoding.UTF8, leaveOpen: true);
        var line = await reader.ReadLineAsync(ct);
        if (string.IsNullOrWhiteSpace(line)) return;

        PipeMessage? msg;
        // Property names match case-insensitively, so {"action":"download","url":"..."} fills
        // Action and Url; a line that is not valid JSON is dropped without logging.
        try { msg = JsonSerializer.Deserialize<PipeMessage>(line, _opts); }
        catch { return; }

        // Action defaults to empty, so a message without one is rejected here.
        if (msg is null || !string.Equals(msg.Action, "download", StringComparison.OrdinalIgnoreCase))
            return;

        if (string.IsNullOrWhiteSpace(msg.Url)) return;

        // The loop runs on a thread-pool thread, so the view model call is marshalled to the UI
        // thread; awaiting it keeps this connection open until the call returns.
        await Application.Current.Dispatcher.InvokeAsync(() =>
            _mainVm.StartDownloadFromBrowser(msg.Url, msg.Headers, msg.FileName));
    }

    public void Dispose()
    {
        // Repeated calls do nothing; the token source is cancelled before it is disposed.
        if (_disposed) return;
        _disposed = true;
        _cts.Cancel();
        _cts.Dispose();
    }

    // ── Wire format ────────────────────────────────────────────────────────────

    private static readonly JsonSerializerOptions _opts = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private sealed class PipeMessage
    {
        public string? Url { get; set; }
        public Dictionary<string, string>? Headers { get; set; }
        public string? FileName { get; set; }
        public string Action { get; set; } = string.Empty;
        public long Size { get; set; } = -1;
    }
}
