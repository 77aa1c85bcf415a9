using ProductivityTimesheetApp.Models;

namespace ProductivityTimesheetApp.Services;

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
