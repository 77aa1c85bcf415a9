/*
 * Loads, normalizes and saves the application's settings as indented JSON in settings.json, and
 * exposes the result as Current. Loading runs a fixed pipeline: read and deserialize, restore
 * defaults for feature flags whose keys are absent from the file, run ApplyEnvironmentFallbacks,
 * then Normalize. A missing file yields built-in defaults. An unreadable or invalid file is moved
 * aside, and its exception is kept in LoadException. Normalize runs again on every save, so
 * whatever callers put in Current is clamped to the allowed option lists before it reaches disk.
 * The static option lists serve both as the allowed values for validation and as the fallbacks.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using ProductivityTimesheetApp.Infrastructure;
using ProductivityTimesheetApp.Models;

namespace ProductivityTimesheetApp.Services;

public sealed partial class AppSettingsService
{
    /// <summary>
    /// Categories used when the settings hold none. Normalize restores this whole list whenever the
    /// stored list is null or becomes empty after trimming and de-duplication.
    /// </summary>
    public static readonly IReadOnlyList<string> DefaultCategories =
    [
        "Action 1",
        "Action 2",
        "Action 3",
        "Admin / Emails / Calls",
        "HR",
        "Planning / Strategy",
        "Proactive",
        "Community / Charity",
        "Personal Development",
        "Wasted Time"
    ];

    /// <summary>
    /// Default color for each default category, used to fill in categories that have no stored
    /// color. Lookups ignore case, so "hr" finds the "HR" entry.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> DefaultCategoryColors =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Action 1"] = "#86EFAC",
            ["Action 2"] = "#6EE7B7",
            ["Action 3"] = "#FDE68A",
            ["Admin / Emails / Calls"] = "#93C5FD",
            ["HR"] = "#C4B5FD",
            ["Planning / Strategy"] = "#FDBA74",
            ["Proactive"] = "#67E8F9",
            ["Community / Charity"] = "#F9A8D4",
            ["Personal Development"] = "#D8B4FE",
            ["Wasted Time"] = "#FCA5A5"
        };

    /// <summary>
    /// Normalize always overwrites Theme with the first entry, so this one value is the only theme
    /// a saved file can hold.
    /// </summary>
    public static readonly IReadOnlyList<string> ThemeOptions = ["Light"];

    public static readonly IReadOnlyList<string> FontSizeOptions = ["Small", "Medium", "Large"];

    public static readonly IReadOnlyList<string> PopupSizeOptions = ["Small", "Medium", "Large"];

    /// <summary>
    /// Only these exact percentages survive normalization; any other stored value, such as 85, is
    /// reset to 100.
    /// </summary>
    public static readonly IReadOnlyList<int> PopupOpacityOptions = [80, 90, 100];

    public static readonly IReadOnlyList<string> DashboardViewOptions =
        ["Today", "This Week", "This Month", "Custom"];

    public static readonly IReadOnlyList<string> ReportDayOptions =
        ["Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday"];

    /// <summary>
    /// Allowed sync intervals in minutes; anything else, including 0, is reset to 5 by Normalize.
    /// </summary>
    public static readonly IReadOnlyList<int> OutlookSyncIntervalOptions = [5, 15, 30, 60];

    public static readonly IReadOnlyList<string> MissingActualReminderOptions =
        ["Off", "After 15 minutes", "After 30 minutes"];

    /// <summary>
    /// Canonical day spellings for recurring activities. A stored "monday" is rewritten as
    /// "Monday", while an abbreviation like "Mon" matches nothing and is dropped.
    /// </summary>
    public static readonly IReadOnlyList<string> DayOfWeekOptions =
        ["Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday"];

    /// <summary>
    /// When the stored view mode is blank, Normalize turns all four timesheet column flags on
    /// before it replaces the mode with "Advanced".
    /// </summary>
    public static readonly IReadOnlyList<string> TimesheetViewModeOptions = ["Simple", "Advanced"];

    /// <summary>
    /// Used only when saving. Loading uses the serializer's default options, which match property
    /// names case-sensitively, so keys in the file must keep the exact property spelling.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Last-resort source for the Graph client id, read only when neither the assembly metadata nor
    /// the saved settings supply one.
    /// </summary>
    private const string ClientIdEnvironmentVariable = "TIMESHEET_GRAPH_CLIENT_ID";
    /// <summary>
    /// Key of the AssemblyMetadataAttribute whose value takes priority over every other client id
    /// source.
    /// </summary>
    private const string ClientIdMetadataKey = "GraphClientId";

    public AppSettingsService()
    {
        // Load never throws for read or parse failures. It returns defaults and passes the
        // exception out, so callers should check LoadException after construction.
        Current = Load(out var loadException);
        LoadException = loadException;
    }

    /// <summary>
    /// Used only by CreateWithDefaults; wraps already-normalized settings without touching disk,
    /// and leaves LoadException null.
    /// </summary>
    private AppSettingsService(AppSettings settings)
    {
        Current = settings;
    }

    /// <summary>
    /// The live, mutable settings object. Edits made here reach disk only through SaveAsync, which
    /// normalizes them first.
    /// </summary>
    public AppSettings Current { get; private set; }

    /// <summary>
    /// Non-null only when an existing settings file could not be read or parsed and defaults were
    /// used instead.
    /// </summary>
    public Exception? LoadException { get; }

    /// <summary>
    /// Recomputed on each access rather than cached, so it follows whatever DemoMode.DataDirectory
    /// returns at that moment.
    /// </summary>
    public string SettingsPath => GetSettingsPath();

    /// <summary>
    /// Throws if the settings path has no parent directory, because every caller needs a real
    /// folder.
    /// </summary>
    public string DataDirectory => Path.GetDirectoryName(SettingsPath)
        ?? throw new InvalidOperationException("The settings path has no data directory.");

    public string EffectiveGraphClientId
    {
        get
        {
            // The precedence is assembly metadata, then the saved GraphClientId, then the
            // environment variable. For example, if the metadata is blank and the settings hold "
            // abc ", the result is "abc" and the environment is never read.
            var configured = GetConfiguredClientId();
            if (!string.IsNullOrWhiteSpace(configured))
            {
                return configured;
            }

            if (!string.IsNullOrWhiteSpace(Current.GraphClientId))
            {
                return Current.GraphClientId.Trim();
            }

            // Whitespace-only values from the earlier sources fall through to here. If the
            // variable is unset too, the result is an empty string, never null.
            return Environment.GetEnvironmentVariable(ClientIdEnvironmentVariable)?.Trim() ?? string.Empty;
        }
    }

    public Task SaveAsync()
    {
        // Normalizes Current in place, so after a save the caller's object already holds the
        // cleaned values, such as trimmed strings and options snapped to their allowed lists.
        Normalize(Current);
        var directory = Path.GetDirectoryName(SettingsPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            // The data folder may not exist on first run; CreateDirectory is a no-op when it
            // already does.
            Directory.CreateDirectory(directory);
        }

        var json = JsonSerializer.Serialize(Current, JsonOptions);

        // Overwrites the whole file in one call. The returned task is not awaited here, so write
        // errors surface only to a caller that awaits it.
        return File.WriteAllTextAsync(SettingsPath, json);
    }

    /// <summary>
    /// Builds the same defaults as a missing settings file, but never reads the disk or renames
    /// anything; a later SaveAsync still writes to the normal settings path.
    /// </summary>
    public static AppSettingsService CreateWithDefaults()
    {
        var settings = CreateDefaultSettings();
        ApplyEnvironmentFallbacks(settings);
        Normalize(settings);
        return new AppSettingsService(settings);
    }

    private static AppSettings Load(out Exception? loadException)
    {
        loadException = null;
        var path = GetSettingsPath();
        // No file is not an error: LoadException stays null, and nothing is written until
        // SaveAsync runs.
        if (!File.Exists(path))
        {
            var defaults = CreateDefaultSettings();
            ApplyEnvironmentFallbacks(defaults);
            Normalize(defaults);
            return defaults;
        }

        try
        {
            var json = File.ReadAllText(path);
            // Deserialize returns null for the literal JSON null. Malformed JSON throws instead;
            // both end in the catch block below.
            var settings = JsonSerializer.Deserialize<AppSettings>(json);
            if (settings is null)
            {
                throw new InvalidDataException("settings.json did not contain valid settings.");
            }

            // Must run on the raw text before Normalize, because only the text shows whether a key
            // was absent, as opposed to present with the value false.
            ApplyMissingFeatureVisibilityDefaults(settings, json);
            ApplyEnvironmentFallbacks(settings);
            Normalize(settings);
            return settings;
        }
        catch (Exception exception)
        {
            // The catch covers read, parse and normalization failures alike, so any of them sends
            // the app to defaults with the cause recorded.
            loadException = exception;
            // Moving the bad file aside means the next launch finds no file and starts cleanly,
            // instead of failing the same way again.
            TryRenameCorruptSettings(path);
            var defaults = CreateDefaultSettings();
            ApplyEnvironmentFallbacks(defaults);
            Normalize(defaults);
            return defaults;
        }
    }

    /// <summary>
    /// Lists and the color dictionary are fresh copies, so editing the settings cannot change the
    /// shared static defaults.
    /// </summary>
    private static AppSettings CreateDefaultSettings() =>
        new()
        {
            GraphClientId = string.Empty,
            GraphTenantId = "common",
            WeeklyReportDay = "Friday",
            WeeklyReportIncludeGoals = true,
            WeeklyReportIncludeBig3Summary = true,
            WeeklyReportIncludeBig3Titles = false,
            WeeklyReportIncludePlanActual = true,
            WeeklyReportIncludeCategories = true,
            WeeklyReportIncludeEveningReflections = false,
            WeeklyReportIncludeGratitude = false,
            OutlookSyncIntervalMinutes = 5,
            MissingActualReminder = "Off",
            NewSlotSoundEnabled = false,
            PopupSoundVolume = 100,
            NewSlotVisualHighlightEnabled = true,
            ShowDailyReviewAfterWorkdayEnd = false,
            DailyFocusShowAtWorkdayStart = true,
            DailyFocusAskForGratitude = true,
            DailyFocusAskForBig3 = true,
            DailyFocusShowCurrentGoals = true,
            DailyFocusGoalContextHorizons = [GoalHorizon.Weekly.ToString()],
            DailyFocusShowBig3InPopup = true,
            DailyFocusShowEveningReflectionAtWorkdayEnd = true,
            EveningReviewTime = "17:00",
            RecurringPlannedActivities = [],
            Categories = DefaultCategories.ToList(),
            CategoryColors = new Dictionary<string, string>(DefaultCategoryColors, StringComparer.OrdinalIgnoreCase),
            Projects = [],
            TimesheetViewMode = "Advanced",
            TimesheetShowProject = true,
            TimesheetShowCategory = true,
            TimesheetShowEnergyLevel = true,
            TimesheetShowStatus = true,
            FeatureShowStatus = true,
            FeatureShowNextUp = true,
            FeatureShowDashboard = true,
            FeatureShowProjects = true,
            FeatureShowCalendarEvents = true,
            FeatureShowProductivitySummary = true,
            DashboardDefaultView = "Today",
            DashboardShowFillRate = true,
            DashboardShowHpPercentage = true,
            DashboardShowLpPercentage = true,
            DashboardShowWastedTime = true,
            DashboardShowTotalPlannedHours = true,
            DashboardShowTotalActualHours = true,
            DashboardShowCompletedVsPlanned = true,
            DashboardShowTopCategories = true,
            DashboardShowTopProjects = true,
            DashboardShowTopActivities = true,
            Theme = "Light",
            FontSize = "Medium",
            PopupSize = "Small",
            PopupOpacityPercent = 100,
            PopupAlwaysOnTop = true,
            PopupShowStatusDot = true,
            PopupShowNextUp = true,
            PopupMonitorId = "Primary",
            TweekSyncRangeEndMode = "90 days from today"
        };

    private static void ApplyEnvironmentFallbacks(AppSettings settings)
    {
    }

    /// <summary>
    /// Forces each listed setting to its default when its property name does not appear anywhere in
    /// the file text. The check is a plain ordinal substring search, so the name appearing anywhere
    /// in the text counts as present.
    /// </summary>
    private static void ApplyMissingFeatureVisibilityDefaults(AppSettings settings, string json)
    {
        if (!json.Contains(nameof(AppSettings.FeatureShowStatus), StringComparison.Ordinal))
        {
            settings.FeatureShowStatus = true;
        }

        if (!json.Contains(nameof(AppSettings.FeatureShowDashboard), StringComparison.Ordinal))
        {
            settings.FeatureShowDashboard = true;
        }

        if (!json.Contains(nameof(AppSettings.FeatureShowNextUp), StringComparison.Ordinal))
        {
            settings.FeatureShowNextUp = true;
        }

        if (!json.Contains(nameof(AppSettings.FeatureShowProjects), StringComparison.Ordinal))
        {
            settings.FeatureShowProjects = true;
        }

        if (!json.Contains(nameof(AppSettings.FeatureShowCalendarEvents), StringComparison.Ordinal))
        {
            settings.FeatureShowCalendarEvents = true;
        }

        if (!json.Contains(nameof(AppSettings.FeatureShowProductivitySummary), StringComparison.Ordinal))
        {
            settings.FeatureShowProductivitySummary = true;
        }

        if (!json.Contains(nameof(AppSettings.DashboardShowCompletedVsPlanned), StringComparison.Ordinal))
        {
            settings.DashboardShowCompletedVsPlanned = true;
        }

        if (!json.Contains(nameof(AppSettings.DashboardShowTopActivities), StringComparison.Ordinal))
        {
            settings.DashboardShowTopActivities = true;
        }

        if (!json.Contains(nameof(AppSettings.DailyFocusShowCurrentGoals), StringComparison.Ordinal))
        {
            settings.DailyFocusShowCurrentGoals = true;
        }

        if (!json.Contains(nameof(AppSettings.DailyFocusGoalContextHorizons), StringComparison.Ordinal))
        {
            settings.DailyFocusGoalContextHorizons = [GoalHorizon.Weekly.ToString()];
        }

        // The default here for an existing file is "1 year from today", while a brand-new settings
        // object starts with "90 days from today".
        if (!json.Contains(nameof(AppSettings.TweekSyncRangeEndMode), StringComparison.Ordinal))
        {
            settings.TweekSyncRangeEndMode = "1 year from today";
        }
    }

    private static void Normalize(AppSettings settings)
    {
        // After normalization this flag is always false, whatever was loaded or assigned.
        if (settings.ShowDailyReviewAfterWorkdayEnd)
        {
            settings.ShowDailyReviewAfterWorkdayEnd = false;
        }

        // Free-text fields are trimmed and null becomes an empty string, so later code can test
        // them with IsNullOrWhiteSpace without null checks.
        settings.GraphClientId = (settings.GraphClientId ?? string.Empty).Trim();
        // The tenant is forced to "common" on every load and save; any stored tenant id is
        // discarded.
        settings.GraphTenantId = "common";
        settings.SignedInEmail = (settings.SignedInEmail ?? string.Empty).Trim();
        settings.LastUpdateCheckUtc = (settings.LastUpdateCheckUtc ?? string.Empty).Trim();
        settings.SkippedUpdateVersion = (settings.SkippedUpdateVersion ?? string.Empty).Trim();
        settings.WeeklyReportRecipient = (settings.WeeklyReportRecipient ?? string.Empty).Trim();
        settings.WeeklyReportDay = NormalizeOption(settings.WeeklyReportDay, ReportDayOptions, "Friday");
        settings.WeeklyReportSendTime = NormalizeTime(settings.WeeklyReportSendTime, "12:30");
        settings.WorkdayStartTime = NormalizeTime(settings.WorkdayStartTime, "05:00");
        settings.WorkdayEndTime = NormalizeTime(settings.WorkdayEndTime, "17:00");
        // Must follow the workday end normalization, because an unparseable evening review time
        // falls back to the already-cleaned end time, for example "17:00".
        settings.EveningReviewTime = NormalizeTime(settings.EveningReviewTime, settings.WorkdayEndTime);
        settings.OutlookSyncIntervalMinutes = OutlookSyncIntervalOptions.Contains(settings.OutlookSyncIntervalMinutes)
            ? settings.OutlookSyncIntervalMinutes
            : 5;
        settings.MissingActualReminder = NormalizeOption(
            settings.MissingActualReminder,
            MissingActualReminderOptions,
            "Off");
        // Volume is clamped rather than reset: 150 becomes 100 and -5 becomes 0.
        settings.PopupSoundVolume = Math.Clamp(settings.PopupSoundVolume, 0, 100);
        // Round-trips the stored horizon names through DailyFocusGoalContextService.ParseHorizons,
        // so only names that service accepts are kept, in the spelling of their ToString form.
        settings.DailyFocusGoalContextHorizons = DailyFocusGoalContextService.ParseHorizons(
                settings.DailyFocusGoalContextHorizons)
            .Select(horizon => horizon.ToString())
            .ToList();
        settings.TodoProjectList1Title = NormalizeTodoListTitle(settings.TodoProjectList1Title, "Project 1");
        settings.TodoProjectList2Title = NormalizeTodoListTitle(settings.TodoProjectList2Title, "Project 2");
        settings.TodoProjectList3Title = NormalizeTodoListTitle(settings.TodoProjectList3Title, "Project 3");
        settings.TweekCalendarId = (settings.TweekCalendarId ?? string.Empty).Trim();
        settings.TweekCalendarName = (settings.TweekCalendarName ?? string.Empty).Trim();
        settings.TweekLastConnectionTestUtc = (settings.TweekLastConnectionTestUtc ?? string.Empty).Trim();
        settings.TweekLastSyncedUtc = (settings.TweekLastSyncedUtc ?? string.Empty).Trim();
        settings.TweekLastSyncError = (settings.TweekLastSyncError ?? string.Empty).Trim();
        // Tweek sync range modes and custom dates are delegated to TweekSyncRangeService, so their
        // allowed values are defined there rather than in this class.
        settings.TweekSyncRangeStartMode = TweekSyncRangeService.NormalizeStartMode(settings.TweekSyncRangeStartMode);
        settings.TweekSyncRangeStartCustomDate = TweekSyncRangeService.NormalizeCustomDate(
            settings.TweekSyncRangeStartCustomDate);
        settings.TweekSyncRangeEndMode = TweekSyncRangeService.NormalizeEndMode(settings.TweekSyncRangeEndMode);
        settings.TweekSyncRangeEndCustomDate = TweekSyncRangeService.NormalizeCustomDate(
            settings.TweekSyncRangeEndCustomDate);
        settings.Birthday = NormalizeDate(settings.Birthday);
        settings.RecurringPlannedActivities = NormalizeRecurringPlannedActivities(settings.RecurringPlannedActivities);
        // Categories must be normalized before colors, because the color step fills a color for
        // every category in the cleaned list.
        settings.Categories = NormalizeCategories(settings.Categories);
        settings.CategoryColors = NormalizeCategoryColors(settings.CategoryColors, settings.Categories);
        settings.Projects = NormalizeProjects(settings.Projects);
        // A blank view mode resets the four column flags to shown. This must happen before
        // NormalizeOption below fills the mode, or the blank case could never be detected.
        if (string.IsNullOrWhiteSpace(settings.TimesheetViewMode))
        {
            settings.TimesheetShowProject = true;
            settings.TimesheetShowCategory = true;
            settings.TimesheetShowEnergyLevel = true;
            settings.TimesheetShowStatus = true;
        }

        settings.TimesheetViewMode = NormalizeOption(
            settings.TimesheetViewMode,
            TimesheetViewModeOptions,
            "Advanced");
        // Each stats list keeps only known ids, at most four for dashboard KPIs and five for
        // timesheet stats. A list that was never stored (null) starts from the StatsService
        // defaults for its mode.
        settings.DashboardKpisAdvanced = NormalizeStatsSelection(settings.DashboardKpisAdvanced, StatsService.KpiIds, maxCount: 4, StatsService.DefaultKpis("Advanced"));
        settings.DashboardKpisSimple = NormalizeStatsSelection(settings.DashboardKpisSimple, StatsService.KpiIds, maxCount: 4, StatsService.DefaultKpis("Simple"));
        settings.TimesheetStatsAdvanced = NormalizeStatsSelection(settings.TimesheetStatsAdvanced, StatsService.KpiIds, maxCount: 5, StatsService.DefaultKpis("Advanced"));
        settings.TimesheetStatsSimple = NormalizeStatsSelection(settings.TimesheetStatsSimple, StatsService.KpiIds, maxCount: 5, StatsService.DefaultKpis("Simple"));
        // Sections have no defaults argument, so a null list starts from the first five entries of
        // StatsService.SectionIds.
        settings.DashboardSections = NormalizeStatsSelection(settings.DashboardSections, StatsService.SectionIds, maxCount: 5);
        // As with the timesheet mode, a blank default view turns every dashboard tile on, and must
        // be checked before the view is replaced with "Today".
        if (string.IsNullOrWhiteSpace(settings.DashboardDefaultView))
        {
            settings.DashboardShowFillRate = true;
            settings.DashboardShowHpPercentage = true;
            settings.DashboardShowLpPercentage = true;
            settings.DashboardShowWastedTime = true;
            settings.DashboardShowTotalPlannedHours = true;
            settings.DashboardShowTotalActualHours = true;
            settings.DashboardShowCompletedVsPlanned = true;
            settings.DashboardShowTopCategories = true;
            settings.DashboardShowTopProjects = true;
            settings.DashboardShowTopActivities = true;
        }

        settings.DashboardDefaultView = NormalizeOption(
            settings.DashboardDefaultView,
            DashboardViewOptions,
            "Today");
        // The three popup flags are switched on only when all four appearance values are unset
        // together. One set value, such as a FontSize, leaves the flags as stored.
        if (string.IsNullOrWhiteSpace(settings.Theme) &&
            string.IsNullOrWhiteSpace(settings.FontSize) &&
            string.IsNullOrWhiteSpace(settings.PopupSize) &&
            settings.PopupOpacityPercent == 0)
        {
            settings.PopupAlwaysOnTop = true;
            settings.PopupShowStatusDot = true;
            settings.PopupShowNextUp = true;
        }

        settings.Theme = ThemeOptions[0];
        settings.FontSize = NormalizeOption(settings.FontSize, FontSizeOptions, "Medium");
        settings.PopupSize = NormalizeOption(settings.PopupSize, PopupSizeOptions, "Small");
        settings.PopupOpacityPercent = PopupOpacityOptions.Contains(settings.PopupOpacityPercent)
            ? settings.PopupOpacityPercent
            : 100;
        // The monitor id is free text, not checked against a list; it is only trimmed, with
        // "Primary" used when blank.
        settings.PopupMonitorId = string.IsNullOrWhiteSpace(settings.PopupMonitorId)
            ? "Primary"
            : settings.PopupMonitorId.Trim();
        // Stored as a round-trip "O" string in UTC, or empty when unparseable.
        settings.LastBackupUtc = NormalizeUtcTimestamp(settings.LastBackupUtc);
        settings.FloatingPopupLeft = NormalizeCoordinate(settings.FloatingPopupLeft);
        settings.FloatingPopupTop = NormalizeCoordinate(settings.FloatingPopupTop);
        // Without a signed-in account, Outlook sync and the weekly report are switched off, and
        // the early return skips defaulting the recipient.
        if (string.IsNullOrWhiteSpace(settings.SignedInEmail))
        {
            settings.OutlookSyncEnabled = false;
            settings.WeeklyReportEnabled = false;
            return;
        }

        // The recipient defaults to the signed-in address only when none is set; an explicit
        // recipient is kept.
        if (string.IsNullOrWhiteSpace(settings.WeeklyReportRecipient))
        {
            settings.WeeklyReportRecipient = settings.SignedInEmail;
        }
    }

    /// <summary>
    /// Accepts only the exact yyyy-MM-dd shape with invariant digits. Any other shape, including a
    /// time part or a single-digit month, gives null.
    /// </summary>
    private static string NormalizeDate(string? value) =>
        DateTime.TryParseExact(
            value,
            "yyyy-MM-dd",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var parsed)
            ? parsed.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : null;

    /// <summary>
    /// Input without an offset is treated as UTC, and offset input is converted to UTC. The result
    /// is the round-trip "O" form, so equal instants always serialize identically.
    /// </summary>
    private static string NormalizeUtcTimestamp(string? value)
    {
        return DateTimeOffset.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var parsed)
            ? parsed.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)
            : string.Empty;
    }

    /// <summary>
    /// Blank list titles fall back to "Project 1", "Project 2" or "Project 3", so the three lists
    /// always have a name to show.
    /// </summary>
    private static string NormalizeTodoListTitle(string? value, string fallback)
    {
        var trimmed = (value ?? string.Empty).Trim();
        return trimmed.Length == 0
            ? fallback
            : trimmed;
    }

    /// <summary>
    /// Parsing uses the current culture, and the output keeps only hours and minutes. For example
    /// "9:5" becomes "09:05", and "1.02:30" (one day plus 2h30) becomes "02:30" because the day
    /// part is dropped.
    /// </summary>
    private static string NormalizeTime(string value, string fallback) =>
        TimeSpan.TryParse(value, out var parsed)
            ? $"{parsed.Hours:00}:{parsed.Minutes:00}"
            : fallback;

    /// <summary>
    /// NaN and infinite positions become null, so the popup falls back to whatever placement null
    /// means to its caller instead of an unusable coordinate.
    /// </summary>
    private static double? NormalizeCoordinate(double? value)
    {
        return value is null || double.IsNaN(value.Value) || double.IsInfinity(value.Value)
            ? null
            : value;
    }

    /// <summary>
    /// Trims, drops blanks and removes case-insensitive duplicates, keeping the first spelling. For
    /// example [" HR", "hr", ""] becomes ["HR"].
    /// </summary>
    private static List<string> NormalizeCategories(IEnumerable<string>? categories)
    {
        var normalized = categories?
                             .Select(category => category.Trim())
                             .Where(category => !string.IsNullOrWhiteSpace(category))
                             .Distinct(StringComparer.OrdinalIgnoreCase)
                             .ToList()
                         ?? new List<string>();

        // An empty result restores the full default list, so the category list is never empty
        // after normalization.
        return normalized.Count == 0
            ? DefaultCategories.ToList()
            : normalized;
    }

    /// <summary>
    /// Cleaned the same way as categories, except that an empty list stays empty; projects have no
    /// defaults.
    /// </summary>
    private static List<string> NormalizeProjects(IEnumerable<string>? projects) =>
        projects?.Select(project => project.Trim())
                 .Where(project => !string.IsNullOrWhiteSpace(project))
                 .Distinct(StringComparer.OrdinalIgnoreCase)
                 .ToList()
        ?? [];

    /// <summary>
    /// Null entries are removed first. An entry survives only with a title, at least one recognized
    /// day, and an end time after its start, as compared through the model's StartTimeValue and
    /// EndTimeValue.
    /// </summary>
    private static List<RecurringPlannedActivity> NormalizeRecurringPlannedActivities(
        IEnumerable<RecurringPlannedActivity>? activities) =>
        activities?.Where(activity => activity is not null)
                  .Select(NormalizeRecurringPlannedActivity)
                  .Where(activity =>
                      !string.IsNullOrWhiteSpace(activity.ActivityTitle) &&
                      activity.DaysOfWeek.Count > 0 &&
                      activity.EndTimeValue > activity.StartTimeValue)
                  .ToList()
        ?? [];

    private static RecurringPlannedActivity NormalizeRecurringPlannedActivity(
        RecurringPlannedActivity activity)
    {
        // Each day is matched case-insensitively against DayOfWeekOptions. Unmatched days become
        // empty and are filtered out, and duplicates such as "Friday" and "friday" collapse to
        // one.
        var daysOfWeek = (activity.DaysOfWeek ?? [])
            .Select(day => NormalizeOption(day, DayOfWeekOptions, string.Empty))
            .Where(day => !string.IsNullOrWhiteSpace(day))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Returns a new object rather than editing the stored one. Unparseable times fall back to
        // "09:00" and "09:15", and an energy level of "hp" is rewritten as "HP".
        return new RecurringPlannedActivity
        {
            ActivityTitle = (activity.ActivityTitle ?? string.Empty).Trim(),
            StartTime = NormalizeTime(activity.StartTime, "09:00"),
            EndTime = NormalizeTime(activity.EndTime, "09:15"),
            DaysOfWeek = daysOfWeek,
            Category = (activity.Category ?? string.Empty).Trim(),
            EnergyLevel = NormalizeOption(activity.EnergyLevel, ["", "HP", "LP"], string.Empty),
            IsEnabled = activity.IsEnabled
        };
    }

    private static Dictionary<string, string> NormalizeCategoryColors(
        IDictionary<string, string>? colors,
        IReadOnlyList<string> categories)
    {
        // Keys compare case-insensitively, so "hr" and "HR" share one color; when the input has
        // both, the one enumerated later wins.
        var normalized = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (colors is not null)
        {
            // Colors for categories that are no longer in the list are kept too, so removing a
            // category does not lose its color.
            foreach (var (category, color) in colors)
            {
                var normalizedCategory = category.Trim();
                if (!string.IsNullOrWhiteSpace(normalizedCategory))
                {
                    normalized[normalizedCategory] = NormalizeColor(color);
                }
            }
        }

        // Fills only categories that still lack a color: a default category gets its palette
        // color, and any other gets "#E5E7EB".
        foreach (var category in categories)
        {
            if (!normalized.ContainsKey(category))
            {
                normalized[category] = DefaultCategoryColors.TryGetValue(category, out var color)
                    ? color
                    : "#E5E7EB";
            }
        }

        return normalized;
    }

    /// <summary>
    /// Accepts six hex digits with or without a leading '#' and returns "#" plus uppercase hex. For
    /// example "a1b2c3" becomes "#A1B2C3", while the short form "#fff" and any non-hex text become
    /// "#E5E7EB".
    /// </summary>
    public static string NormalizeColor(string? color)
    {
        var normalized = color?.Trim() ?? string.Empty;
        if (normalized.Length == 6 && normalized.All(IsHexDigit))
        {
            return "#" + normalized.ToUpperInvariant();
        }

        return normalized.Length == 7 && normalized[0] == '#' && normalized.Skip(1).All(IsHexDigit)
            ? normalized.ToUpperInvariant()
            : "#E5E7EB";
    }

    /// <summary>
    /// ASCII hex digits only; other Unicode digits fail, so such colors fall back.
    /// </summary>
    private static bool IsHexDigit(char value) =>
        value is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F';

    /// <summary>
    /// Returns the allowed list's own spelling, not the input's. " friday " maps to "Friday", and
    /// null or any unmatched value gives the fallback.
    /// </summary>
    private static string NormalizeOption(
        string? value,
        IReadOnlyList<string> allowedValues,
        string fallback) =>
        allowedValues.FirstOrDefault(option =>
            string.Equals(option, value?.Trim(), StringComparison.OrdinalIgnoreCase))
        ?? fallback;

    /// <summary>
    /// Keeps the allowed ids in their own spelling, once each and at most maxCount of them. A
    /// selection that was never stored starts from the given defaults, else the first allowed ids.
    /// </summary>
    public static List<string> NormalizeStatsSelection(
        List<string>? selection,
        IReadOnlyList<string> allowedValues,
        int maxCount,
        IReadOnlyList<string>? defaults = null) =>
        (selection ?? defaults ?? allowedValues.AsEnumerable())
            .Select(value => NormalizeOption(value, allowedValues, string.Empty))
            .Where(value => value.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .Take(maxCount)
            .ToList();

    /// <summary>
    /// The file name is fixed; only the folder varies, and it comes from DemoMode.DataDirectory.
    /// </summary>
    private static string GetSettingsPath() =>
        Path.Combine(DemoMode.DataDirectory, "settings.json");

    /// <summary>
    /// Best effort only: failing to move the file must not stop startup, since Load already has
    /// defaults ready.
    /// </summary>
    private static void TryRenameCorruptSettings(string path)
    {
        try
        {
            var directory = Path.GetDirectoryName(path);
            if (string.IsNullOrWhiteSpace(directory))
            {
                return;
            }

            Directory.CreateDirectory(directory);
            var corruptPath = Path.Combine(directory, "settings.corrupt.json");
            // overwrite: true replaces any earlier corrupt copy, so only the most recent bad file
            // is kept.
            File.Move(path, corruptPath, overwrite: true);
        }
        catch
        {
            // The app can still continue with defaults if the corrupt file cannot be renamed.
        }
    }

    /// <summary>
    /// Reads the executing assembly's metadata at call time. The first attribute whose key matches
    /// "GraphClientId" exactly, by ordinal comparison, wins.
    /// </summary>
    private static string GetConfiguredClientId()
    {
        var attribute = Assembly.GetExecutingAssembly()
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(item => string.Equals(item.Key, ClientIdMetadataKey, StringComparison.Ordinal));

        // A missing attribute or a null value both give an empty string, which lets
        // EffectiveGraphClientId fall through to its next source.
        return attribute?.Value?.Trim() ?? string.Empty;
    }
}
