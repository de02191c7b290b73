/*
 * Finds the tool executables by checking three folders in order and returning the first match. The
 * folders are the executing assembly's folder, its tools subfolder, and MELLATRA\tools under the
 * roaming application data folder. It returns null when no folder has the file.
 */
namespace MELLATRA.MediaGrabber;

/// <summary>
/// Locates yt-dlp.exe and ffmpeg.exe from standard search paths.
/// </summary>
public static class ToolLocator
{
    /// <summary>
    /// Built once when the type is first used; "." stands in when the assembly folder cannot be
    /// determined.
    /// </summary>
    private static readonly string[] _searchRoots =
    [
        Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? ".",
        Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? ".", "tools"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MELLATRA", "tools"),
    ];

    public static string? FindYtDlp() => Find("yt-dlp.exe");
    public static string? FindFfmpeg() => Find("ffmpeg.exe");

    private static string? Find(string fileName)
    {
        foreach (var root in _searchRoots)
        {
            var path = Path.Combine(root, fileName);
            if (File.Exists(path))
                return path;
        }
        return null;
    }
}
