/*
 * Exercises LicenseChecker against a local server mapped by RefusingLicenseServer, and against a
 * loopback port with nothing listening to reach the offline path. Each checker gets its own
 * TempDir as the cache folder, so every test can tell whether the cache file appears, stays absent
 * or is removed.
 */
using System.Net;
using System.Net.Sockets;
using MELLATRA.Licensing;
using MELLATRA.Stubs.LicenseServer;
using MELLATRA.Tests.Helpers;

namespace MELLATRA.Tests.Licensing;

/// <summary>Through LicenseChecker as the app uses it, against the refusing stand-in.</summary>
public class LicenseCheckerTests
{
    /// <summary>
    /// The cache file is looked for in the folder handed to LicenseChecker.
    /// </summary>
    private const string CacheName = ".mellatra_license";

    // A cached key without a plan: not enough to pass the check offline
    private const string CacheWithoutPlan =
        """{"LicenseKey":"MLT-0000-TEST","OfflineToken":null,"Plan":null,"ExpiresAt":null}""";

    /// <summary>
    /// Each call starts a server with its own port and an empty request log.
    /// </summary>
    private static Task<LocalServer> StartStandInAsync() => LocalServer.StartAsync(app => RefusingLicenseServer.Map(app));

    /// <summary>
    /// The OS picks a free port and the listener is stopped straight away, so connections to that
    /// port are refused rather than answered.
    /// </summary>
    private static string ClosedLoopbackUrl()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}";
    }

    [Fact]
    public async Task ActivationAndTrialAreRefusedAndCacheNothing()
    {
        await using var server = await StartStandInAsync();
        using var dir = new TempDir();
        using var checker = new LicenseChecker(server.BaseUrl, dir.Path);
        var raised = new List<LicenseInfo>();
        checker.LicenseChanged += raised.Add;

        LicenseInfo activated = await checker.ActivateAsync("MLT-1234-5678-ABCD");
        LicenseInfo trial = await checker.StartTrialAsync();

        Assert.Equal(LicenseState.NoLicense, activated.State);
        Assert.Equal(LicenseState.NoLicense, trial.State);
        // Both refused calls still raise LicenseChanged, once each.
        Assert.Equal(2, raised.Count);
        Assert.Equal(LicenseState.NoLicense, checker.Current.State);
        Assert.False(File.Exists(dir.File(CacheName)));
    }

    [Fact]
    public async Task StartupWithoutCacheIsNoLicense()
    {
        await using var server = await StartStandInAsync();
        using var dir = new TempDir();
        using var checker = new LicenseChecker(server.BaseUrl, dir.Path);

        LicenseInfo info = await checker.CheckOnStartupAsync();

        Assert.Equal(LicenseState.NoLicense, info.State);
        // With no cache file, the startup check sends no request at all.
        Assert.Empty(server.Requests);
    }

    [Fact]
    public async Task CachedKeyWithoutPlanStaysUnlicensedOffline()
    {
        using var dir = new TempDir();
        File.WriteAllText(dir.File(CacheName), CacheWithoutPlan);
        using var checker = new LicenseChecker(ClosedLoopbackUrl(), dir.Path);

        LicenseInfo info = await checker.CheckOnStartupAsync();

        Assert.Equal(LicenseState.NoLicense, info.State);
        // With the server unreachable, the result is marked offline, and a cached key without a
        // plan does not grant a license.
        Assert.True(info.IsOffline);
    }

    [Fact]
    public async Task DeactivationRemovesTheCache()
    {
        await using var server = await StartStandInAsync();
        using var dir = new TempDir();
        File.WriteAllText(dir.File(CacheName), CacheWithoutPlan);
        using var checker = new LicenseChecker(server.BaseUrl, dir.Path);

        await checker.DeactivateAsync();

        Assert.False(File.Exists(dir.File(CacheName)));
        Assert.Equal(LicenseState.NoLicense, checker.Current.State);
        // The logged line has no Range part, so it is trimmed to exactly method and path.
        Assert.Contains(server.Requests, r => r == "POST /api/license/deactivate");
    }
}
