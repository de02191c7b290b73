/*
 * Asks an update server for its newest version, compares it with the running assembly's version
 * and, when the server's is higher, offers to open its download link in the shell. CheckAsync
 * drives the flow: GetCurrentVersion and FetchLatestAsync supply the two versions, both cut to
 * Major.Minor.Build, and IsWebUrl checks the link before it is launched. With silent set, failures
 * are only logged and an up-to-date result shows nothing; with it cleared, the up-to-date message
 * is shown and exceptions reach the caller.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using Serilog;

namespace MELLATRA.UI.Services;

/// <summary>
/// Checks the MELLATRA update server for a newer version and notifies the user.
/// The running version is compared by Major.Minor.Build only.
/// </summary>
public static class AutoUpdater
{
    private const string UserAgent = "MELLATRA-AutoUpdater/1.0";

    public static async Task CheckAsync(bool silent = true, string? serverUrl = null, CancellationToken ct = default)
    {
        try
        {
            var current = GetCurrentVersion();
            var (latest, downloadUrl, releaseNotes) = await FetchLatestAsync(serverUrl, ct);

            // A blank server URL, a 404 or an unparsable version all end here with no message,
            // even when silent is false.
            if (latest is null || downloadUrl is null) return;

            // Equal versions count as current: running 2.1.0 against a server reporting "2.1"
            // (read as 2.1.0) gives no prompt.
            if (latest <= current)
            {
                if (!silent)
                    MessageBox.Show(
                        $"You are running the latest version ({current}).",
                        "MELLATRA Update",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                return;
            }

            Log.Information("Update available: {Current} → {Latest}", current, latest);

            var notesText = string.IsNullOrWhiteSpace(releaseNotes)
                ? string.Empty
                : $"\n\nWhat's new:\n{releaseNotes}";

            var result = MessageBox.Show(
                $"A new version of MELLATRA is available!\n\n" +
                $"Current:  {current}\n" +
                $"Latest:    {latest}" +
                $"{notesText}" +
                $"\n\nOpen the download page?",
                "MELLATRA Update Available",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);

            // Only absolute http or https links are opened; any other downloadUrl is dropped after
            // a Yes with no further notice.
            if (result == MessageBoxResult.Yes && IsWebUrl(downloadUrl))
                Process.Start(new ProcessStartInfo(downloadUrl) { UseShellExecute = true });
        }
        catch (Exception ex) when (silent)
        {
            // The when filter means this catch runs only for silent checks; otherwise the
            // exception goes on to the caller.
            Log.Warning(ex, "Auto-update check failed (silent)");
        }
    }

    private static bool IsWebUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
        (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    private static Version GetCurrentVersion()
    {
        // Without an assembly version, 1.0.0 is assumed; rebuilding the Version drops the revision
        // so it plays no part in the comparison.
        var v = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
        return new Version(v.Major, v.Minor, v.Build);
    }

    private static async Task<(Version? Latest, string? DownloadUrl, string? ReleaseNotes)> FetchLatestAsync(
        string? serverUrl, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(serverUrl))
            return (null, null, null);

        using var http = new HttpClient();
        http.DefaultRequestHeaders.Add("User-Agent", UserAgent);

        var url  = serverUrl.TrimEnd('/') + "/api/update/latest";
        var resp = await http.GetAsync(url, ct);

        // 404 means no version has been uploaded yet — not an error
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
            return (null, null, null);

        // Any other non-success status throws here and is logged by CheckAsync's catch when
        // silent.
        resp.EnsureSuccessStatusCode();

        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        var root = doc.RootElement;

        // A missing version or downloadUrl property makes GetProperty throw; only releaseNotes is
        // optional.
        var versionStr = root.GetProperty("version").GetString() ?? string.Empty;
        if (!Version.TryParse(versionStr, out var latest))
            return (null, null, null);   // can't parse — skip the prompt
        // Cut to Major.Minor.Build like the running version, so a revision alone is no update.
        latest = new Version(latest.Major, latest.Minor, Math.Max(latest.Build, 0));

        var downloadUrl  = root.GetProperty("downloadUrl").GetString();
        string? notes    = root.TryGetProperty("releaseNotes", out var n) ? n.GetString() : null;

        return (latest, downloadUrl, notes);
    }
}
