/*
 * Holds one recurring planned activity as editable string fields, with helpers that parse its
 * times, format a one-line description and copy it. Times stay as text, and the TimeSpan views
 * parse them on demand, falling back to fixed defaults when the text does not parse.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProductivityTimesheetApp.Services;

public sealed class RecurringPlannedActivity
{
    public string ActivityTitle { get; set; } = string.Empty;

    public string StartTime { get; set; } = "09:00";

    public string EndTime { get; set; } = "09:15";

    public List<string> DaysOfWeek { get; set; } = [];

    public string Category { get; set; } = string.Empty;

    public string EnergyLevel { get; set; } = string.Empty;

    public bool IsEnabled { get; set; } = true;

    public TimeSpan StartTimeValue => ParseTimeOrDefault(StartTime, TimeSpan.Zero);

    public TimeSpan EndTimeValue => ParseTimeOrDefault(EndTime, TimeSpan.FromMinutes(15));

    public string DisplayText
    {
        get
        {
            var days = DaysOfWeek ?? [];
            var daysText = days.Count == 0 ? "No days" : string.Join(", ", days.Select(ShortDay));
            var enabledText = IsEnabled ? string.Empty : " (off)";
            return $"{StartTime ?? string.Empty}-{EndTime ?? string.Empty} {ActivityTitle ?? string.Empty} [{daysText}]{enabledText}";
        }
    }

    public RecurringPlannedActivity Clone()
    {
        return new RecurringPlannedActivity
        {
            ActivityTitle = ActivityTitle ?? string.Empty,
            StartTime = StartTime ?? string.Empty,
            EndTime = EndTime ?? string.Empty,
            DaysOfWeek = DaysOfWeek?.Where(day => !string.IsNullOrWhiteSpace(day)).ToList() ?? [],
            Category = Category ?? string.Empty,
            EnergyLevel = EnergyLevel ?? string.Empty,
            IsEnabled = IsEnabled
        };
    }

    private static TimeSpan ParseTimeOrDefault(string? value, TimeSpan fallback)
    {
        // Seconds and the day part are dropped: "1.02:30" parses but yields 02:30. Null or invalid
        // text gives the fallback.
        return TimeSpan.TryParse(value, out var parsed)
            ? new TimeSpan(parsed.Hours, parsed.Minutes, 0)
            : fallback;
    }

    private static string ShortDay(string day)
    {
        if (string.IsNullOrWhiteSpace(day))
        {
            return string.Empty;
        }

        // Abbreviates by truncation, e.g. "Monday" becomes "Mon"; names of three characters or
        // fewer pass through unchanged.
        return day.Length <= 3 ? day : day[..3];
    }
}
