/*
 * Contract for loading and saving daily focus days by date or date range, listing their Big3
 * items, and counting completed versus total Big3 items in a range.
 */
using ProductivityTimesheetApp.Models;

namespace ProductivityTimesheetApp.Data;

public interface IDailyFocusRepository
{
    Task InitializeAsync();

    Task<DailyFocusDay> GetDayAsync(DateTime date);

    Task<IReadOnlyList<DailyFocusDay>> GetRangeAsync(DateTime startDate, DateTime endDate);

    Task<(int Completed, int Total)> GetBig3SummaryAsync(DateTime startDate, DateTime endDate);

    Task<IReadOnlyList<DailyFocusBig3Item>> GetBig3ItemsAsync(DateTime startDate, DateTime endDate);

    Task SaveDayAsync(DailyFocusDay day);
}
