using System.Runtime.CompilerServices;

namespace MELLATRA.Tests.Helpers;

internal static class TestEnvironment
{
    /// <summary>
    /// The app keeps its databases and settings in the user's application-data folder; the tests
    /// point that folder at a fresh temp folder, so they never touch a real user's files.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTempApplicationData() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",
            Directory.CreateTempSubdirectory("mellatra-appdata-").FullName);
}
