/*
 * Ranks the seven goal horizons from Weekly (0) to TenYear (6) and answers questions about them.
 * It tells whether one horizon may be the parent of another, which horizon sits one level below a
 * given one, and what label and hex colour to show for each. Every member is static and reads only
 * fixed tables.
 */
using ProductivityTimesheetApp.Models;

namespace ProductivityTimesheetApp.Services;

public static class GoalHierarchyService
{
    /// <summary>
    /// This table, OrderedHorizons and the chain in GetImmediateChildHorizon list the same seven
    /// horizons in the same order and must stay in step.
    /// </summary>
    private static readonly IReadOnlyDictionary<GoalHorizon, int> Ranks =
        new Dictionary<GoalHorizon, int>
        {
            [GoalHorizon.Weekly] = 0,
            [GoalHorizon.Monthly] = 1,
            [GoalHorizon.Quarterly] = 2,
            [GoalHorizon.Yearly] = 3,
            [GoalHorizon.ThreeYear] = 4,
            [GoalHorizon.FiveYear] = 5,
            [GoalHorizon.TenYear] = 6
        };

    public static IReadOnlyList<GoalHorizon> OrderedHorizons { get; } =
    [
        GoalHorizon.Weekly,
        GoalHorizon.Monthly,
        GoalHorizon.Quarterly,
        GoalHorizon.Yearly,
        GoalHorizon.ThreeYear,
        GoalHorizon.FiveYear,
        GoalHorizon.TenYear
    ];

    public static int GetRank(GoalHorizon horizon)
    {
        // A value missing from the table, such as an undefined enum cast, throws instead of
        // getting a default rank.
        if (!Ranks.TryGetValue(horizon, out var rank))
        {
            throw new ArgumentOutOfRangeException(nameof(horizon));
        }

        return rank;
    }

    public static bool CanBeParent(GoalHorizon child, GoalHorizon parent)
    {
        // The parent must rank strictly higher, so Monthly (1) can parent Weekly (0). Weekly over
        // Weekly gives false. Levels may be skipped, so Yearly (3) can parent Weekly (0).
        return GetRank(parent) > GetRank(child);
    }

    public static GoalHorizon? GetImmediateChildHorizon(GoalHorizon parent)
    {
        // Steps down exactly one rank. Weekly and any unlisted value get null.
        return parent switch
        {
            GoalHorizon.TenYear => GoalHorizon.FiveYear,
            GoalHorizon.FiveYear => GoalHorizon.ThreeYear,
            GoalHorizon.ThreeYear => GoalHorizon.Yearly,
            GoalHorizon.Yearly => GoalHorizon.Quarterly,
            GoalHorizon.Quarterly => GoalHorizon.Monthly,
            GoalHorizon.Monthly => GoalHorizon.Weekly,
            _ => null
        };
    }

    public static string GetDisplayName(GoalHorizon horizon)
    {
        // Unlisted values fall back to the enum name instead of throwing.
        return horizon switch
        {
            GoalHorizon.TenYear => "10 Years",
            GoalHorizon.FiveYear => "5 Years",
            GoalHorizon.ThreeYear => "3 Years",
            GoalHorizon.Yearly => "Year",
            GoalHorizon.Quarterly => "Quarter",
            GoalHorizon.Monthly => "Month",
            GoalHorizon.Weekly => "Week",
            _ => horizon.ToString()
        };
    }

    public static string GetColor(GoalHorizon horizon)
    {
        return horizon switch
        {
            GoalHorizon.Weekly => "#5EC4B0",      // soft sage
            GoalHorizon.Monthly => "#6FA8F5",     // soft sky
            GoalHorizon.Quarterly => "#A48BE8",   // soft lavender
            GoalHorizon.Yearly => "#F0A860",      // soft apricot
            GoalHorizon.ThreeYear => "#EE7D73",   // soft coral
            GoalHorizon.FiveYear => "#E58FBF",    // soft rose
            GoalHorizon.TenYear => "#E8CF6A",     // soft gold
            _ => "#A7ADB5"                        // neutral gray fallback
        };
    }
}
