using ProductivityTimesheetApp.Models;

namespace ProductivityTimesheetApp.Services;

/// <summary>
/// The newest release the update feed names.
/// </summary>
public sealed record UpdateInfo(string LatestVersion, DateTimeOffset? ReleasedAt, string? ReleaseNotes, Uri DownloadUri);

/// <summary>
/// Skipped is separate from UpToDate, so a skipped update is not reported as current.
/// </summary>
public enum UpdateCheckStatus
{
    Available,
    UpToDate,
    Skipped,
    Failed
}
