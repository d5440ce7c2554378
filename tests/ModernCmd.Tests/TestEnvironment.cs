using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ModernCmd.Tests;

/// <summary>
/// Points ApplicationData (XDG_CONFIG_HOME under Mono) at a fresh temporary folder before any
/// test touches StoragePaths, so tests never write to the real profile.
/// </summary>
internal static class TestEnvironment
{
    [ModuleInitializer]
    internal static void Initialize()
    {
        string root = Path.Combine(Path.GetTempPath(), "moderncmd-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(root, true);
        string stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "stubs"));
        Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    /// <summary>Deletes every settings and history file so each test starts from nothing.</summary>
    public static void ResetStorage()
    {
        if (Directory.Exists(StoragePaths.DirectoryPath))
        {
            Directory.Delete(StoragePaths.DirectoryPath, true);
        }
    }
}
