/*
 * Holds the app's settings as mostly raw strings, flags and nullable lists, with read-only
 * properties that turn the raw text into typed values. Each parsed property falls back to a fixed
 * default when its string is missing or cannot be read, so callers never have to handle a parse
 * failure. Times are reduced to hours and minutes. The evening review time defaults to the already
 * resolved workday end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ProductivityTimesheetApp.Services;

public sealed class AppSettings
{
    public string? Birthday { get; set; }
    public bool SetupCompleted { get; set; }
    public string? GraphClientId { get; set; }
    public string? GraphTenantId { get; set; }
    public string? SignedInEmail { get; set; }
    public string? LastUpdateCheckUtc { get; set; }
    public string? SkippedUpdateVersion { get; set; }
    public string? WeeklyReportRecipient { get; set; }
    public bool WeeklyReportEnabled { get; set; }
    public string? WeeklyReportDay { get; set; }
    public string? WeeklyReportSendTime { get; set; }
    public bool WeeklyReportIncludeGoals { get; set; }
    public bool WeeklyReportIncludeBig3Summary { get; set; }
    public bool WeeklyReportIncludeBig3Titles { get; set; }
    public bool WeeklyReportIncludePlanActual { get; set; }
    public bool WeeklyReportIncludeCategories { get; set; }
    public bool WeeklyReportIncludeEveningReflections { get; set; }
    public bool WeeklyReportIncludeGratitude { get; set; }
    public string? WorkdayStartTime { get; set; }
    public string? WorkdayEndTime { get; set; }
    public bool OutlookSyncEnabled { get; set; }
    /// <summary>
    /// Zero or negative means the 5-minute default used by OutlookSyncIntervalValue.
    /// </summary>
    public int OutlookSyncIntervalMinutes { get; set; }
    /// <summary>
    /// Only the exact strings "After 15 minutes" and "After 30 minutes" turn a reminder on; any
    /// other value, including null, turns it off.
    /// </summary>
    public string? MissingActualReminder { get; set; }
    public bool NewSlotSoundEnabled { get; set; }
    public int PopupSoundVolume { get; set; } = 65;
    public bool NewSlotVisualHighlightEnabled { get; set; }
    public bool ShowDailyReviewAfterWorkdayEnd { get; set; }
    public bool DailyFocusShowAtWorkdayStart { get; set; }
    public bool DailyFocusAskForGratitude { get; set; }
    public bool DailyFocusAskForBig3 { get; set; }
    public bool DailyFocusShowCurrentGoals { get; set; }
    public List<string>? DailyFocusGoalContextHorizons { get; set; }
    public bool DailyFocusShowBig3InPopup { get; set; }
    public bool DailyFocusShowEveningReflectionAtWorkdayEnd { get; set; }
    public string? EveningReviewTime { get; set; }
    public List<RecurringPlannedActivity>? RecurringPlannedActivities { get; set; }
    public List<string>? Categories { get; set; }
    public Dictionary<string, string>? CategoryColors { get; set; }
    public List<string>? Projects { get; set; }
    public string? TimesheetViewMode { get; set; } = "simple";
    public bool TimesheetShowProject { get; set; }
    public bool TimesheetShowCategory { get; set; } = true;
    public bool TimesheetShowEnergyLevel { get; set; }
    public bool TimesheetShowStatus { get; set; } = true;
    public bool FeatureShowStatus { get; set; }
    public bool FeatureShowNextUp { get; set; } = true;
    public bool FeatureShowDashboard { get; set; } = false;
    public bool FeatureShowProjects { get; set; }
    public bool FeatureShowCalendarEvents { get; set; } = true;
    public bool FeatureShowProductivitySummary { get; set; }
    public bool TodoShowTab { get; set; }
    public bool TodoShowSplitButton { get; set; }
    public bool TodoShowCompleted { get; set; }
    public string? TodoProjectList1Title { get; set; }
    public string? TodoProjectList2Title { get; set; }
    public string? TodoProjectList3Title { get; set; }
    public bool TweekIntegrationEnabled { get; set; }
    public string? TweekCalendarId { get; set; }
    public string? TweekCalendarName { get; set; }
    public string? TweekLastConnectionTestUtc { get; set; }
    public string? TweekLastSyncedUtc { get; set; }
    public string? TweekLastSyncError { get; set; }
    public string? TweekSyncRangeStartMode { get; set; }
    public string? TweekSyncRangeStartCustomDate { get; set; }
    public string? TweekSyncRangeEndMode { get; set; }
    public string? TweekSyncRangeEndCustomDate { get; set; }
    public string? DashboardDefaultView { get; set; }
    public List<string>? DashboardKpisAdvanced { get; set; }
    public List<string>? DashboardKpisSimple { get; set; }
    public List<string>? TimesheetStatsAdvanced { get; set; }
    public List<string>? TimesheetStatsSimple { get; set; }
    public List<string>? DashboardSections { get; set; }
    public bool DashboardShowFillRate { get; set; }
    public bool DashboardShowHpPercentage { get; set; }
    public bool DashboardShowLpPercentage { get; set; }
    public bool DashboardShowWastedTime { get; set; }
    public bool DashboardShowTotalPlannedHours { get; set; }
    public bool DashboardShowTotalActualHours { get; set; }
    public bool DashboardShowCompletedVsPlanned { get; set; }
    public bool DashboardShowTopCategories { get; set; }
    public bool DashboardShowTopProjects { get; set; }
    public bool DashboardShowTopActivities { get; set; }
    public string? Theme { get; set; } = "Light";
    public string? FontSize { get; set; } = "Medium";
    public string? PopupSize { get; set; } = "Medium";
    public int PopupOpacityPercent { get; set; } = 100;
    public bool PopupAlwaysOnTop { get; set; } = true;
    public bool PopupShowStatusDot { get; set; } = true;
    public bool PopupShowNextUp { get; set; } = true;
    public string? PopupMonitorId { get; set; }
    public bool BackupReminderEnabled { get; set; }
    public string? LastBackupUtc { get; set; }
    public double? FloatingPopupLeft { get; set; }
    public double? FloatingPopupTop { get; set; }

    /// <summary>
    /// Only the exact yyyy-MM-dd shape with invariant digits parses; anything else, including null,
    /// yields null.
    /// </summary>
    public DateTime? BirthdayValue => DateTime.TryParseExact(Birthday, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var value)
        ? value.Date
        : null;

    /// <summary>
    /// Defaults to 12:30 when the text is missing or cannot be parsed.
    /// </summary>
    public TimeSpan WeeklyReportSendTimeValue =>
        ParseTimeOrDefault(WeeklyReportSendTime, new TimeSpan(12, 30, 0));

    /// <summary>
    /// Matches day names ignoring case, such as "monday"; Enum.TryParse also accepts numeric text.
    /// Anything it rejects gives Friday.
    /// </summary>
    public DayOfWeek WeeklyReportDayValue =>
        Enum.TryParse<DayOfWeek>(WeeklyReportDay, true, out var day)
            ? day
            : DayOfWeek.Friday;

    /// <summary>
    /// Defaults to 05:00.
    /// </summary>
    public TimeSpan WorkdayStartTimeValue =>
        ParseTimeOrDefault(WorkdayStartTime, new TimeSpan(5, 0, 0));

    /// <summary>
    /// Defaults to 17:00.
    /// </summary>
    public TimeSpan WorkdayEndTimeValue =>
        ParseTimeOrDefault(WorkdayEndTime, new TimeSpan(17, 0, 0));

    /// <summary>
    /// Falls back to the resolved workday end, so the review time follows WorkdayEndTime, or 17:00,
    /// unless it is set on its own.
    /// </summary>
    public TimeSpan EveningReviewTimeValue =>
        ParseTimeOrDefault(EveningReviewTime, WorkdayEndTimeValue);

    /// <summary>
    /// For example, 0 or -3 gives 5 minutes, while 10 gives 10 minutes.
    /// </summary>
    public TimeSpan OutlookSyncIntervalValue =>
        TimeSpan.FromMinutes(OutlookSyncIntervalMinutes <= 0 ? 5 : OutlookSyncIntervalMinutes);

    public TimeSpan? MissingActualReminderDelay => MissingActualReminder switch
    {
        "After 15 minutes" => TimeSpan.FromMinutes(15),
        "After 30 minutes" => TimeSpan.FromMinutes(30),
        _ => null
    };

    /// <summary>
    /// A blank or whitespace-only recipient falls through to SignedInEmail, which is returned as it
    /// stands.
    /// </summary>
    public string EffectiveWeeklyReportRecipient =>
        !string.IsNullOrWhiteSpace(WeeklyReportRecipient)
            ? WeeklyReportRecipient!
            : SignedInEmail!;

    /// <summary>
    /// Parses with the current culture and keeps only the hours and minutes: "08:45:30" gives
    /// 08:45, and a bare "8" parses as eight days, so it gives 00:00.
    /// </summary>
    private static TimeSpan ParseTimeOrDefault(string? value, TimeSpan fallback)
    {
        return TimeSpan.TryParse(value, out var parsed)
            ? new TimeSpan(parsed.Hours, parsed.Minutes, 0)
            : fallback;
    }
}
