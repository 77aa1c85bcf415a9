using System.Reflection;

namespace ProductivityTimesheetApp.Infrastructure;

public static class ApplicationInfo
{
    /// <summary>
    /// The program's assembly version.
    /// </summary>
    public static Version Version { get; } = typeof(ApplicationInfo).Assembly.GetName().Version ?? new Version(1, 0, 0);

    /// <summary>
    /// The version as shown to the user, e.g. "v1.0.0".
    /// </summary>
    public static string DisplayVersion { get; } = "v" + Version.ToString(3);

    /// <summary>
    /// A build-time AssemblyMetadata value, trimmed; empty when the build set none.
    /// </summary>
    public static string GetMetadata(string key) =>
        typeof(ApplicationInfo).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => string.Equals(attribute.Key, key, StringComparison.Ordinal))
            ?.Value
            ?.Trim()
        ?? string.Empty;
}
