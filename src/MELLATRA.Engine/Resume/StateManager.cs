/*
 * Saves a download task's URL, name, destination, size, category, headers and per-segment ranges
 * and byte counts as indented JSON, and rebuilds a DownloadTask from that JSON so each segment can
 * continue from its recorded Downloaded count. Saving builds a private snapshot type rather than
 * serializing the task itself, so only these fields reach disk. Delete removes both the state file
 * and the per-task temp folder, the same path SegmentPlanner creates for segment files.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using MELLATRA.Core.Enums;
using MELLATRA.Core.Models;

namespace MELLATRA.Engine.Resume;

/// <summary>
/// Persists in-progress download state as a JSON file at the task's state file path,
/// so a download can later be resumed from the byte offset of each segment.
/// </summary>
public static class StateManager
{
    private static readonly JsonSerializerOptions _options = new()
    {
        WriteIndented = true
    };

    public static async Task SaveAsync(DownloadTask task)
    {
        // The state file's folder is created on every save; CreateDirectory does nothing when it
        // already exists.
        string dir = Path.GetDirectoryName(task.StateFilePath)!;
        Directory.CreateDirectory(dir);

        // Category is stored as its int value and cast back to DownloadCategory in LoadAsync.
        var state = new DownloadState
        {
            TaskId = task.Id,
            Url = task.Url,
            FileName = task.FileName,
            SavePath = task.SavePath,
            FileSize = task.FileSize,
            Category = (int)task.Category,
            Headers = task.Headers,
            Segments = [.. task.Segments.Select(s => new SegmentState
            {
                Index = s.Index,
                Start = s.Start,
                End = s.End,
                Downloaded = s.Downloaded,
                TempFilePath = s.TempFilePath
            })]
        };

        // FileMode.Create truncates an existing file, so each save fully replaces the previous
        // snapshot instead of appending to it.
        await using var stream = File.Open(task.StateFilePath, FileMode.Create);
        await JsonSerializer.SerializeAsync(stream, state, _options);
    }

    public static async Task<DownloadTask?> LoadAsync(string stateFilePath)
    {
        if (!File.Exists(stateFilePath))
        {
            return null;
        }

        await using var stream = File.OpenRead(stateFilePath);
        // Reading uses default options, which works because WriteIndented only affects output; a
        // file holding the JSON literal null yields null here.
        DownloadState? state = await JsonSerializer.DeserializeAsync<DownloadState>(stream);

        if (state is null)
        {
            return null;
        }

        // Status and CompletedAt are not part of the saved state, so a loaded task has their
        // default values.
        return new DownloadTask
        {
            Id = state.TaskId,
            Url = state.Url,
            FileName = state.FileName,
            SavePath = state.SavePath,
            FileSize = state.FileSize,
            Category = (DownloadCategory)state.Category,
            Headers = state.Headers ?? [],
            Segments =
            [
                .. state.Segments.Select(s => new DownloadSegment
                {
                    Index = s.Index,
                    Start = s.Start,
                    End = s.End,
                    Downloaded = s.Downloaded,
                    TempFilePath = s.TempFilePath
                })
            ]
        };
    }

    public static void Delete(DownloadTask task)
    {
        if (File.Exists(task.StateFilePath))
        {
            File.Delete(task.StateFilePath);
        }

        // Matches the temp path SegmentPlanner builds, so the recursive delete removes every
        // seg_NNNN.tmp file of the task at once.
        string tempDir = Path.Combine(Path.GetTempPath(), "MELLATRA", task.Id.ToString());
        if (Directory.Exists(tempDir))
        {
            Directory.Delete(tempDir, recursive: true);
        }
    }

    private class DownloadState
    {
        public Guid TaskId { get; set; }
        public string Url { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public string SavePath { get; set; } = string.Empty;
        public long FileSize { get; set; }
        public int Category { get; set; }
        public Dictionary<string, string>? Headers { get; set; }
        public List<SegmentState> Segments { get; set; } = [];
    }

    private class SegmentState
    {
        public int Index { get; set; }
        public long Start { get; set; }
        public long End { get; set; }
        public long Downloaded { get; set; }
        public string TempFilePath { get; set; } = string.Empty;
    }
}
