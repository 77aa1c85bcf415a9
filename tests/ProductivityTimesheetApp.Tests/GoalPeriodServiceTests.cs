/*
 * Checks the date arithmetic behind goal periods, week-row labels and range text by passing fixed
 * dates to the static helpers of GoalPeriodService, CalendarWeekService and DateFormats and
 * comparing what they return with expected values. AssertPeriod parses both expected bounds as
 * midnight and compares them exactly with StartDate and EndDate, so a period whose end carried a
 * time of day would not match.
 */
using ProductivityTimesheetApp.Infrastructure;
using ProductivityTimesheetApp.Services;

namespace ProductivityTimesheetApp.Tests;

public class GoalPeriodServiceTests
{
    private static void AssertPeriod(GoalPeriod period, string start, string end)
    {
        Assert.Equal(DateTime.Parse(start), period.StartDate);
        Assert.Equal(DateTime.Parse(end), period.EndDate);
    }

    [Fact]
    public void EachHorizonGivesThePeriodThatHoldsTheDate()
    {
        // The time of day on the input is dropped: the Wednesday afternoon still maps to the
        // Monday-to-Sunday week that holds it.
        var wednesday = new DateTime(2025, 3, 5, 14, 30, 0);
        AssertPeriod(GoalPeriodService.GetWeeklyPeriod(wednesday), "2025-03-03", "2025-03-09");
        // A Sunday belongs to the week that began six days before it, not to the next one.
        AssertPeriod(GoalPeriodService.GetWeeklyPeriod(new DateTime(2025, 3, 9)), "2025-03-03", "2025-03-09");
        // A week that crosses a year boundary is returned whole, starting in the earlier year.
        AssertPeriod(GoalPeriodService.GetWeeklyPeriod(new DateTime(2026, 1, 1)), "2025-12-29", "2026-01-04");
        // In a leap year February ends on the 29th.
        AssertPeriod(GoalPeriodService.GetMonthlyPeriod(new DateTime(2024, 2, 10)), "2024-02-01", "2024-02-29");
        AssertPeriod(GoalPeriodService.GetQuarterlyPeriod(new DateTime(2025, 8, 20)), "2025-07-01", "2025-09-30");
        AssertPeriod(GoalPeriodService.GetCalendarYearPeriod(2025), "2025-01-01", "2025-12-31");
        // Multi-year periods count the start year itself, so three years from the first of January
        // end on the last day of the year two later.
        AssertPeriod(GoalPeriodService.GetThreeYearPeriod(new DateTime(2025, 1, 1)), "2025-01-01", "2027-12-31");
        AssertPeriod(GoalPeriodService.GetFiveYearPeriod(new DateTime(2025, 1, 1)), "2025-01-01", "2029-12-31");
        AssertPeriod(GoalPeriodService.GetTenYearPeriod(new DateTime(2025, 1, 1)), "2025-01-01", "2034-12-31");
    }

    [Fact]
    public void AgeYearRunsFromTheBirthdayToTheDayBeforeTheNext()
    {
        // The age-year for age N starts on the birthday in birth year plus N and ends the day
        // before the following birthday.
        AssertPeriod(GoalPeriodService.GetAgeYearPeriod(new DateTime(1990, 6, 15), 35), "2025-06-15", "2026-06-14");
        // A leap-day birthday falls on 28 February in other years, and the periods still meet.
        AssertPeriod(GoalPeriodService.GetAgeYearPeriod(new DateTime(2000, 2, 29), 1), "2001-02-28", "2002-02-27");
        // In a leap year the leap-day birthday is used as it stands, and the period ends on 27
        // February because the next birthday falls on 28 February.
        AssertPeriod(GoalPeriodService.GetAgeYearPeriod(new DateTime(2000, 2, 29), 4), "2004-02-29", "2005-02-27");
    }

    [Fact]
    public void MonthRowsAreLabelledWithTheWeekOfMostOfTheirDays()
    {
        // March 2026 starts on a Sunday: the Sunday-first row of 1-7 March holds the Sunday of W9
        // and Monday to Saturday of W10.
        Assert.Equal(["W10", "W11", "W12", "W13", "W14", "W15"], CalendarWeekService.GetMonthRowLabels(new DateTime(2026, 3, 15), DayOfWeek.Sunday));
        // With no first day given, the rows come out Monday-first, so the first row is the week
        // ending on Sunday the 1st, all of it in W9, and every label drops by one.
        Assert.Equal(["W9", "W10", "W11", "W12", "W13", "W14"], CalendarWeekService.GetMonthRowLabels(new DateTime(2026, 3, 15)));
    }

    [Fact]
    public void PeriodTextsShowASharedMonthAndYearOnce()
    {
        // When both dates share month and year, those are printed once after the day range, and
        // days keep two digits.
        Assert.Equal("07 – 13 Dec 2026", DateFormats.Range(new DateTime(2026, 12, 7), new DateTime(2026, 12, 13)));
        // Equal start and end collapse to a single date.
        Assert.Equal("13 Dec 2026", DateFormats.Range(new DateTime(2026, 12, 13), new DateTime(2026, 12, 13)));
    }
}
