using System.IO;
using MELLATRA.Core.Enums;

namespace MELLATRA.UI.Services;

public static class CategoryHelper
{
    private static readonly HashSet<string> _docs  = [".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".txt", ".csv", ".epub"];
    private static readonly HashSet<string> _music = [".mp3", ".flac", ".wav", ".aac", ".ogg", ".m4a", ".wma"];
    private static readonly HashSet<string> _video = [".mp4", ".mkv", ".avi", ".mov", ".wmv", ".flv", ".webm", ".m4v", ".ts"];
    /// <summary>
    /// Archives such as .zip and .7z are grouped with installers under Programs.
    /// </summary>
    private static readonly HashSet<string> _progs = [".exe", ".msi", ".dmg", ".pkg", ".zip", ".rar", ".7z", ".tar", ".gz"];

    /// <summary>
    /// The extension is lower-cased and includes the dot, so "Movie.MKV" gives ".mkv" and Video; a
    /// name without an extension gives General.
    /// </summary>
    public static DownloadCategory FromFileName(string fileName)
    {
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        if (_docs.Contains(ext))  return DownloadCategory.Documents;
        if (_music.Contains(ext)) return DownloadCategory.Music;
        if (_video.Contains(ext)) return DownloadCategory.Video;
        if (_progs.Contains(ext)) return DownloadCategory.Programs;
        return DownloadCategory.General;
    }
}
