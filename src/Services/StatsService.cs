/*
 * Turns timesheet slots and Big 3 items into dashboard statistics, then formats them as KPI cards
 * and report sections. Calculate builds one StatsSnapshot, and Card, Cards and Section read only
 * that snapshot, so callers calculate once and render as many cards and sections as they need from
 * it. Every slot counts as 15 minutes, so each minute figure is a slot count times 15. The string
 * constants are both the ids the callers store and the switch labels that choose what to build.
 */
using ProductivityTimesheetApp.Models;

namespace ProductivityTimesheetApp.Services;

public static class StatsService
{
    public const string Big3Completion = nameof(Big3Completion); public const string PriorityTime = nameof(PriorityTime); public const string PlannedVsActual = nameof(PlannedVsActual); public const string WastedTime = nameof(WastedTime); public const string ActualTime = nameof(ActualTime); public const string TopTimeCategory = nameof(TopTimeCategory); public const string ActualWithoutPlan = nameof(ActualWithoutPlan);
    /// <summary>
    /// PlanSection has the same value as the PlannedVsActual KPI id, so one id selects both the
    /// card and the section.
    /// </summary>
    public const string PlanSection = PlannedVsActual, CategorySection = "TimeByCategory", PrioritySection = "TimeByPriority", Big3Section = "Big3History", TrendSection = "DailyWeeklyTrend";
    public static readonly IReadOnlyList<string> KpiIds = [Big3Completion, PriorityTime, PlannedVsActual, WastedTime, ActualTime, TopTimeCategory, ActualWithoutPlan];
    public static readonly IReadOnlyList<string> SectionIds = [PlannedVsActual, CategorySection, PrioritySection, Big3Section, TrendSection];
    /// <summary>
    /// The comparison ignores case, and any other mode, including null, gets the detailed set.
    /// </summary>
    public static List<string> DefaultKpis(string mode) => string.Equals(mode, "Simple", StringComparison.OrdinalIgnoreCase) ? [Big3Completion, ActualTime, PlannedVsActual, TopTimeCategory] : [Big3Completion, PriorityTime, PlannedVsActual, WastedTime];

    public static StatsSnapshot Calculate(IEnumerable<TimesheetSlot> sourceSlots, IEnumerable<DailyFocusBig3Item>? sourceBig3 = null)
    {
        // A slot counts as actual time only when its ActualActivity is not blank, whatever its
        // category or plan.
        var slots = sourceSlots.ToList(); var actual = slots.Where(slot => !string.IsNullOrWhiteSpace(slot.ActualActivity)).ToList();
        // Work leaves out Wasted Time slots, so the High and Low Priority minutes never include
        // wasted slots.
        var plan = PlanActualMatcher.Summarize(slots); var work = actual.Where(slot => !IsWasted(slot)).ToList();
        var big3 = (sourceBig3 ?? []).Where(item => !string.IsNullOrWhiteSpace(item.Text)).ToList();
        // Days are grouped by calendar date in ascending order, for example three planned slots on
        // one date give 45 planned minutes. Big 3 items on a date with no slots create no day.
        var days = slots.GroupBy(slot => slot.Date.Date).OrderBy(group => group.Key).Select(group => new DailyStat(group.Key, group.Count(slot => !string.IsNullOrWhiteSpace(slot.PlannedActivity)) * 15, group.Count(slot => !string.IsNullOrWhiteSpace(slot.ActualActivity)) * 15, big3.Count(item => item.FocusDate.Date == group.Key), big3.Count(item => item.FocusDate.Date == group.Key && item.IsCompleted))).ToList();
        // Categories are trimmed and grouped without regard to case, then sorted by slot count
        // (largest first) and then by name. For example, 4 of 10 actual slots in one category give
        // "1h" and 40%. The division is safe because categories only come from actual slots.
        return new StatsSnapshot { PlannedMinutes = slots.Count(slot => !string.IsNullOrWhiteSpace(slot.PlannedActivity)) * 15, ActualMinutes = actual.Count * 15, WastedMinutes = actual.Count(IsWasted) * 15, HighPriorityMinutes = work.Count(slot => IsPriority(slot, "HP")) * 15, LowPriorityMinutes = work.Count(slot => IsPriority(slot, "LP")) * 15, ActualWithoutPlanMinutes = actual.Count(slot => string.IsNullOrWhiteSpace(slot.PlannedActivity)) * 15, MatchedMinutes = plan.MatchedMinutes, DifferentMinutes = plan.DifferentMinutes, MissedMinutes = plan.MissedMinutes, UnplannedMinutes = plan.UnplannedMinutes, PlanFulfillmentPercentage = plan.FulfillmentPercentage, Big3Total = big3.Count, Big3Completed = big3.Count(item => item.IsCompleted), Categories = actual.Where(slot => !string.IsNullOrWhiteSpace(slot.Category)).GroupBy(slot => slot.Category!.Trim(), StringComparer.OrdinalIgnoreCase).Select(group => new { Key = group.Key, Count = group.Count() }).OrderByDescending(row => row.Count).ThenBy(row => row.Key).Select(row => new StatRow(row.Key, Duration(row.Count * 15), row.Count * 100d / actual.Count, true)).ToList(), Days = days };
    }

