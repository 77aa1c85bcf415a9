/*
 * Immutable shapes for dashboard statistics: sections of named rows, and cards with a headline
 * value, optional share bars and breakdown rows, whose Show flags follow from which optional
 * values are set.
 */
using System.Collections.Generic;

namespace ProductivityTimesheetApp.Services;

public sealed record StatSection(string Id, string Title, IReadOnlyList<StatRow> Rows);

public sealed record StatRow(string Name, string Value, double Share = 0, bool ShowBar = false);

public sealed record StatCard(
    string Id,
    string Title,
    string Value,
    string Detail,
    string Tooltip,
    double? PrimaryShare = null,
    double? SecondaryShare = null,
    string PrimaryLabel = "",
    string SecondaryLabel = "",
    IReadOnlyList<StatRow>? BreakdownRows = null)
{
    public bool ShowPrimaryBar => PrimaryShare.HasValue;

    public bool ShowSecondaryBar => SecondaryShare.HasValue;

    /// <summary>
    /// False when BreakdownRows is null, because the lifted comparison of null with 0 yields false.
    /// </summary>
    public bool ShowBreakdown => BreakdownRows?.Count > 0;
}
