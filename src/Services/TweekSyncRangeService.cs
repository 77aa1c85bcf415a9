/*
 * Turns saved sync-range settings into a concrete date span, both ends included, relative to a
 * given day. Mode strings are matched against the fixed start and end lists. Unknown or null modes
 * fall back to today for the start and today plus 90 days for the end. Custom dates travel as
 * yyyy-MM-dd text, written by StoreCustomDate and read back in Resolve.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ProductivityTimesheetApp.Services;

/// <summary>
/// The dates a sync covers, both ends included.
/// </summary>
public sealed record TweekSyncRange(DateTime From, DateTime To)
{
    /// <summary>
    /// Time of day is dropped on both sides, so any moment on the To day still counts as inside.
    /// </summary>
    public bool Contains(DateTime date) => date.Date >= From.Date && date.Date <= To.Date;
}

public static class TweekSyncRangeService
{
    public const string CustomDateMode = "Custom date";

    public static readonly IReadOnlyList<string> StartModes =
    [
        "Today",
        "7 days ago",
        "30 days ago",
        "90 days ago",
        CustomDateMode
    ];

    public static readonly IReadOnlyList<string> EndModes =
    [
        "30 days from today",
        "90 days from today",
        "1 year from today",
        CustomDateMode
    ];

    /// <summary>
    /// Matching is exact and case-sensitive, so null or any unlisted string yields "Today".
    /// </summary>
    public static string NormalizeStartMode(string mode)
        => StartModes.Contains(mode ?? string.Empty) ? mode! : "Today";

    public static string NormalizeEndMode(string mode)
        => EndModes.Contains(mode ?? string.Empty) ? mode! : "90 days from today";

    public static string NormalizeCustomDate(string value)
        => DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : string.Empty;

    /// <summary>
    /// Today's time is discarded first, so every result falls at midnight. An unreadable custom
    /// date falls back to the same value as that end's default mode.
    /// </summary>
    public static TweekSyncRange Resolve(AppSettings settings, DateTime today)
    {
        var baseDate = today.Date;
        var start = NormalizeStartMode(settings.TweekSyncRangeStartMode) switch
        {
            "7 days ago" => baseDate.AddDays(-7),
            "30 days ago" => baseDate.AddDays(-30),
            "90 days ago" => baseDate.AddDays(-90),
            CustomDateMode => ParseCustom(settings.TweekSyncRangeStartCustomDate, baseDate),
            _ => baseDate
        };
        var end = NormalizeEndMode(settings.TweekSyncRangeEndMode) switch
        {
            "30 days from today" => baseDate.AddDays(30),
            "90 days from today" => baseDate.AddDays(90),
            "1 year from today" => baseDate.AddYears(1),
            CustomDateMode => ParseCustom(settings.TweekSyncRangeEndCustomDate, baseDate.AddDays(90)),
            _ => baseDate.AddDays(90)
        };

        return new TweekSyncRange(start, end);
    }

    public static string StoreCustomDate(DateTime? date)
        => date?.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>
    /// An empty, unpadded or otherwise malformed value returns the fallback.
    /// </summary>
    private static DateTime ParseCustom(string value, DateTime fallback)
        => DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date.Date
            : fallback.Date;
}
