/*
 * Picks, for each chosen goal horizon, the unfinished goals whose stored period matches the period
 * that contains a given date, and packages them into display groups for Daily Focus. BuildGroups
 * first normalises the horizon names through ParseHorizons, then asks GetCurrentPeriod for each
 * horizon's window and filters the goals against it. Groups follow the fixed order of
 * SupportedHorizons and cap how many goals they show, reporting the rest as a count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProductivityTimesheetApp.Models;

namespace ProductivityTimesheetApp.Services;

/// <summary>
/// Builds a small, period-aware planning window for Daily Focus.
/// </summary>
public static class DailyFocusGoalContextService
{
    public static IReadOnlyList<DailyFocusGoalContextGroup> BuildGroups(
        IEnumerable<Goal> goals,
        IEnumerable<string> selectedHorizonNames,
        DateTime date)
    {
        // Unknown or unsupported names are dropped here, so an empty selection returns no groups
        // without enumerating the goals.
        var selected = ParseHorizons(selectedHorizonNames).ToHashSet();
        if (selected.Count == 0)
        {
            return Array.Empty<DailyFocusGoalContextGroup>();
        }

        // Materialised once because the goals are filtered again for every selected horizon.
        var allGoals = goals.ToList();
        var groups = new List<DailyFocusGoalContextGroup>();

        foreach (var horizon in SupportedHorizons.Where(selected.Contains))
        {
            var period = GetCurrentPeriod(horizon, date);
            // A goal matches only when both period bounds equal the computed ones exactly; Id
            // breaks ties between equal positions so the order is stable.
            var current = allGoals
                .Where(goal =>
                    goal.Horizon == horizon &&
                    !goal.IsCompleted &&
                    goal.PeriodStartDate == period.StartDate &&
                    goal.PeriodEndDate == period.EndDate)
                .OrderBy(goal => goal.Position)
                .ThenBy(goal => goal.Id)
                .ToList();

            // A horizon with no open goals produces no group at all rather than an empty one.
            if (current.Count == 0)
            {
                continue;
            }

            // Weekly shows up to 5 goals and every other horizon 3; with 7 weekly goals, 5 are
            // visible and RemainingCount is 2, giving "+2 more".
            var limit = horizon == GoalHorizon.Weekly ? 5 : 3;
            var visible = current.Take(limit).ToList();
            groups.Add(new DailyFocusGoalContextGroup(
                horizon,
                GetHeading(horizon),
                visible,
                Math.Max(0, current.Count - limit)));
        }

        return groups;
    }

    public static IReadOnlyList<GoalHorizon> ParseHorizons(IEnumerable<string> names)
    {
        var parsed = new HashSet<GoalHorizon>();
        // A null sequence counts as empty, matching ignores case, and duplicate names collapse in
        // the set.
        foreach (var name in names ?? Array.Empty<string>())
        {
            if (Enum.TryParse<GoalHorizon>(name, ignoreCase: true, out var horizon) &&
                SupportedHorizons.Contains(horizon))
            {
                parsed.Add(horizon);
            }
        }

        // Reordered by SupportedHorizons so the caller's input order never changes the group
        // order.
        return SupportedHorizons.Where(parsed.Contains).ToList();
    }

    public static GoalPeriod GetCurrentPeriod(GoalHorizon horizon, DateTime date) => horizon switch
    {
        GoalHorizon.Weekly => GoalPeriodService.GetWeeklyPeriod(date),
        GoalHorizon.Monthly => GoalPeriodService.GetMonthlyPeriod(date),
        GoalHorizon.Quarterly => GoalPeriodService.GetQuarterlyPeriod(date),
        GoalHorizon.Yearly => GoalPeriodService.GetCalendarYearPeriod(date.Year),
        GoalHorizon.ThreeYear => GoalPeriodService.GetThreeYearPeriod(new DateTime(date.Year, 1, 1)),
        GoalHorizon.FiveYear => GoalPeriodService.GetFiveYearPeriod(new DateTime(date.Year, 1, 1)),
        GoalHorizon.TenYear => GoalPeriodService.GetTenYearPeriod(new DateTime(date.Year, 1, 1)),
        _ => throw new ArgumentOutOfRangeException(nameof(horizon), horizon, null),
    };

    private static string GetHeading(GoalHorizon horizon) => horizon switch
    {
        GoalHorizon.Weekly => "THIS WEEK",
        GoalHorizon.Monthly => "THIS MONTH",
        GoalHorizon.Quarterly => "THIS QUARTER",
        GoalHorizon.Yearly => "THIS YEAR",
        GoalHorizon.ThreeYear => "3 YEARS",
        GoalHorizon.FiveYear => "5 YEARS",
        GoalHorizon.TenYear => "10 YEARS",
        _ => horizon.ToString().ToUpperInvariant()
    };

    public static readonly IReadOnlyList<GoalHorizon> SupportedHorizons =
    [
        GoalHorizon.Weekly,
        GoalHorizon.Monthly,
        GoalHorizon.Quarterly,
        GoalHorizon.Yearly,
        GoalHorizon.ThreeYear,
        GoalHorizon.FiveYear,
        GoalHorizon.TenYear,
    ];
}

public sealed record DailyFocusGoalContextGroup(
    GoalHorizon Horizon,
    string Heading,
    IReadOnlyList<Goal> Goals,
    int RemainingCount)
{
    public bool HasMore => RemainingCount > 0;
    public string MoreText => $"+{RemainingCount} more";
}