    public static StatCard Card(string id, StatsSnapshot stats)
    {
        // The Priority Time share uses only HP and LP work, for example 90 HP and 30 LP minutes
        // give 120 and 75%.
        var priority = stats.HighPriorityMinutes + stats.LowPriorityMinutes;
        // Cards without data show "—" and a null percentage rather than dividing by zero. An
        // unknown id throws.
        return id switch
        {
            Big3Completion => new StatCard(id, "Big 3 Completion", stats.Big3Total == 0 ? "—" : $"{stats.Big3Completed} / {stats.Big3Total}", stats.Big3Total == 0 ? "No Big 3" : Percent(stats.Big3Completed, stats.Big3Total), "How many of your defined Big 3 priorities were completed.", stats.Big3Total == 0 ? null : stats.Big3Completed * 100d / stats.Big3Total),
            PriorityTime => new StatCard(id, "Priority Time", priority == 0 ? "—" : Percent(stats.HighPriorityMinutes, priority), priority == 0 ? "No priority data" : $"{Duration(stats.HighPriorityMinutes)} High Priority", "Share of classified recorded work time spent on High Priority activities.", priority == 0 ? null : stats.HighPriorityMinutes * 100d / priority),
            PlannedVsActual => new StatCard(id, "Planned vs Actual", stats.PlanFulfillmentPercentage is null ? "—" : $"{stats.PlanFulfillmentPercentage:0}%", stats.PlanFulfillmentPercentage is null ? "No planned time" : "Plan fulfillment", "Matched planned slots divided by all planned slots.", null, null, "", "", BuildPlanActualRows(stats)),
            WastedTime => new StatCard(id, "Wasted Time", stats.ActualMinutes == 0 ? "—" : Duration(stats.WastedMinutes), stats.ActualMinutes == 0 ? "No actual time" : Percent(stats.WastedMinutes, stats.ActualMinutes), "Recorded actual time classified as Wasted Time.", stats.ActualMinutes == 0 ? null : stats.WastedMinutes * 100d / stats.ActualMinutes),
            ActualTime => new StatCard(id, "Actual Time", Duration(stats.ActualMinutes), "Recorded work", "Total recorded actual working time."),
            TopTimeCategory => new StatCard(id, "Top Time Category", stats.Categories.Count == 0 ? "—" : stats.Categories[0].Name, stats.Categories.Count == 0 ? "No category data" : stats.Categories[0].Value, "Category with the most recorded actual time."),
            ActualWithoutPlan => new StatCard(id, "Actual Without Plan", stats.ActualMinutes == 0 ? "—" : Percent(stats.ActualWithoutPlanMinutes, stats.ActualMinutes), stats.ActualMinutes == 0 ? "No actual time" : Duration(stats.ActualWithoutPlanMinutes), "Recorded work in time slots that currently have no planned activity."),
            _ => throw new ArgumentOutOfRangeException(nameof(id))
        };
    }

    /// <summary>
    /// Cards for the known ids in the given order, at most max of them; unknown ids are skipped.
    /// </summary>
    public static IEnumerable<StatCard> Cards(IEnumerable<string>? ids, StatsSnapshot stats, int max = int.MaxValue) =>
        (ids ?? []).Where(KpiIds.Contains).Take(max).Select(id => Card(id, stats));

    /// <summary>
    /// Each section falls back to a single placeholder row when it has no data, so the caller never
    /// gets an empty list.
    /// </summary>
    public static StatSection Section(string id, StatsSnapshot stats) => id switch
    {
        PlanSection => new StatSection(id, "Planned vs Actual", BuildPlanActualRows(stats)),
        CategorySection => new StatSection(id, "Time by Category", stats.Categories.Count == 0 ? [new StatRow("No category data", "—", 0, false)] : stats.Categories),
        PrioritySection => new StatSection(id, "Time by Priority", stats.ActualMinutes == 0 ? [new StatRow("No actual time", "—", 0, false)] : [PriorityRow("High Priority", stats.HighPriorityMinutes, stats.ActualMinutes), PriorityRow("Low Priority", stats.LowPriorityMinutes, stats.ActualMinutes), PriorityRow("Wasted Time", stats.WastedMinutes, stats.ActualMinutes), PriorityRow("Unclassified", Math.Max(0, stats.ActualMinutes - stats.HighPriorityMinutes - stats.LowPriorityMinutes - stats.WastedMinutes), stats.ActualMinutes)]),
        Big3Section => new StatSection(id, "Big 3 History", stats.Days.Where(day => day.Big3Total > 0).Select(day => new StatRow(day.Date.ToString("d MMM yyyy"), $"{day.Big3Completed} / {day.Big3Total}", 0, false)).DefaultIfEmpty(new StatRow("No Big 3", "—", 0, false)).ToList()),
        TrendSection => new StatSection(id, "Daily / Weekly Trend", BuildTrendRows(stats.Days)),
        _ => throw new ArgumentOutOfRangeException(nameof(id))
    };

