using System.Runtime.CompilerServices;
using Xunit;

// The tests share one temporary profile and the process environment, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OneClickWork.Tests;

/// <summary>
/// Points the user's profile (roaming and local app data, the desktop) at a temporary folder for
/// the whole run, and puts the repository's stubs/ first on PATH.
/// </summary>
internal static class TestEnvironment
{
    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "OneClickWork.Tests." + Guid.NewGuid().ToString("N"));

    public static string Desktop => Path.Combine(Root, "home", "Desktop");

    public static string AppData => Path.Combine(Root, "config", "OneClickWork");

    [ModuleInitializer]
    internal static void Initialize()
    {
        // .NET on Linux reports a special folder only when it exists.
        Directory.CreateDirectory(Desktop);
        Directory.CreateDirectory(AppData);
        Directory.CreateDirectory(Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("HOME", Path.Combine(Root, "home"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));

        var repository = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(repository.FullName, "stubs")))
        {
            repository = repository.Parent!;
        }

        Environment.SetEnvironmentVariable(
            "PATH",
            Path.Combine(repository.FullName, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Root, true);
    }

    /// <summary>
    /// A fresh empty folder under the temporary root.
    /// </summary>
    public static string NewFolder(string name)
    {
        var path = Path.Combine(Root, Guid.NewGuid().ToString("N"), name);
        Directory.CreateDirectory(path);
        return path;
    }
}
