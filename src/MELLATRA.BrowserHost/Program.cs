/*
 * Runs either as a one-shot installer or as the browser's native messaging host. With a first
 * argument it registers or unregisters the host and exits; any other argument is reported on
 * standard error. With no arguments it loops, giving each framed message from standard input
 * exactly one framed reply. Download requests are forwarded to the pipe first, so the reply tells
 * whether the GUI received them. The loop ends when ReadMessage returns null.
 */
using System.Buffers.Binary;
using System.Text.Json;
using MELLATRA.BrowserHost;

class Program
{
    static async Task Main(string[] args)
    {
        if (args.Length > 0)
        {
            switch (args[0].ToLowerInvariant())
            {
                case "--install":
                    // Environment.ProcessPath can be null, so the main module's file name is the
                    // fallback; the path becomes the manifest's path entry.
                    RegistryInstaller.Install(Environment.ProcessPath ?? System.Diagnostics.Process.GetCurrentProcess().MainModule!.FileName);
                    Console.WriteLine("MELLATRA native messaging host registered.");
                    return;
                case "--uninstall":
                    RegistryInstaller.Uninstall();
                    Console.WriteLine("MELLATRA native messaging host unregistered.");
                    return;
                default:
                    Console.Error.WriteLine($"Unknown argument: {args[0]}");
                    return;
            }
        }

        // Main loop: read messages from Chrome, forward to GUI via pipe
        using var cts = new CancellationTokenSource();
        while (!cts.IsCancellationRequested)
        {
            var msg = NativeMessagingHost.ReadMessage();
            if (msg is null) break;

            // Action is matched case-insensitively; a missing action reads as empty and gets the
            // unknown-action answer.
            switch (msg.Action.ToLowerInvariant())
            {
                case "download":
                    if (string.IsNullOrWhiteSpace(msg.Url))
                    {
                        NativeMessagingHost.WriteResponse(new NativeResponse { Ok = false, Message = "url is required" });
                        // continue skips the pipe send and goes straight to reading the next
                        // message.
                        continue;
                    }
                    // False covers any pipe failure, such as a timeout or an I/O error, and is
                    // reported to the browser as the GUI not running.
                    var sent = await PipeClient.SendAsync(msg, cts.Token);
                    NativeMessagingHost.WriteResponse(new NativeResponse
                    {
                        Ok = sent,
                        Message = sent ? "queued" : "MELLATRA not running"
                    });
                    break;
                case "ping":
                    NativeMessagingHost.WriteResponse(new NativeResponse { Ok = true, Message = "pong" });
                    break;
                default:
                    NativeMessagingHost.WriteResponse(new NativeResponse { Ok = false, Message = $"unknown action: {msg.Action}" });
                    break;
            }
        }
    }
}
