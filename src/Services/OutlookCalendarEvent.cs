namespace ProductivityTimesheetApp.Services;

/// <summary>
/// A calendar event with its start and end in local time.
/// </summary>
public sealed record OutlookCalendarEvent(string Id, string Subject, DateTime Start, DateTime End, bool IsAllDay);
