/*
 * Tracks the program's license state by asking a LicenseClient to validate, activate, start a
 * trial or deactivate, turning each LicenseStatus into a LicenseInfo and keeping a JSON cache file
 * with the key, offline token, plan and expiry. Each successful validation, activation, trial or
 * deactivation sets Current and raises LicenseChanged. The startup check starts from the cache,
 * and a timer reruns that same check every 24 hours, so Current and the cache file can also change
 * on a timer thread.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MELLATRA.Licensing;

public record LicenseInfo(
    LicenseState State,
    string? Plan,
    DateTime? ExpiresAt,
    bool IsOffline
);

public class LicenseChecker : IDisposable
{
    private readonly LicenseClient _client;
    private readonly string _cacheFile;
    private readonly Timer _revalidateTimer;

    public LicenseInfo Current { get; private set; }

    public event Action<LicenseInfo>? LicenseChanged;
    private static readonly JsonSerializerOptions _json = new() { WriteIndented = true };

    public LicenseChecker(string serverUrl, string cacheDirectory)
    {
        _client = new LicenseClient(serverUrl);
        // Holds CacheData as JSON; deleted when no usable key is cached, rewritten after every
        // startup check that finds one.
        _cacheFile = Path.Combine(cacheDirectory, ".mellatra_license");

        // Revalidate online every 24h in the background
        _revalidateTimer = new Timer(OnRevalidateTick, null, TimeSpan.FromHours(24), TimeSpan.FromHours(24));
    }

    // ── Startup check (online first, fall back to cache) ─────────────────────
    public async Task<LicenseInfo> CheckOnStartupAsync(CancellationToken ct = default)
    {
        // With no readable cached key there is nothing to validate, so any leftover file is
        // removed and NoLicense returned without contacting the server or raising LicenseChanged.
        var saved = LoadCache();
        if (saved == null || string.IsNullOrEmpty(saved.LicenseKey))
        {
            DeleteCache();
            Current = new LicenseInfo(LicenseState.NoLicense, null, null, false);
            return Current;
        }

        var result = await _client.ValidateAsync(saved.LicenseKey, saved.OfflineToken, ct);
        var info = ToInfo(result);

        // Offline fallback: had a valid cache and can't reach the server.
        if (info.State == LicenseState.NoLicense && result.IsOffline
            && !string.IsNullOrEmpty(saved.Plan)
            && (!saved.ExpiresAt.HasValue || saved.ExpiresAt.Value > DateTime.UtcNow))
        {
            // Example: cached plan "Pro" expiring tomorrow plus an unreachable server gives Active
            // with IsOffline true; an empty plan or past expiry keeps NoLicense, and Expired or
            // Revoked results are never overridden.
            info = new LicenseInfo(
                saved.Plan == "Trial" ? LicenseState.Trial : LicenseState.Active,
                saved.Plan, saved.ExpiresAt, IsOffline: true);
        }

        // Prefers a newly issued offline token; plan and expiry come from info, so a NoLicense
        // result clears them and blocks later offline fallback.
        SaveCache(saved.LicenseKey, result.OfflineToken ?? saved.OfflineToken, info);
        Current = info;
        LicenseChanged?.Invoke(info);
        return info;
    }

    // ── Activate a license key ────────────────────────────────────────────────
    public async Task<LicenseInfo> ActivateAsync(string licenseKey, CancellationToken ct = default)
    {
        var result = await _client.ActivateAsync(licenseKey, ct);
        var info = ToInfo(result);

        // A failed activation leaves the existing cache untouched while Current still takes the
        // failed state.
        if (info.State is LicenseState.Active or LicenseState.Trial)
            SaveCache(licenseKey, result.OfflineToken, info);

        Current = info;
        LicenseChanged?.Invoke(info);
        return info;
    }

    // ── Start trial ───────────────────────────────────────────────────────────
    public async Task<LicenseInfo> StartTrialAsync(CancellationToken ct = default)
    {
        var result = await _client.StartTrialAsync(ct);
        var info = ToInfo(result);

        // Save cache for trial
        if (info.State == LicenseState.Trial)
        {
            // A trial returned without a key is cached with an empty key, which the next startup
            // check treats as no license and deletes.
            var key = result.LicenseKey ?? string.Empty;
            SaveCache(key, result.OfflineToken, info);
        }

        Current = info;
        LicenseChanged?.Invoke(info);
        return info;
    }

    // ── Deactivate on this device ─────────────────────────────────────────────
    public async Task DeactivateAsync()
    {
        // If the server call throws, the cache is not deleted and Current is unchanged.
        var saved = LoadCache();
        if (saved != null)
            await _client.DeactivateAsync(saved.LicenseKey);

        DeleteCache();
        Current = new LicenseInfo(LicenseState.NoLicense, null, null, false);
        LicenseChanged?.Invoke(Current);
    }

    // ── Background 24h revalidation ───────────────────────────────────────────
    private async void OnRevalidateTick(object? _)
    {
        // Swallowing exceptions keeps a failed background check off the timer thread; Current
        // keeps its last value then.
        try { await CheckOnStartupAsync(); }
        catch { /* best effort */ }
    }

    // ── Helpers ───────────────────────────────────────────────────────────────
    private static LicenseInfo ToInfo(LicenseStatus s)
    {
        // Failures are classified by case-insensitive words in Message, with "expired" checked
        // before "revoked", and plan and expiry dropped.
        if (!s.Valid)
        {
            if (s.Message.Contains("expired", StringComparison.OrdinalIgnoreCase))
                return new(LicenseState.Expired, null, null, s.IsOffline);
            if (s.Message.Contains("revoked", StringComparison.OrdinalIgnoreCase))
                return new(LicenseState.Revoked, null, null, s.IsOffline);
            return new(LicenseState.NoLicense, null, null, s.IsOffline);
        }

        // Only the exact plan "Trial" maps to Trial; any other plan, including null, counts as
        // Active.
        return new(
            s.Plan == "Trial" ? LicenseState.Trial : LicenseState.Active,
            s.Plan, s.ExpiresAt, s.IsOffline);
    }

    private record CacheData(string LicenseKey, string? OfflineToken, string? Plan, DateTime? ExpiresAt);

    private CacheData? LoadCache()
    {
        try
        {
            if (!File.Exists(_cacheFile)) return null;
            // A missing, unreadable or malformed file yields null, which callers treat as no
            // license.
            return JsonSerializer.Deserialize<CacheData>(File.ReadAllText(_cacheFile));
        }
        catch { return null; }
    }

    private void SaveCache(string key, string? offlineToken, LicenseInfo info)
    {
        try
        {
            var data = new CacheData(key, offlineToken, info.Plan, info.ExpiresAt);
            Directory.CreateDirectory(Path.GetDirectoryName(_cacheFile)!);
            File.WriteAllText(_cacheFile, JsonSerializer.Serialize(data, _json));
        }
        catch { /* best effort */ }
    }

    private void DeleteCache()
    {
        try { if (File.Exists(_cacheFile)) File.Delete(_cacheFile); }
        catch { /* best effort */ }
    }

    /// <summary>
    /// Stops the revalidation timer and releases the client.
    /// </summary>
    public void Dispose() { _revalidateTimer.Dispose(); _client.Dispose(); }
}
