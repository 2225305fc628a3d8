using System.Runtime.CompilerServices;

namespace DOCXCompare.Tests;

/// <summary>
/// Points the app's per-user folder (LocalApplicationData, which follows XDG_DATA_HOME on Linux)
/// at a fresh temporary folder before any test runs, so no test touches the real one.
/// </summary>
internal static class TestEnvironment
{
    [ModuleInitializer]
    internal static void PointPerUserFolderAtTemp()
    {
        var dir = Path.Combine(Path.GetTempPath(), "docxcompare-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
    }

    /// <summary>A new empty folder for one test's files.</summary>
    internal static string NewFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "docxcompare-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}

/// <summary>Tests that write the installation record or the licence file run one at a time.</summary>
[CollectionDefinition("Per-user files", DisableParallelization = true)]
public sealed class PerUserFilesCollection;
