namespace MELLATRA.Tests.Helpers;

/// <summary>A fresh folder under the system temp folder, removed with everything in it.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("mellatra-test-").FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
}

/// <summary>
/// Tests that change process-wide state (BandwidthLimiter, OffPeakSchedule, Quartz's default
/// scheduler) run here, never beside other tests.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public class SharedStateCollection
{
    public const string Name = "Shared process state";
}
