/*
 * Activates keys, starts trials, and checks or releases keys against a license server by POSTing
 * JSON that carries this machine's fingerprint. Activation, trial and validation share one helper
 * that parses the reply into ActivateResult and maps it onto LicenseStatus. Deactivation reports
 * only whether the HTTP status succeeded. When validation cannot get a result from the server, it
 * checks an offline token that the caller cached from an earlier reply.
 */
using System.Net.Http;
using System.Text.Json;

namespace MELLATRA.Licensing;

public class LicenseClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly string _serverUrl;
    /// <summary>
    /// Case-insensitive names let camelCase server fields fill ActivateResult, and enums are read
    /// and written as their names rather than as numbers.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    public LicenseClient(string serverUrl)
    {
        // Trimming trailing slashes lets paths that begin with "/" be appended directly, so a base
        // ending in "/" plus "/api/license/trial" gives one slash, not two.
        _serverUrl = serverUrl.TrimEnd('/');
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    }

    public async Task<LicenseStatus> ActivateAsync(string licenseKey, CancellationToken ct = default)
    {
        // Activation sends the full fingerprint and the current UTC time in ticks, while
        // validation and deactivation send only the hashed MachineId to identify the device.
        var body = new
        {
            licenseKey = licenseKey,
            machineId = MachineFingerprint.MachineId,
            macAddress = MachineFingerprint.MacAddress,
            cpuId = MachineFingerprint.CpuId,
            hostName = MachineFingerprint.HostName,
            osVersion = MachineFingerprint.OsVersion,
            timestampTicks = DateTime.UtcNow.Ticks
        };
        return await PostAsync("/api/license/activate", body, ct);
    }

    public async Task<LicenseStatus> ValidateAsync(
        string licenseKey,
        string cachedOfflineToken,
        CancellationToken ct = default)
    {
        // Try server first
        try
        {
            var body = new
            {
                licenseKey = licenseKey,
                machineId = MachineFingerprint.MachineId,
                timestampTicks = DateTime.UtcNow.Ticks
            };
            return await PostAsync("/api/license/validate", body, ct);
        }
        catch (Exception)
        {
            // Server unreachable → fallback to offline token
            if (!string.IsNullOrEmpty(cachedOfflineToken))
            {
                // Any exception from the server attempt lands here, such as the 10-second timeout,
                // a network error or a reply that cannot be parsed; a normal reply saying the key
                // is invalid does not. The cached token is then checked against this machine and
                // this key, and the result is marked offline.
                var offline = OfflineLicenseVerifier.Verify(
                    cachedOfflineToken,
                    MachineFingerprint.MachineId,
                    licenseKey);
                return new LicenseStatus(
                    Valid: offline.Valid,
                    Message: offline.Message + " (offline)",
                    Plan: offline.Plan,
                    ExpiresAt: offline.ExpiresAt,
                    OfflineToken: cachedOfflineToken,
                    ServerTime: null,
                    IsOffline: true);
            }
            // With no cached token there is nothing to check locally, so the key is reported
            // invalid instead of letting the exception escape.
            return new LicenseStatus(
                false, "Server unreachable and no offline token cached.",
                null, null, null, null, IsOffline: true);
        }
    }

    public async Task<LicenseStatus> StartTrialAsync(CancellationToken ct = default)
    {
        var body = new
        {
            machineId = MachineFingerprint.MachineId,
            macAddress = MachineFingerprint.MacAddress,
            cpuId = MachineFingerprint.CpuId,
            hostName = MachineFingerprint.HostName,
            osVersion = MachineFingerprint.OsVersion
        };
        return await PostAsync("/api/license/trial", body, ct);
    }

    /// <summary>
    /// Returns false instead of throwing on any failure, and true only for a success status; the
    /// response body is not read.
    /// </summary>
    public async Task<bool> DeactivateAsync(string licenseKey, CancellationToken ct = default)
    {
        try
        {
            var body = JsonSerializer.Serialize(
                new { licenseKey = licenseKey, machineId = MachineFingerprint.MachineId },
                _json);
            var resp = await _http.PostAsync(
                $"{_serverUrl}/api/license/deactivate",
                new StringContent(body, System.Text.Encoding.UTF8, "application/json"), ct);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    private async Task<LicenseStatus> PostAsync(string path, object body, CancellationToken ct)
    {
        // The reply is read and parsed whatever the HTTP status, so Valid comes from the server's
        // Success field, not from the status code; a body of JSON null yields the "Empty
        // response." result.
        var json = JsonSerializer.Serialize(body, _json);
        var resp = await _http.PostAsync(
            _serverUrl + path,
            new StringContent(json, System.Text.Encoding.UTF8, "application/json"), ct);

        var responseBody = await resp.Content.ReadAsStringAsync(ct);

        var result = JsonSerializer.Deserialize<ActivateResult>(responseBody, _json);
        if (result == null)
            return new LicenseStatus(false, "Empty response.",
                null, null, null, null, false, null);

        return new LicenseStatus(
            Valid: result.Success,
            Message: result.Message,
            Plan: result.Plan,
            ExpiresAt: result.ExpiresAt,
            OfflineToken: result.OfflineToken,
            ServerTime: result.ServerTime,
            IsOffline: false,
            LicenseKey: result.LicenseKey);
    }

    public void Dispose() => _http.Dispose();

    private record ActivateResult(
        bool Success, string Message,
        string? OfflineToken, DateTime? ExpiresAt,
        string? Plan, DateTime? ServerTime,
        string? LicenseKey = null);
}
