namespace ProductivityTimesheetApp.Services;

/// <summary>
/// Value type, so copies are independent; nothing enforces start before end.
/// </summary>
public readonly record struct GoalPeriod(DateTime StartDate, DateTime EndDate);
