/*
 * Groups one timesheet slot with its planned and actual activity text.
 */
namespace ProductivityTimesheetApp.Services;

using ProductivityTimesheetApp.Models;

public sealed record TimesheetSlotSnapshot(TimesheetSlot Slot, string PlannedActivity, string ActualActivity, string OutlookEventId, string PlannedActivitySource);
