using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TalkExplorer.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// Runs before any test: the app data (settings, agreements, caches) goes to a fresh temp folder,
    /// never to the real one.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTempAppData()
    {
        var dir = Path.Combine(Path.GetTempPath(), "talkexplorer-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
    }

    public static string AppFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalkExplorer");
}
