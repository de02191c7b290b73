/*
 * Tests for download persistence, per-category save paths, extension-based categorization, and
 * applying settings at runtime. The repository test writes through one repository instance and
 * reads through a second, so records must outlive disposal of the first. The runtime test changes
 * the process-wide bandwidth limiter and off-peak schedule. It captures their values first and
 * restores them in finally.
 */
using MELLATRA.Core.Enums;
using MELLATRA.Core.Models;
using MELLATRA.Network.Bandwidth;
using MELLATRA.Network.OffPeak;
using MELLATRA.Tests.Helpers;
using MELLATRA.UI.Data;
using MELLATRA.UI.Services;

namespace MELLATRA.Tests.UI;

public class AppDataTests
{
    [Fact]
    public void HistoryRoundTripKeepsStatusSizeAndBytesNewestFirst()
    {
        var finished = new DownloadTask
        {
            Url = "http://127.0.0.1/a.iso", FileName = "a.iso", SavePath = "/tmp", FileSize = 5000,
            Status = DownloadStatus.Completed, Category = DownloadCategory.Programs, CreatedAt = DateTime.UtcNow.AddHours(-1),
        };
        // Its segments hold 1000 + 250 downloaded bytes, so the stored record should report 1250.
        var paused = new DownloadTask
        {
            Url = "http://127.0.0.1/b.mp4", FileName = "b.mp4", SavePath = "/tmp", FileSize = 9000,
            Status = DownloadStatus.Paused, Category = DownloadCategory.Video,
            Segments = [new DownloadSegment { End = 4499, Downloaded = 1000 }, new DownloadSegment { Start = 4500, End = 8999, Downloaded = 250 }],
        };
        using (var repo = new DownloadRepository())
        {
            repo.Upsert(finished);
            repo.Upsert(paused);
        }

        // A fresh instance proves the records were persisted rather than only held in memory.
        using (var reopened = new DownloadRepository())
        {
            // Filtering by this test's Ids keeps unrelated stored records from breaking the
            // comparison.
            List<DownloadRecord> mine = reopened.LoadAll().Where(r => r.Id == finished.Id || r.Id == paused.Id).ToList();
            // Paused comes first because finished was created an hour earlier. The completed
            // record reports its full FileSize, 5000, as bytes.
            Assert.Equal(
                [
                    new DownloadRecord(paused.Id, paused.Url, "b.mp4", "/tmp", 9000, DownloadStatus.Paused, DownloadCategory.Video, 1250),
                    new DownloadRecord(finished.Id, finished.Url, "a.iso", "/tmp", 5000, DownloadStatus.Completed, DownloadCategory.Programs, 5000),
                ],
                mine);

            reopened.Delete(paused.Id);
            Assert.DoesNotContain(reopened.LoadAll(), r => r.Id == paused.Id);
            Assert.Contains(reopened.LoadAll(), r => r.Id == finished.Id);
        }
    }

    [Fact]
    public void SavePathPerCategoryFallsBackToTheDefault()
    {
        // The whitespace-only Music path counts as unset, and Documents has no entry, so both
        // resolve to DefaultSavePath.
        var settings = new AppSettings
        {
            DefaultSavePath = "/home/u/Downloads",
            CategoryPaths = { ["Video"] = "/home/u/Videos", ["Music"] = " " },
        };

        Assert.Equal("/home/u/Videos", settings.GetSavePath(DownloadCategory.Video));
        Assert.Equal("/home/u/Downloads", settings.GetSavePath(DownloadCategory.Music));
        Assert.Equal("/home/u/Downloads", settings.GetSavePath(DownloadCategory.Documents));
    }

    [Theory]
    [InlineData("Movie.MKV", DownloadCategory.Video)]
    [InlineData("report.Pdf", DownloadCategory.Documents)]
    [InlineData("song.mp3", DownloadCategory.Music)]
    [InlineData("backup.7Z", DownloadCategory.Programs)]
    [InlineData("README", DownloadCategory.General)]
    public void CategoryFollowsTheExtensionInAnyCase(string fileName, DownloadCategory expected) =>
        Assert.Equal(expected, CategoryHelper.FromFileName(fileName));
}

/// <summary>
/// Tests in this collection run one at a time, so they cannot race on the shared singletons.
/// </summary>
[Collection(SharedStateCollection.Name)]
public class RuntimeSettingsTests
{
    [Fact]
    public void ApplyPrefersMaxSpeedAndKeepsTheOldTimeWhenOneDoesNotParse()
    {
        OffPeakSchedule peak = OffPeakSchedule.Instance;
        long oldLimit = BandwidthLimiter.Instance.LimitBytesPerSecond;
        (bool enabled, TimeOnly start, TimeOnly end) = (peak.Enabled, peak.StartTime, peak.EndTime);
        try
        {
            // MaxSpeedKbps 0 lets BandwidthLimitKbps apply: 300 * 1024 = 307200 bytes per second.
            new AppSettings { MaxSpeedKbps = 0, BandwidthLimitKbps = 300, OffPeakStart = "23:30", OffPeakEnd = "06:15" }.ApplyRuntimeSettings();
            Assert.Equal(300 * 1024, BandwidthLimiter.Instance.LimitBytesPerSecond);
            Assert.Equal((new TimeOnly(23, 30), new TimeOnly(6, 15)), (peak.StartTime, peak.EndTime));

            // This call depends on the previous one. "late" does not parse, so the start stays
            // 23:30, while the end becomes 07:00. A nonzero MaxSpeedKbps of 500 wins over 300,
            // giving 512000 bytes per second.
            new AppSettings { MaxSpeedKbps = 500, BandwidthLimitKbps = 300, OffPeakEnabled = true, OffPeakStart = "late", OffPeakEnd = "07:00" }
                .ApplyRuntimeSettings();
            Assert.Equal(500 * 1024, BandwidthLimiter.Instance.LimitBytesPerSecond);
            Assert.True(peak.Enabled);
            Assert.Equal((new TimeOnly(23, 30), new TimeOnly(7, 0)), (peak.StartTime, peak.EndTime));
        }
        finally
        {
            // Restoring the limit and schedule keeps later tests independent of this one.
            BandwidthLimiter.Instance.LimitBytesPerSecond = oldLimit;
            (peak.Enabled, peak.StartTime, peak.EndTime) = (enabled, start, end);
        }
    }
}
