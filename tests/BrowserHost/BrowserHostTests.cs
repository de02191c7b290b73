/*
 * Starts the built host executable as a child process and talks to it in native-messaging frames:
 * a four-byte little-endian length followed by UTF-8 JSON. ExchangeAsync writes every frame and
 * closes standard input, then splits standard output back into NativeResponse objects. The tests
 * cover answers to ping, unknown and incomplete requests, and the forwarding of a download to a
 * named pipe opened by the test. They also check the answer when no pipe listens, the frame size
 * limit, and install and uninstall of manifests and keys, with application data redirected through
 * XDG_CONFIG_HOME.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using MELLATRA.BrowserHost;
using MELLATRA.Tests.Helpers;

namespace MELLATRA.Tests.BrowserHost;

/// <summary>
/// The built host executable, run as a browser runs it: framed JSON on its stdin and stdout. The
/// pipe name is one per machine, so these tests stay in one class and run one after another.
/// </summary>
public class BrowserHostTests
{
    /// <summary>
    /// The host executable sits beside the test assembly.
    /// </summary>
    private static readonly string HostPath = Path.Combine(AppContext.BaseDirectory, "MELLATRA.BrowserHost");

    /// <summary>
    /// The JSON "{}" is 2 bytes, so its frame is the six bytes 02 00 00 00 7B 7D.
    /// </summary>
    private static byte[] Frame(string json)
    {
        byte[] body = Encoding.UTF8.GetBytes(json);
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        return frame;
    }

    /// <summary>Sends the frames, closes stdin, and returns every answer once the host has ended.</summary>
    private static async Task<List<NativeResponse>> ExchangeAsync(params byte[][] frames)
    {
        // Standard error is not redirected, so host errors go straight to the test output.
        using var host = Process.Start(new ProcessStartInfo(HostPath)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        })!;
        foreach (byte[] frame in frames)
            await host.StandardInput.BaseStream.WriteAsync(frame);
        // Closing standard input is the host's end of input; without it the copy below would not
        // finish.
        host.StandardInput.Close();

        var output = new MemoryStream();
        await host.StandardOutput.BaseStream.CopyToAsync(output);
        // A host that hangs fails the test with a TimeoutException after 30 seconds.
        await host.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));

        var answers = new List<NativeResponse>();
        byte[] bytes = output.ToArray();
        // Answers are read frame by frame; a 17-byte JSON answer takes 21 bytes, moving at from 0
        // to 21.
        for (int at = 0; at < bytes.Length;)
        {
            int length = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(at));
            answers.Add(JsonSerializer.Deserialize<NativeResponse>(bytes.AsSpan(at + 4, length))!);
            at += 4 + length;
        }
        return answers;
    }

    [Fact]
    public async Task PingUnknownActionAndMissingUrlAreAnswered()
    {
        // All three frames go to one host run, and the answers come back in the same order.
        List<NativeResponse> answers = await ExchangeAsync(
            Frame("""{"action":"ping"}"""),
            Frame("""{"action":"resize"}"""),
            Frame("""{"action":"download"}"""));

        Assert.Equal(
            [(true, "pong"), (false, "unknown action: resize"), (false, "url is required")],
            answers.Select(a => (a.Ok, a.Message)));
    }

    [Fact]
    public async Task DownloadIsForwardedToThePipeOrReportedNotRunning()
    {
        const string request = """
            {"action":"download","url":"http://127.0.0.1/setup.exe","fileName":"setup.exe","headers":{"Referer":"http://127.0.0.1/"},"size":1024}
            """;
        string line;
        // The test plays the desktop app: one inbound-only pipe server under the host's pipe name.
        await using (var server = new NamedPipeServerStream(PipeClient.PipeName, PipeDirection.In, 1,
                         PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
        {
            // Reads until the host disconnects, so the whole forwarded text is captured.
            Task<string?> received = Task.Run(async () =>
            {
                await server.WaitForConnectionAsync();
                using var reader = new StreamReader(server);
                return await reader.ReadToEndAsync();
            });

            List<NativeResponse> answers = await ExchangeAsync(Frame(request));

            Assert.Equal((true, "queued"), (answers.Single().Ok, answers.Single().Message));
            line = (await received.WaitAsync(TimeSpan.FromSeconds(10)))!;
        }

        // One line, read as the desktop app's pipe server reads it
        Assert.EndsWith("\n", line);
        // Exactly one non-empty line must have been sent.
        Assert.Single(line.Split('\n', StringSplitOptions.RemoveEmptyEntries));
        // Case-insensitive, because the forwarded JSON names need not match the C# property
        // casing.
        NativeMessage? forwarded = JsonSerializer.Deserialize<NativeMessage>(line,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        Assert.Equal("http://127.0.0.1/setup.exe", forwarded!.Url);
        Assert.Equal("setup.exe", forwarded.FileName);
        Assert.Equal("http://127.0.0.1/", forwarded.Headers!["Referer"]);

        // The server was disposed with its block, so nothing listens and the same request must get
        // the not-running answer.
        List<NativeResponse> alone = await ExchangeAsync(Frame(request));
        Assert.Equal((false, "MELLATRA not running"), (alone.Single().Ok, alone.Single().Message));
    }

    [Fact]
    public async Task FrameOverOneMebibyteEndsTheHost()
    {
        // 1_048_577 is one byte over a mebibyte; no body follows, and the ping after it must never
        // be answered.
        var tooLong = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(tooLong, 1_048_577);

        List<NativeResponse> answers = await ExchangeAsync(tooLong, Frame("""{"action":"ping"}"""));

        Assert.Empty(answers);
    }

    [Fact]
    public async Task InstallWritesManifestsAndKeysUninstallRemovesTheKeys()
    {
        using var dir = new TempDir();
        // Every host file is copied, so the manifests written on install point into the temporary
        // folder.
        foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "MELLATRA.BrowserHost*"))
            File.Copy(file, dir.File(Path.GetFileName(file)));
        string appData = Directory.CreateDirectory(dir.File("appdata")).FullName;
        // On Linux and macOS, .NET takes ApplicationData from XDG_CONFIG_HOME, so the keys written
        // by the host land under this folder.
        string keys = Path.Combine(appData, "MELLATRA", "registry", "HKEY_CURRENT_USER", "Software");
        string[] hostKeys =
        [
            Path.Combine(keys, "Google", "Chrome", "NativeMessagingHosts", "com.mellatra.host"),
            Path.Combine(keys, "Microsoft", "Edge", "NativeMessagingHosts", "com.mellatra.host"),
            Path.Combine(keys, "Mozilla", "NativeMessagingHosts", "com.mellatra.host"),
        ];

        await RunHostAsync(dir.File("MELLATRA.BrowserHost"), "--install", appData);

        using JsonDocument manifest = JsonDocument.Parse(File.ReadAllText(dir.File("com.mellatra.host.json")));
        Assert.Equal(dir.File("MELLATRA.BrowserHost"), manifest.RootElement.GetProperty("path").GetString());
        // Chrome and Edge share one manifest; the file "(Default)" holds a key's default value.
        foreach (string key in hostKeys[..2])
            Assert.Equal(dir.File("com.mellatra.host.json"), File.ReadAllText(Path.Combine(key, "(Default)")));

        // Firefox gets its own manifest, which lists allowed_extensions.
        string firefoxManifest = File.ReadAllText(Path.Combine(hostKeys[2], "(Default)"));
        Assert.Equal(dir.File("com.mellatra.host.firefox.json"), firefoxManifest);
        using JsonDocument firefox = JsonDocument.Parse(File.ReadAllText(firefoxManifest));
        Assert.Equal(dir.File("MELLATRA.BrowserHost"), firefox.RootElement.GetProperty("path").GetString());
        Assert.Equal("mellatra@mellatra.example",
            Assert.Single(firefox.RootElement.GetProperty("allowed_extensions").EnumerateArray()).GetString());

        await RunHostAsync(dir.File("MELLATRA.BrowserHost"), "--uninstall", appData);

        // Uninstall must delete every key folder.
        Assert.All(hostKeys, key => Assert.False(Directory.Exists(key)));
    }

    private static async Task RunHostAsync(string path, string argument, string appData)
    {
        // XDG_CONFIG_HOME is set only for this child process, not for the test process.
        var start = new ProcessStartInfo(path, argument) { UseShellExecute = false };
        start.Environment["XDG_CONFIG_HOME"] = appData;
        using var host = Process.Start(start)!;
        await host.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(0, host.ExitCode);
    }
}
