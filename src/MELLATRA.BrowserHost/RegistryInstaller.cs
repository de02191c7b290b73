/*
 * Registers this executable as a native messaging host for three browsers under the current user's
 * registry hive, and removes those registrations. Install writes two JSON manifests beside the
 * executable, then sets each browser key's default value to a manifest path. Uninstall deletes
 * only the three keys and leaves the manifest files on disk.
 */
using Microsoft.Win32;
using System.Text.Json;

namespace MELLATRA.BrowserHost;

/// <summary>
/// Registers/unregisters the NativeMessagingHosts registry keys for Chrome/Edge/Firefox.
/// </summary>
public static class RegistryInstaller
{
    private const string HostName = "com.mellatra.host";
    /// <summary>
    /// Chrome and Edge share the allowed_origins manifest format, so both keys point at the same
    /// file.
    /// </summary>
    private static readonly string[] ChromeEdgePaths =
    [
        $@"Software\Google\Chrome\NativeMessagingHosts\{HostName}",
        $@"Software\Microsoft\Edge\NativeMessagingHosts\{HostName}",
    ];
    private const string FirefoxPath = $@"Software\Mozilla\NativeMessagingHosts\{HostName}";

    /// <summary>
    /// Writes both manifest files first, then points the Chrome and Edge keys at the Chrome-format
    /// manifest and the Firefox key at the Firefox manifest beside it.
    /// </summary>
    public static void Install(string hostExePath)
    {
        var manifestPath = WriteManifest(hostExePath);

        foreach (var path in ChromeEdgePaths)
            SetKey(path, manifestPath);
        // ChangeExtension replaces the final .json: dir\com.mellatra.host.json becomes
        // dir\com.mellatra.host.firefox.json, the same name WriteManifest uses for ffPath.
        SetKey(FirefoxPath, Path.ChangeExtension(manifestPath, ".firefox.json"));
    }

    public static void Uninstall()
    {
        foreach (var path in ChromeEdgePaths)
            Registry.CurrentUser.DeleteSubKey(path, throwOnMissingSubKey: false);
        Registry.CurrentUser.DeleteSubKey(FirefoxPath, throwOnMissingSubKey: false);
    }

    private static void SetKey(string regPath, string manifestPath)
    {
        // CreateSubKey opens the key if it already exists, so reinstalling overwrites the previous
        // manifest path.
        using var key = Registry.CurrentUser.CreateSubKey(regPath, writable: true)!;
        // A null name sets the key's default value, which is where the browser looks up the
        // manifest path.
        key.SetValue(null, manifestPath);
    }

    private static string WriteManifest(string hostExePath)
    {
        // Both manifests are written next to the executable, so moving the executable needs
        // another install.
        var dir = Path.GetDirectoryName(hostExePath)!;
        var chromePath = Path.Combine(dir, $"{HostName}.json");
        var chromeJson = JsonSerializer.Serialize(new
        {
            name = HostName,
            description = "MELLATRA Internet Download Manager — browser integration host",
            path = hostExePath,
            type = "stdio",
            allowed_origins = new[]
            {
                "chrome-extension://MELLATRA_EXTENSION_ID_PLACEHOLDER/",
                "chrome-extension://MELLATRA_EDGE_EXTENSION_ID_PLACEHOLDER/",
            }
        }, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(chromePath, chromeJson);

        var ffPath = Path.Combine(dir, $"{HostName}.firefox.json");
        var ffJson = JsonSerializer.Serialize(new
        {
            name = HostName,
            description = "MELLATRA Internet Download Manager — browser integration host",
            path = hostExePath,
            type = "stdio",
            allowed_extensions = new[] { "mellatra@mellatra.example" }
        }, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(ffPath, ffJson);

        // Only the Chrome-format path is returned; Install derives the Firefox path from it, so
        // the two file names must stay in step.
        return chromePath;
    }
}
