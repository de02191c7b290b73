using System.Diagnostics;
using System.Net.NetworkInformation;

namespace MELLATRA.Scheduler.Triggers;

/// <summary>
/// Checks internet connectivity before a scheduled download starts.
/// If no internet is available, waits and polls until connection returns
/// (or the caller cancels).
/// Can also disconnect the internet after all scheduled jobs complete.
/// </summary>
public static class NetworkChecker
{
    /// <summary>
    /// Uses ICMP, so a network that blocks ping reads as offline even if HTTP would work.
    /// </summary>
    public static string PingHost { get; set; } = "8.8.8.8";   // Google DNS — fast and reliable
    private const int TimeoutMs = 3_000;

    /// <summary>Returns true if the machine can reach an external host.</summary>
    public static bool IsInternetAvailable()
    {
        // Any exception from Ping counts as offline instead of reaching the caller.
        try
        {
            using var ping = new Ping();
            var reply = ping.Send(PingHost, TimeoutMs);
            return reply.Status == IPStatus.Success;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Polls until internet is available, checking every
    /// <paramref name="pollIntervalMs"/> milliseconds.
    /// Respects the cancellation token passed by Quartz.
    /// </summary>
    public static async Task WaitForInternetAsync(
        int pollIntervalMs = 30_000,
        CancellationToken ct = default)
    {
        // Cancellation before a check returns normally. Cancellation during Task.Delay throws
        // OperationCanceledException, so callers must handle both.
        while (!ct.IsCancellationRequested && !IsInternetAvailable())
        {
            await Task.Delay(pollIntervalMs, ct);
        }
    }

    /// <summary>
    /// Disconnects the machine from the internet via netsh.
    /// Used by the PostAction "DisconnectInternet".
    /// </summary>
    public static void DisconnectInternet()
    {
        // Find the active wired/wireless adapter name
        var iface = NetworkInterface.GetAllNetworkInterfaces()
                                     .FirstOrDefault(n =>
                                         n.OperationalStatus == OperationalStatus.Up &&
                                         n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                                         n.NetworkInterfaceType != NetworkInterfaceType.Tunnel);

        // If no interface is up apart from loopback and tunnel, there is nothing to disable.
        if (iface is null) return;

        // netsh exists only on Windows. The process is started and left running; its exit code is
        // never read.
        var psi = new ProcessStartInfo
        {
            FileName = "netsh",
            CreateNoWindow = true,
            UseShellExecute = false,
        };
        // Each ArgumentList item is quoted separately, so an adapter name with spaces arrives as
        // one argument.
        psi.ArgumentList.Add("interface");
        psi.ArgumentList.Add("set");
        psi.ArgumentList.Add("interface");
        psi.ArgumentList.Add(iface.Name);
        psi.ArgumentList.Add("disabled");
        Process.Start(psi)?.Dispose();
    }
}
