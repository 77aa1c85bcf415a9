/*
 * Holds init-only totals of planned, actual and categorised minutes, plus Big3 counts, together
 * with per-category rows and per-day DailyStat entries.
 */
using System;
using System.Collections.Generic;

namespace ProductivityTimesheetApp.Services;

public sealed record DailyStat(DateTime Date, int PlannedMinutes, int ActualMinutes, int Big3Total, int Big3Completed);

public sealed class StatsSnapshot
{
    /// <summary>
    /// Both lists default to empty arrays, so readers can enumerate them without null checks unless
    /// an initializer sets null.
    /// </summary>
    public IReadOnlyList<StatRow> Categories { get; init; } = Array.Empty<StatRow>();
    public IReadOnlyList<DailyStat> Days { get; init; } = Array.Empty<DailyStat>();
    public int PlannedMinutes { get; init; }
    public int ActualMinutes { get; init; }
    public int WastedMinutes { get; init; }
    public int HighPriorityMinutes { get; init; }
    public int LowPriorityMinutes { get; init; }
    public int ActualWithoutPlanMinutes { get; init; }
    public int MatchedMinutes { get; init; }
    public int DifferentMinutes { get; init; }
    public int MissedMinutes { get; init; }
    public int UnplannedMinutes { get; init; }
    /// <summary>
    /// Nullable, so having no percentage stays distinct from zero percent.
    /// </summary>
    public double? PlanFulfillmentPercentage { get; init; }
    public int Big3Total { get; init; }
    public int Big3Completed { get; init; }
}
