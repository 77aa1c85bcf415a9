using System.Runtime.CompilerServices;
using ProductivityTimesheetApp.Infrastructure;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProductivityTimesheetApp.Tests;

/// <summary>
/// Points the program's data folder at a fresh temporary folder before any test reads it.
/// </summary>
internal static class TestEnvironment
{
    [ModuleInitializer]
    internal static void Initialize()
    {
        var directory = Path.Combine(Path.GetTempPath(), "pt-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        Environment.SetEnvironmentVariable(DemoMode.DataDirectoryEnvironmentVariable, directory);
        DemoMode.Initialize([]);
    }

    /// <summary>
    /// A database file of its own for one test.
    /// </summary>
    public static string NewDatabasePath() => Path.Combine(DemoMode.DataDirectory, Guid.NewGuid().ToString("N") + ".sqlite");

    /// <summary>
    /// Writes settings.json into the data folder, or removes it when json is null.
    /// </summary>
    public static void WriteSettings(string? json)
    {
        var path = Path.Combine(DemoMode.DataDirectory, "settings.json");
        if (json is null)
            File.Delete(path);
        else
            File.WriteAllText(path, json);
    }
}
