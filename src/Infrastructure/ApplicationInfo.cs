using System.Reflection;

namespace ProductivityTimesheetApp.Infrastructure;

public static class ApplicationInfo
{
    /// <summary>
    /// The program's assembly version, e.g. "v1.0.0".
    /// </summary>
    public static string DisplayVersion { get; } =
        "v" + (typeof(ApplicationInfo).Assembly.GetName().Version ?? new Version(1, 0, 0)).ToString(3);
}
