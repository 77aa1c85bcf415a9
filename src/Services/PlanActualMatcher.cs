/*
 * Classifies each timesheet slot by comparing its planned and actual activity text, then tallies
 * the results into a summary. Summarize runs Classify over a sequence, drops slots with neither
 * plan nor actual, and counts the rest per category. Normalize makes the comparison ignore case,
 * spacing and punctuation. The summary derives totals, a fulfilment percentage and minutes, taking
 * each slot as 15 minutes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ProductivityTimesheetApp.Models;

namespace ProductivityTimesheetApp.Services;

public static class PlanActualMatcher
{
    public static PlanActualClassification Classify(TimesheetSlot slot)
    {
        ArgumentNullException.ThrowIfNull(slot);

        var planned = !string.IsNullOrWhiteSpace(slot.PlannedActivity);
        var actual = !string.IsNullOrWhiteSpace(slot.ActualActivity);

        // A planned slot with no actual entry still counts as Matched when its status is "Done"
        // (trimmed, any case); otherwise it is Missed.
        return (planned, actual) switch
        {
            (false, false) => PlanActualClassification.Irrelevant,
            (false, true) => PlanActualClassification.Unplanned,
            (true, false) when string.Equals(
                                   slot.Status?.Trim(),
                                   "Done",
                                   StringComparison.OrdinalIgnoreCase)
                => PlanActualClassification.Matched,
            (true, false) => PlanActualClassification.Missed,
            (true, true) when Normalize(slot.PlannedActivity) is { Length: > 0 } normalizedPlanned &&
                              Normalize(slot.ActualActivity).Contains(normalizedPlanned, StringComparison.Ordinal)
                => PlanActualClassification.Matched,
            (true, true) => PlanActualClassification.Different
        };
    }

    public static PlanActualSummary Summarize(IEnumerable<TimesheetSlot> slots)
    {
        ArgumentNullException.ThrowIfNull(slots);

        var counts = slots
            .Select(Classify)
            .Where(classification => classification != PlanActualClassification.Irrelevant)
            .GroupBy(classification => classification)
            .ToDictionary(group => group.Key, group => group.Count());

        // Categories with no slots are absent from the dictionary, so they read as 0.
        static int Count(PlanActualClassification classification, Dictionary<PlanActualClassification, int> counts)
            => counts.GetValueOrDefault(classification);

        return new PlanActualSummary(
            Count(PlanActualClassification.Matched, counts),
            Count(PlanActualClassification.Different, counts),
            Count(PlanActualClassification.Missed, counts),
            Count(PlanActualClassification.Unplanned, counts));
    }

    /// <summary>
    /// Lower-cases the text and strips whitespace, punctuation, hyphens and underscores.
    /// </summary>
    public static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;

        var normalized = new StringBuilder(value.Length);
        foreach (var character in value.ToLowerInvariant())
        {
            if (char.IsWhiteSpace(character) ||
                character is '-' or '_' ||
                char.IsPunctuation(character))
            {
                continue;
            }
            normalized.Append(character);
        }
        return normalized.ToString();
    }
}

public sealed record PlanActualSummary(
    int MatchedSlots,
    int DifferentSlots,
    int MissedSlots,
    int UnplannedSlots)
{
    /// <summary>
    /// Unplanned slots are left out, so the fulfilment percentage measures only slots that had a
    /// plan.
    /// </summary>
    public int PlannedSlots => MatchedSlots + DifferentSlots + MissedSlots;
    public int RelevantSlots => PlannedSlots + UnplannedSlots;
    /// <summary>
    /// Null when there are no planned slots.
    /// </summary>
    public double? FulfillmentPercentage => PlannedSlots == 0
        ? null
        : MatchedSlots * 100.0 / PlannedSlots;

    /// <summary>
    /// Each slot counts as 15 minutes, e.g. 3 matched slots give 45.
    /// </summary>
    public int MatchedMinutes => MatchedSlots * 15;
    public int DifferentMinutes => DifferentSlots * 15;
    public int MissedMinutes => MissedSlots * 15;
    public int UnplannedMinutes => UnplannedSlots * 15;
}
