using System.Globalization;

namespace ProductivityTimesheetApp.Services;

public static class CalendarWeekService
{
    public static int GetWeek(DateTime date)
        => ISOWeek.GetWeekOfYear(date);

    public static string Format(DateTime date)
        => $"W{GetWeek(date)}";

    public static IReadOnlyList<string> GetMonthRowLabels(DateTime displayDate, DayOfWeek firstDayOfWeek = DayOfWeek.Monday)
    {
        var monthStart = new DateTime(displayDate.Year, displayDate.Month, 1);
        // Days between the 1st and the start of its week; e.g. a Wednesday 1st with Monday first
        // gives (7+3-1)%7 = 2, so the grid starts two days earlier.
        var offset = (7 + (int)monthStart.DayOfWeek - (int)firstDayOfWeek) % 7;
        var firstVisibleDay = monthStart.AddDays(-offset);

        // Six rows always cover any month, since 31 days plus up to 6 leading days fit in 42. Each
        // row is labelled by its fourth day, whose ISO week holds at least four of the row's days.
        return Enumerable.Range(0, 6)
            .Select(row => Format(firstVisibleDay.AddDays(row * 7 + 3)))
            .ToArray();
    }

    /// <summary>
    /// Monday-first grid only, matching ISO weeks so each row's week number applies to all seven
    /// days.
    /// </summary>
    public static IReadOnlyList<CalendarMonthRow> GetMonthRows(DateTime displayDate)
    {
        var monthStart = new DateTime(displayDate.Year, displayDate.Month, 1);
        var offset = (7 + (int)monthStart.DayOfWeek - (int)DayOfWeek.Monday) % 7;
        var firstVisibleDay = monthStart.AddDays(-offset);

        return Enumerable.Range(0, 6)
            .Select(row => firstVisibleDay.AddDays(row * 7))
            .Select(start => new CalendarMonthRow(
                start,
                GetWeek(start),
                Enumerable.Range(0, 7)
                    .Select(day => start.AddDays(day))
                    .ToArray()))
            .ToArray();
    }
}

public sealed record CalendarMonthRow(DateTime StartDate, int WeekNumber, IReadOnlyList<DateTime> Days);
