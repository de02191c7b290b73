/*
 * Sends one message to a local named pipe as a single newline-terminated JSON line, over a fresh
 * write-only connection each call. Any exception yields false instead of propagating.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace MELLATRA.BrowserHost;

public static class PipeClient
{
    public const string PipeName = "MellatraDownload";
    private static readonly JsonSerializerOptions _opts = new() { WriteIndented = false };

    public static async Task<bool> SendAsync(NativeMessage msg, CancellationToken ct = default)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out, PipeOptions.Asynchronous);
            // Waits at most 2000 ms for a listening server; a timeout throws and lands in the
            // catch below.
            await pipe.ConnectAsync(2000, ct);
            var json = JsonSerializer.Serialize(msg, _opts);
            var bytes = Encoding.UTF8.GetBytes(json + "\n");
            await pipe.WriteAsync(bytes, ct);
            await pipe.FlushAsync(ct);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
