/*
 * Frames JSON messages over standard input and output. Each frame is a 4-byte little-endian length
 * followed by that many UTF-8 bytes. ReadMessage returns null on a short read or an out-of-range
 * length, and the caller treats that as the end of the session. WriteResponse writes the same
 * framing and flushes each reply.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;

namespace MELLATRA.BrowserHost;

public static class NativeMessagingHost
{
    private static readonly JsonSerializerOptions _opts = new() { PropertyNameCaseInsensitive = true, WriteIndented = false };

    public static NativeMessage? ReadMessage()
    {
        var stdin = Console.OpenStandardInput();
        // Read 4-byte length prefix (little-endian)
        var lenBytes = new byte[4];
        if (stdin.Read(lenBytes, 0, 4) < 4) return null;
        var len = BinaryPrimitives.ReadInt32LittleEndian(lenBytes);
        // 1_048_576 bytes is accepted and 1_048_577 is refused; a length with the top bit set
        // reads as negative and is refused too.
        if (len <= 0 || len > 1_048_576) return null;

        var data = new byte[len];
        var total = 0;
        // Read may return fewer bytes than asked, so this keeps reading until len bytes arrive; a
        // zero read means the stream closed mid-message.
        while (total < len)
        {
            var n = stdin.Read(data, total, len - total);
            if (n == 0) return null;
            total += n;
        }

        var json = Encoding.UTF8.GetString(data);
        return JsonSerializer.Deserialize<NativeMessage>(json, _opts);
    }

    public static void WriteResponse(NativeResponse response)
    {
        var json = JsonSerializer.Serialize(response, _opts);
        var bytes = Encoding.UTF8.GetBytes(json);
        var stdout = Console.OpenStandardOutput();
        var lenBytes = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(lenBytes, bytes.Length);
        stdout.Write(lenBytes, 0, 4);
        stdout.Write(bytes, 0, bytes.Length);
        stdout.Flush();
    }
}
