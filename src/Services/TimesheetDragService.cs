/*
 * Applies drag-and-drop edits to timesheet slots and returns what is needed to undo them.
 * Move/swap and fill snapshot each affected slot's four fields first, then rewrite the dragged
 * column's text, and Restore writes those snapshots back. Planned-column edits also detach slots
 * from Outlook by marking them manual, which is why snapshots keep the event id and source.
 * GetMoveBlockReason reports why a planned drag is refused, but the apply methods don't call it
 * themselves.
 */
using ProductivityTimesheetApp.Models;

namespace ProductivityTimesheetApp.Services;

public sealed record TimesheetTodoScheduleChange(
    long TodoId,
    DateTime? ScheduledDate,
    TimeSpan? ScheduledTime,
    string? ScheduledTitle);

public sealed record TimesheetDragResult(
    IReadOnlyList<TimesheetSlotSnapshot> Before,
    IReadOnlyList<TimesheetSlot> ChangedSlots);

public static class TimesheetDragService
{
    public const string ManualSource = "Manual";
    public const string OutlookSource = "Outlook";
    public const string RecurringSource = "Recurring";

    /// <summary>
    /// Either a non-blank event id or an Outlook source tag is enough, so clearing only one of them
    /// still leaves the slot blocked.
    /// </summary>
    public static bool IsOutlookManaged(TimesheetSlot slot)
        => !string.IsNullOrWhiteSpace(slot.OutlookEventId) ||
           string.Equals(slot.PlannedActivitySource, OutlookSource, StringComparison.Ordinal);

    public static string? GetMoveBlockReason(TimesheetSlot slot, TimesheetDragColumn column)
    {
        // Actual-column drags are never blocked; null means the move is allowed.
        if (column != TimesheetDragColumn.Planned) return null;
        if (IsOutlookManaged(slot)) return "Outlook events can only be moved in Outlook.";
        if (string.Equals(slot.PlannedActivitySource, RecurringSource, StringComparison.Ordinal))
            return "Recurring entries can't be moved here.";
        return null;
    }

    public static TimesheetDragResult ApplyMoveOrSwap(
        TimesheetSlot source,
        TimesheetSlot target,
        TimesheetDragColumn column)
    {
        // Snapshots are taken before any write so Restore can also bring back the event id and
        // source that MarkManual overwrites.
        var before = new[] { Capture(source), Capture(target) };
        string sourceText = GetText(source, column);
        string targetText = GetText(target, column);
        SetText(source, column, targetText);
        SetText(target, column, sourceText);
        // Only planned edits lose their Outlook link. If source and target are the same slot, the
        // text stays the same but the slot is still marked manual.
        if (column == TimesheetDragColumn.Planned)
        {
            MarkManual(source);
            MarkManual(target);
        }
        return new(before, [source, target]);
    }

    public static TimesheetDragResult ApplyFill(
        TimesheetSlot source,
        IEnumerable<TimesheetSlot> targets,
        TimesheetDragColumn column)
    {
        // Dropping the source keeps it out of the undo list, and Distinct stops a repeated slot
        // being snapshotted twice; targets [A, S, A] with source S give [A].
        var changed = targets.Where(slot => slot != source).Distinct().ToList();
        var before = changed.Select(Capture).ToList();
        string value = GetText(source, column);
        foreach (var slot in changed)
        {
            SetText(slot, column, value);
            if (column == TimesheetDragColumn.Planned) MarkManual(slot);
        }
        return new(before, changed);
    }

    public static void Restore(IEnumerable<TimesheetSlotSnapshot> snapshots)
    {
        foreach (var item in snapshots)
        {
            item.Slot.PlannedActivity = item.PlannedActivity;
            item.Slot.ActualActivity = item.ActualActivity;
            item.Slot.OutlookEventId = item.OutlookEventId;
            item.Slot.PlannedActivitySource = item.PlannedActivitySource;
        }
    }

    public static TimesheetTodoScheduleChange MoveTodo(TodoItem todo, TimesheetSlot target)
        => new(todo.Id, target.Date, target.StartTime, todo.Title);

    public static TimesheetTodoScheduleChange RestoreTodo(TodoItem todo)
        => new(todo.Id, todo.ScheduledDate, todo.ScheduledTime, todo.ScheduledTitle);

    public static string GetText(TimesheetSlot slot, TimesheetDragColumn column)
        => column == TimesheetDragColumn.Planned ? slot.PlannedActivity : slot.ActualActivity;

    private static void SetText(TimesheetSlot slot, TimesheetDragColumn column, string value)
    {
        if (column == TimesheetDragColumn.Planned) slot.PlannedActivity = value;
        else slot.ActualActivity = value;
    }

    private static TimesheetSlotSnapshot Capture(TimesheetSlot slot)
        => new(
            slot,
            slot.PlannedActivity,
            slot.ActualActivity,
            slot.OutlookEventId,
            slot.PlannedActivitySource);

    private static void MarkManual(TimesheetSlot slot)
    {
        // An empty id makes IsOutlookManaged's whitespace check treat the slot as unlinked.
        slot.OutlookEventId = string.Empty;
        slot.PlannedActivitySource = ManualSource;
    }
}