    /// <summary>
    /// Unlike Section, an unknown id does not throw here and is returned as its own name.
    /// </summary>
    public static string SectionName(string id) => id switch { PlanSection => "Planned vs Actual", CategorySection => "Time by Category", PrioritySection => "Time by Priority", Big3Section => "Big 3 History", TrendSection => "Daily / Weekly Trend", _ => id };
    /// <summary>
    /// Builds a card from a default snapshot only to read its title, so an id that Card does not
    /// know throws here too.
    /// </summary>
    public static string KpiName(string id) => Card(id, new()).Title;
    /// <summary>
    /// The total must not be zero. Section only calls this after checking that ActualMinutes is not
    /// zero.
    /// </summary>
    private static StatRow PriorityRow(string name, int minutes, int total) => new(name, Duration(minutes), minutes * 100d / total, true);

    private static IReadOnlyList<StatRow> BuildPlanActualRows(StatsSnapshot stats)
    {
        // Shares are taken over the sum of the four buckets, for example 60 matched, 30 different,
        // 30 missed and 0 unplanned give 120, so Matched is 50%.
        var total = stats.MatchedMinutes + stats.DifferentMinutes + stats.MissedMinutes + stats.UnplannedMinutes;
        return [PlanActualRow("Matched", stats.MatchedMinutes, total), PlanActualRow("Different", stats.DifferentMinutes, total), PlanActualRow("Missed", stats.MissedMinutes, total), PlanActualRow("Unplanned", stats.UnplannedMinutes, total)];
    }

    /// <summary>
    /// A zero total gives 0% instead of dividing by zero.
    /// </summary>
    private static StatRow PlanActualRow(string name, int minutes, int total) => new(name, Duration(minutes), total == 0 ? 0 : minutes * 100d / total, true);

    private static IReadOnlyList<StatRow> BuildTrendRows(IReadOnlyList<DailyStat> days)
    {
        // Days that have slots but no planned or actual text are left out of the rows, yet they
        // still count toward the seven-day limit below.
        var nonEmpty = days.Where(day => day.PlannedMinutes > 0 || day.ActualMinutes > 0).ToList();
        if (nonEmpty.Count == 0) return [new StatRow("No timesheet data", "—", 0, false)];
        // With seven or fewer days, the trend shows one row per day.
        if (days.Count <= 7) return nonEmpty.Select(day => new StatRow(day.Date.ToString("d MMM yyyy"), $"{Duration(day.PlannedMinutes)} planned · {Duration(day.ActualMinutes)} actual", 0, false)).ToList();
        // Longer ranges are grouped into Monday-based weeks. ((int)DayOfWeek + 6) % 7 is the
        // number of days since Monday, for example Sunday (0) goes back 6 days and Wednesday (3)
        // goes back 2.
        return nonEmpty.GroupBy(day => day.Date.AddDays(-(((int)day.Date.DayOfWeek + 6) % 7))).OrderBy(group => group.Key).Select(group => new StatRow($"Week of {group.Key:d MMM yyyy}", $"{Duration(group.Sum(day => day.PlannedMinutes))} planned · {Duration(group.Sum(day => day.ActualMinutes))} actual", 0, false)).ToList();
    }

    /// <summary>
    /// Shows hours and minutes, for example 45 gives "45m", 60 gives "1h" and 135 gives "2h 15m".
    /// </summary>
    public static string Duration(int minutes) => minutes == 0 ? "0m" : minutes >= 60 ? minutes % 60 == 0 ? $"{minutes / 60}h" : $"{minutes / 60}h {minutes % 60}m" : $"{minutes}m";
    /// <summary>
    /// The sign is a Unicode minus for negative values, and zero shows as "+0m".
    /// </summary>
    public static string SignedDuration(int minutes) => (minutes < 0 ? "−" : "+") + Duration(Math.Abs(minutes));
    /// <summary>
    /// Rounds to a whole percent. Callers check the total for zero before calling.
    /// </summary>
    private static string Percent(int value, int total) => $"{value * 100d / total:0}%";
    /// <summary>
    /// The category is trimmed and compared without regard to case, and a null category is never
    /// wasted.
    /// </summary>
    private static bool IsWasted(TimesheetSlot slot) => string.Equals(slot.Category?.Trim(), "Wasted Time", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// EnergyLevel holds the priority tag ("HP" or "LP"), compared after trimming and without
    /// regard to case.
    /// </summary>
    private static bool IsPriority(TimesheetSlot slot, string value) => string.Equals(slot.EnergyLevel?.Trim(), value, StringComparison.OrdinalIgnoreCase);
    private static double? RelativeShare(int value, int comparison) { var denominator = Math.Max(value, comparison); return denominator == 0 ? null : value * 100d / denominator; }
}
