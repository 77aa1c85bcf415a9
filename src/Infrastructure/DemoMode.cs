/*
 * Chooses the data folder and switches demo-only behaviour on IsActive. DataDirectory starts as
 * the production folder under LocalApplicationData. Initialize resolves it again from PT_DATA_DIR,
 * using IsActive to pick the default folder name. While IsActive, Today and CurrentSlotTime return
 * fixed values, EnsureNoExternalAccess logs and throws, and LogOfflineEvent appends to a file in
 * DataDirectory. ResetData deletes a fixed list of files after checking the folder name.
 */
using System.IO;

namespace ProductivityTimesheetApp.Infrastructure;

public static class DemoMode
{
    /// <summary>
    /// A non-blank value must be an absolute path, and it replaces the default folder entirely.
    /// </summary>
    public const string DataDirectoryEnvironmentVariable = "PT_DATA_DIR";
    private const string ProductionDirectoryName = "ProductivityTimesheetApp";
    private const string DemoDirectoryName = "ProductivityTimesheetApp-Demo-3.4.1";

    public static bool IsActive { get; private set; }

    public static bool ResetRequested { get; private set; }
    public static DateTime Today => IsActive ? new DateTime(2026, 10, 14) : DateTime.Today;
    /// <summary>
    /// In demo mode the time is 14:15 on the fixed day, which is 855 minutes and already falls on a
    /// quarter-hour boundary (855 / 15 = 57).
    /// </summary>
    public static DateTime CurrentSlotTime => IsActive ? Today.AddHours(14).AddMinutes(15) : DateTime.Now;
    public static bool IsDataDirectoryOverridden { get; private set; }
    /// <summary>
    /// The initializer passes no override and isDemo false, so until Initialize runs this is the
    /// production folder.
    /// </summary>
    public static string DataDirectory { get; private set; } = ResolveDataDirectory(null, false);

    /// <summary>
    /// IsActive is read here, so it must already hold its final value for the demo default folder
    /// to be chosen. A relative PT_DATA_DIR makes ResolveDataDirectory throw.
    /// </summary>
    public static void Initialize(string[] args)
    {
        IsDataDirectoryOverridden = !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(DataDirectoryEnvironmentVariable));
        DataDirectory = ResolveDataDirectory(Environment.GetEnvironmentVariable(DataDirectoryEnvironmentVariable), IsActive);
    }

    /// <summary>
    /// Throws unless demo mode is active and PT_DATA_DIR is set. It also throws if the resolved
    /// folder equals the production path, compared as full paths ignoring case.
    /// </summary>
    public static void EnsureSafeDemoProfileTarget()
    {
        if (!IsActive || !IsDataDirectoryOverridden)
            throw new InvalidOperationException("Demo profile creation requires an explicit " + DataDirectoryEnvironmentVariable + ".");

        var productionDirectory = Path.GetFullPath(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            ProductionDirectoryName));
        if (string.Equals(DataDirectory, productionDirectory, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(DataDirectoryEnvironmentVariable + " must not point to the production profile.");
    }

    /// <summary>
    /// Outside demo mode this returns without effect. In demo mode it writes a log line and then
    /// always throws.
    /// </summary>
    public static void EnsureNoExternalAccess()
    {
        if (!IsActive)
            return;
        LogOfflineEvent("Blocked an external service request.");
        throw new InvalidOperationException("External account and email actions are disabled in demo mode.");
    }

    /// <summary>
    /// The folder is created first so the append has a target. Each line is prefixed with a UTC
    /// round-trip ("O") timestamp, and any I/O exception is swallowed.
    /// </summary>
    public static void LogOfflineEvent(string message)
    {
        if (!IsActive)
            return;
        try
        {
            Directory.CreateDirectory(DataDirectory);
            File.AppendAllText(
                Path.Combine(DataDirectory, "demo-network.log"),
                DateTimeOffset.UtcNow.ToString("O") + " " + message + Environment.NewLine);
        }
        catch
        {
            // Logging is best-effort.
        }
    }

    /// <summary>
    /// Needs both IsActive and ResetRequested. Deletion only proceeds when the final path segment
    /// equals the demo folder name, so an override ending in any other name, or in a trailing
    /// separator, throws. Missing files are skipped. The folder itself and demo-network.log are
    /// kept.
    /// </summary>
    public static void ResetData()
    {
        if (!IsActive || !ResetRequested)
            return;
        var directory = DataDirectory;
        if (Path.GetFileName(directory) != DemoDirectoryName)
            throw new InvalidOperationException("Demo reset path is invalid.");
        foreach (var name in new[] { "timesheet.sqlite", "timesheet.sqlite-wal", "timesheet.sqlite-shm", "settings.json", "demo-seeded.txt" })
        {
            var path = Path.Combine(directory, name);
            if (File.Exists(path))
                File.Delete(path);
        }
    }

    /// <summary>
    /// A null or whitespace override falls back to LocalApplicationData plus the production or demo
    /// folder name. GetFullPath collapses relative segments, so C:\Data\..\Demo becomes C:\Demo.
    /// </summary>
    internal static string ResolveDataDirectory(string? overrideDirectory, bool isDemo)
    {
        if (!string.IsNullOrWhiteSpace(overrideDirectory))
        {
            if (!Path.IsPathFullyQualified(overrideDirectory))
                throw new InvalidOperationException(DataDirectoryEnvironmentVariable + " must be an absolute path.");
            return Path.GetFullPath(overrideDirectory.Trim());
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            isDemo ? DemoDirectoryName : ProductionDirectoryName);
    }
}
