using Microsoft.Data.Sqlite;
using ProductivityTimesheetApp.Models;
using ProductivityTimesheetApp.Services;
namespace ProductivityTimesheetApp.Data;

public interface ITimesheetRepository
{
    /// <summary>
    /// Raised after a single slot is saved.
    /// </summary>
    event Action<TimesheetSlot>? SlotSaved;
    string DatabasePath { get; }

    Task InitializeAsync();
    Task<IReadOnlyList<TimesheetSlot>> GetDayAsync(DateTime date);
    Task<IReadOnlyList<(string ActivityName, int UsageCount)>> GetActivitySuggestionsAsync();
    Task SaveSlotAsync(TimesheetSlot slot);
    Task SaveDayAsync(IEnumerable<TimesheetSlot> slots);
    Task SaveDragAsync(
        IEnumerable<TimesheetSlot> slots,
        IReadOnlyList<TimesheetTodoScheduleChange> todoScheduleChanges);
}
