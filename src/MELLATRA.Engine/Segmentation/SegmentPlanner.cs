/*
 * Divides a file into contiguous, inclusive byte ranges, each with its own temp file in a per-task
 * folder under the system temp path. When the server reports no range support or the size is
 * unknown, one segment covers the whole download.
 */
using MELLATRA.Core.Models;

namespace MELLATRA.Engine.Segmentation;

public static class SegmentPlanner
{
    private const long MinSegmentSize = 1 * 1024 * 1024; // Hard limit: Never split files < 1MB

    public static List<DownloadSegment> Plan(Guid taskId, long fileSize, bool supportsRanges, int maxSegments = 8)
    {
        string tempDir = Path.Combine(Path.GetTempPath(), "MELLATRA", taskId.ToString());
        Directory.CreateDirectory(tempDir);

        if (!supportsRanges || fileSize <= 0)
        {
            return SingleSegment(taskId, fileSize, tempDir);
        }

        // At most one segment per MinSegmentSize, capped at maxSegments
        int segments = Math.Max(1, Math.Min(maxSegments, (int)(fileSize / MinSegmentSize)));
        // Example: fileSize 3,000,001 gives 3,000,001 / 1,048,576 = 2 segments of 1,500,000 bytes;
        // a file under 1 MB still gets one segment through Math.Max.
        long segmentSize = fileSize / segments;

        var result = new List<DownloadSegment>(segments);

        for (int i = 0; i < segments; i++)
        {
            long start = i * segmentSize;
            // The last segment ends at fileSize - 1, absorbing the division remainder: above,
            // segment 1 spans 1,500,000 to 3,000,000, one byte longer.
            long end = (i == segments - 1) ? fileSize - 1 : start + segmentSize - 1;

            result.Add(new DownloadSegment
            {
                Index = i,
                Start = start,
                End = end,
                Downloaded = 0,
                TempFilePath = Path.Combine(tempDir, $"seg_{i:D4}.tmp")
            });
        }

        return result;
    }

    private static List<DownloadSegment> SingleSegment(Guid taskId, long fileSize, string tempDir)
    {
        return
        [
            new DownloadSegment
            {
                Index = 0,
                Start = 0,
                End = fileSize > 0 ? fileSize - 1 : 0,
                Downloaded = 0,
                TempFilePath = Path.Combine(tempDir, "seg_0000.tmp")
            }
        ];
    }
}
