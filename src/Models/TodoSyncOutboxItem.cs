namespace ProductivityTimesheetApp.Models;

/// <summary>
/// One queued Tweek write for a to-do; EntityId is the to-do's Id.
/// </summary>
public sealed record TodoSyncOutboxItem(long Id, long EntityId, string? TweekTaskId, string Operation, int RetryCount);
