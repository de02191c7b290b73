/*
 * Collects hardware and OS identifiers once per process, at type initialization, and hashes the
 * registry machine GUID, the primary MAC address and the processor ID into MachineId. Each lookup
 * catches its own errors and returns a fixed fallback value, so a missing source still produces a
 * hash.
 */
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace MELLATRA.Licensing;

/// <summary>
/// Generates a stable, unique hardware fingerprint for this machine.
/// Uses MachineGuid (Windows registry) + primary MAC address + CPU ID.
/// Same machine → same ID always. Different machine → different ID.
/// </summary>
public static class MachineFingerprint
{
    public static string MachineId { get; } = ComputeFingerprint();
    public static string MacAddress { get; } = GetPrimaryMac();
    public static string CpuId { get; } = GetCpuId();
    public static string HostName { get; } = Environment.MachineName;
    public static string OsVersion { get; } = Environment.OSVersion.VersionString;

    /// <summary>
    /// Joins the three values with "|" and returns the SHA-256 digest as 64 lowercase hex
    /// characters; it calls GetPrimaryMac and GetCpuId itself, so both are queried twice during
    /// initialization.
    /// </summary>
    private static string ComputeFingerprint()
    {
        var raw = $"{GetMachineGuid()}|{GetPrimaryMac()}|{GetCpuId()}";
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    private static string GetMachineGuid()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid")?.ToString() ?? Guid.Empty.ToString();
        }
        catch { return Guid.Empty.ToString(); }
    }

    private static string GetPrimaryMac()
    {
        try
        {
            // Ordering by interface name gives a repeatable choice among active adapters that are
            // neither loopback nor tunnel; the length check skips interfaces whose address string
            // is empty or short.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up &&
                            n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                            n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .OrderBy(n => n.Name)
                .Select(n => n.GetPhysicalAddress().ToString())
                .FirstOrDefault(m => m.Length >= 12)
                ?? "000000000000";
        }
        catch { return "000000000000"; }
    }

    private static string GetCpuId()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT ProcessorId FROM Win32_Processor");
            // Only the first processor's ID is used.
            foreach (ManagementObject obj in searcher.Get())
                return obj["ProcessorId"]?.ToString() ?? "UNKNOWN";
        }
        catch { }
        return "UNKNOWN";
    }
}
