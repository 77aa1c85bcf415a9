namespace ProductivityTimesheetApp.Services;

/// <summary>
/// Value type, so copies are independent; nothing enforces start before end.
/// </summary>
public readonly record struct GoalPeriod(DateTime StartDate, DateTime EndDate);

/// <summary>
/// The period of each goal horizon that contains a date; every period starts and ends on whole
/// days and the end is the last day included.
/// </summary>
public static class GoalPeriodService
{
    /// <summary>
    /// Monday to Sunday.
    /// </summary>
    public static GoalPeriod GetWeeklyPeriod(DateTime date)
    {
        var start = date.Date.AddDays(-((7 + (int)date.DayOfWeek - (int)DayOfWeek.Monday) % 7));
        return new GoalPeriod(start, start.AddDays(6));
    }

    public static GoalPeriod GetMonthlyPeriod(DateTime date) => Months(new DateTime(date.Year, date.Month, 1), 1);

    public static GoalPeriod GetQuarterlyPeriod(DateTime date) => Months(new DateTime(date.Year, (date.Month - 1) / 3 * 3 + 1, 1), 3);

    public static GoalPeriod GetCalendarYearPeriod(int year) => Months(new DateTime(year, 1, 1), 12);

    /// <summary>
    /// The multi-year periods run from January 1 of the given date's year.
    /// </summary>
    public static GoalPeriod GetThreeYearPeriod(DateTime start) => Months(new DateTime(start.Year, 1, 1), 36);

    public static GoalPeriod GetFiveYearPeriod(DateTime start) => Months(new DateTime(start.Year, 1, 1), 60);

    public static GoalPeriod GetTenYearPeriod(DateTime start) => Months(new DateTime(start.Year, 1, 1), 120);

    /// <summary>
    /// From the birthday in the year the age is reached to the day before the next one. A
    /// 29 February birthday falls on 28 February in other years.
    /// </summary>
    public static GoalPeriod GetAgeYearPeriod(DateTime birthday, int age) =>
        new(birthday.Date.AddYears(age), birthday.Date.AddYears(age + 1).AddDays(-1));

    private static GoalPeriod Months(DateTime start, int months) => new(start, start.AddMonths(months).AddDays(-1));
}
