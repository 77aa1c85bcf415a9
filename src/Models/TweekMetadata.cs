/*
 * Immutable records for calendar, list, color and task data under Tweek names; TweekTask adds many
 * nullable fields, including the recurrence details Frequency, Recurrence, DtStart,
 * RecurringTodoId and IsBase.
 */
using System;

namespace ProductivityTimesheetApp.Models;

public sealed record TweekCalendar(string Id, string Name);
public sealed record TweekListInfo(string Id, string Name);
public sealed record TweekColor(string Id, string BackgroundColor, string TextColor);
public sealed record TweekTask(string Id, string CalendarId, string Text, bool Done,
    DateTime? Date, string? ListId, string? Note, string? ColorId,
    int? Frequency, string? Recurrence, string? DtStart, bool? IsVirtual,
    string? RecurringTodoId, bool? IsBase, bool? IsBaseDeleted, bool IsRecurring);
