using System.Diagnostics;
using System.Net.Http;

namespace MELLATRA.Scheduler.Triggers;

/// <summary>
/// Tests download speed before launching heavy jobs.
/// Downloads a small probe file from a public test server and
/// measures throughput. If below the threshold, the job is skipped.
/// </summary>
public static class SpeedGate
{
    // Public 1 MB test file.
    public static string ProbeUrl { get; set; } = "https://proof.ovh.net/files/1Mb.dat"; // 1 MB
    /// <summary>
    /// Reading stops after this many bytes even if the server sends more.
    /// </summary>
    private const int ProbeBytes = 1_048_576;
    private const int TimeoutMs = 10_000;

    /// <summary>
    /// Measures download speed in KB/s by fetching <see cref="ProbeUrl"/>.
    /// Returns 0 if offline or request fails.
    /// </summary>
    public static async Task<double> MeasureKbpsAsync(CancellationToken ct = default)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(TimeoutMs) };
            // The clock starts before the request, so connection setup and latency lower the
            // measured rate.
            var sw = Stopwatch.StartNew();
            using var response = await http.GetAsync(ProbeUrl,
                                     HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();

            var stream = await response.Content.ReadAsStreamAsync(ct);
            await using (stream)
            {
                var buf = new byte[81920];
                long total = 0;
                while (total < ProbeBytes)
                {
                    int read = await stream.ReadAsync(buf, ct);
                    // If the stream ends early, the rate uses only the bytes actually received.
                    if (read == 0) break;
                    total += read;
                }
                sw.Stop();
                // For example, 1,048,576 bytes in 2 s gives 1024 / 2 = 512 KB/s.
                return total / 1024.0 / sw.Elapsed.TotalSeconds;   // KB/s
            }
        }
        catch
        {
            // Any failure, including cancellation, reads as 0 KB/s, so a gated job is skipped.
            return 0;
        }
    }

    /// <summary>
    /// Returns true if current speed is at or above <paramref name="minKbps"/>.
    /// Always returns true when <paramref name="minKbps"/> is 0 (disabled).
    /// </summary>
    public static async Task<bool> IsAboveThresholdAsync(
        int minKbps, CancellationToken ct = default)
    {
        // Zero or negative disables the gate and makes no network request.
        if (minKbps <= 0) return true;
        double kbps = await MeasureKbpsAsync(ct);
        return kbps >= minKbps;
    }
}
