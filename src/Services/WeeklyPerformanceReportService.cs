/*
 * Builds productivity reports from timesheet slots, daily focus entries and weekly goals, and
 * either emails them through the calendar service's SendMailAsync or returns them as previews.
 * Every report path first turns a date range into a WeeklyReportMetrics snapshot with
 * BuildMetricsAsync, and sometimes a second snapshot for a comparison range. Both snapshots then
 * go to one of three renderers: the automatic weekly HTML email, the configurable manual HTML
 * email, or the plain-text preview. The automatic path reads settings afresh from
 * AppSettingsService on each call. It records each sent week's Monday in a text file, so
 * SendCurrentWeekReportIfNeededAsync does not mail a listed week again. Rendering is split into
 * small StringBuilder helpers, and user text reaches the HTML through Encode.
 */
using System.Globalization;
using System.Net;
using ProductivityTimesheetApp.Data;
using ProductivityTimesheetApp.Infrastructure;
using ProductivityTimesheetApp.Models;

namespace ProductivityTimesheetApp.Services;

/// <summary>
/// Keeps no changing state of its own. Settings are reread through _settingsService.Current at each
/// use, so a change to the report options applies to the next report without recreating the
/// service.
/// </summary>
public sealed class WeeklyPerformanceReportService
{
    /// <summary>
    /// Each timesheet slot stands for a quarter hour. ToHours multiplies slot counts by this value,
    /// so 6 slots become 1.5 hours.
    /// </summary>
    private static readonly TimeSpan SlotDuration = TimeSpan.FromMinutes(15);
    private readonly ITimesheetRepository _repository;
    private readonly IDailyFocusRepository _dailyFocusRepository;
    private readonly IGoalRepository _goalRepository;
    private readonly OutlookCalendarService _outlookCalendarService;
    private readonly AppSettingsService _settingsService;

    public WeeklyPerformanceReportService(
        ITimesheetRepository repository,
        OutlookCalendarService outlookCalendarService,
        AppSettingsService settingsService)
    {
        _repository = repository;
        // The focus and goal repositories are built here against the timesheet repository's
        // DatabasePath rather than injected, so all three read the same database file.
        _dailyFocusRepository = new DailyFocusRepository(repository.DatabasePath);
        _goalRepository = new GoalRepository(repository.DatabasePath);
        _outlookCalendarService = outlookCalendarService;
        _settingsService = settingsService;
    }

    /// <summary>
    /// Returns true at any moment on the configured weekday at or after the configured send time,
    /// up to midnight. It therefore stays true across repeated checks that day, and duplicate sends
    /// are prevented by the sent-weeks file in SendCurrentWeekReportIfNeededAsync.
    /// </summary>
    public bool IsAutomaticSendDue(DateTime now)
    {
        return _settingsService.Current.WeeklyReportEnabled
            && now.DayOfWeek == _settingsService.Current.WeeklyReportDayValue
            && now.TimeOfDay >= _settingsService.Current.WeeklyReportSendTimeValue;
    }

    /// <summary>
    /// Maps any date to the Monday of its week and drops the time of day.
    /// </summary>
    public static DateTime GetWeekStart(DateTime date)
    {
        // DayOfWeek numbers Sunday as 0, so subtracting 1 and wrapping modulo 7 counts the days
        // since Monday. Wednesday gives (3-1+7)%7 = 2, Sunday gives (0-1+7)%7 = 6 and Monday gives
        // 0. The +7 keeps the left operand non-negative for Sunday.
        var daysFromMonday = ((int)date.DayOfWeek - 1 + 7) % 7;
        return date.Date.AddDays(-daysFromMonday);
    }

    /// <summary>
    /// Automatic entry point: checks the schedule, checks whether this week's Monday is already
    /// recorded, sends, then records the week. It returns true only when a mail went out.
    /// </summary>
    public async Task<bool> SendCurrentWeekReportIfNeededAsync(DateTime now)
    {
        if (!IsAutomaticSendDue(now))
        {
            return false;
        }

        var weekStart = GetWeekStart(now.Date);
        // The week key is the Monday, so any due check later in the same week finds the recorded
        // key and returns false.
        if (await HasReportBeenSentAsync(weekStart))
        {
            return false;
        }

        // The week is recorded only after sending completes. If SendReportForWeekAsync throws, for
        // example because no recipient is set, nothing is written and the next due check tries
        // again.
        await SendReportForWeekAsync(weekStart);
        await MarkReportSentAsync(weekStart);
        return true;
    }

    /// <summary>
    /// Sends the automatic weekly layout for the week containing now without reading or updating
    /// the sent-weeks file. A later scheduled check for the same week therefore still sends its own
    /// mail.
    /// </summary>
    public async Task SendCurrentWeekReportNowAsync(DateTime now)
    {
        var weekStart = GetWeekStart(now.Date);
        await SendReportForWeekAsync(weekStart);
    }

    /// <summary>
    /// Builds a request that compares the given range with a range of equal length ending the day
    /// before it, with all content options enabled.
    /// </summary>
    public Task SendReportForRangeAsync(DateTime startDate, DateTime endDate)
    {
        // The day count is inclusive, so a start and end on the same day give 1. For a range from
        // day 10 to day 16, days is 7 and the comparison runs from day 3 to day 9.
        var days = (endDate.Date - startDate.Date).Days + 1;
        var request = new ReportRequest(
            startDate.Date,
            endDate.Date,
            "Previous Period",
            startDate.Date.AddDays(-days),
            startDate.Date.AddDays(-1),
            ReportContentOptions.All);

        return SendReportAsync(request);
    }

    /// <summary>
    /// Sends the manual HTML report for any request. Unlike the automatic path, a failure while
    /// loading metrics reaches the caller; only the Daily Big 3 load absorbs its own errors.
    /// </summary>
    public async Task SendReportAsync(ReportRequest request)
    {
        // The recipient is checked before any data is loaded, so a missing address fails at once
        // with InvalidOperationException.
        var recipient = _settingsService.Current.EffectiveWeeklyReportRecipient;
        if (string.IsNullOrWhiteSpace(recipient))
        {
            throw new InvalidOperationException("Report Email Recipient is not configured.");
        }

        var currentMetrics = await BuildMetricsAsync(request.CurrentStart, request.CurrentEnd);
        // ComparisonStart and ComparisonEnd are dereferenced with ! and rely on HasComparison
        // meaning both have values. Without a comparison the renderer receives null and drops
        // every comparison column and trend.
        var previousMetrics = request.HasComparison
            ? await BuildMetricsAsync(request.ComparisonStart!.Value, request.ComparisonEnd!.Value)
            : null;
        var dailyBig3Items = await LoadDailyBig3ItemsAsync(request);
        // The subject uses FormatDateRange, so a single-day report shows one date and a longer one
        // shows both ends.
        var subject = $"Productivity report - {FormatDateRange(request.CurrentStart, request.CurrentEnd)}";
        // The title is fixed to "Report" here. The request's ComparisonMode becomes the header
        // text of the comparison column.
        var body = BuildEmailBody(currentMetrics, previousMetrics, "Report", request.ComparisonMode, request.Sections, dailyBig3Items);

        await _outlookCalendarService.SendMailAsync(recipient, subject, body);
    }

    /// <summary>
    /// Preview counterpart of SendReportForRangeAsync: builds the same previous-period request and
    /// returns plain text instead of mailing it.
    /// </summary>
    public Task<string> BuildReportPreviewAsync(DateTime startDate, DateTime endDate)
    {
        var days = (endDate.Date - startDate.Date).Days + 1;
        var request = new ReportRequest(
            startDate.Date,
            endDate.Date,
            "Previous Period",
            startDate.Date.AddDays(-days),
            startDate.Date.AddDays(-1),
            ReportContentOptions.All);

        return BuildReportPreviewAsync(request);
    }

    /// <summary>
    /// Loads the same inputs as SendReportAsync but renders them with BuildPlainTextReport. It
    /// needs no recipient, so it works before email is configured.
    /// </summary>
    public async Task<string> BuildReportPreviewAsync(ReportRequest request)
    {
        var currentMetrics = await BuildMetricsAsync(request.CurrentStart, request.CurrentEnd);
        var previousMetrics = request.HasComparison
            ? await BuildMetricsAsync(request.ComparisonStart!.Value, request.ComparisonEnd!.Value)
            : null;
        var dailyBig3Items = await LoadDailyBig3ItemsAsync(request);
        return BuildPlainTextReport(currentMetrics, previousMetrics, request.ComparisonMode, request.Sections, dailyBig3Items);
    }

    /// <summary>
    /// Sends the automatic weekly layout. The body is the same HTML that
    /// BuildAutomaticWeeklyReportPreviewAsync returns, so a preview matches what is mailed.
    /// </summary>
    private async Task SendReportForWeekAsync(DateTime weekStart)
    {
        var recipient = _settingsService.Current.EffectiveWeeklyReportRecipient;
        if (string.IsNullOrWhiteSpace(recipient))
        {
            throw new InvalidOperationException("Weekly Report Email Recipient is not configured.");
        }

        // Normalising again lets the method accept a date that is not a Monday. The report always
        // covers Monday through Sunday, the start plus 6 days.
        var start = GetWeekStart(weekStart);
        var end = start.AddDays(6);
        var subject = $"Weekly summary - {start:yyyy-MM-dd} to {end:yyyy-MM-dd}";
        var body = await BuildAutomaticWeeklyReportPreviewAsync(start);

        await _outlookCalendarService.SendMailAsync(recipient, subject, body);
    }

    /// <summary>
    /// Each input is fetched in its own try block and keeps its null or empty default on failure. A
    /// broken store therefore removes only its own section, not the whole email, and with every
    /// input missing the email still renders its header and footer.
    /// </summary>
    public async Task<string> BuildAutomaticWeeklyReportPreviewAsync(DateTime weekStart)
    {
        var start = GetWeekStart(weekStart);
        var end = start.AddDays(6);
        WeeklyReportMetrics? currentMetrics = null;
        WeeklyReportMetrics? previousMetrics = null;
        IReadOnlyList<Goal> goals = Array.Empty<Goal>();
        IReadOnlyList<DailyFocusDay> dailyFocusDays = Array.Empty<DailyFocusDay>();

        try
        {
            currentMetrics = await BuildMetricsAsync(start, end);
        }
        catch (Exception)
        {
            // The recipient still gets a useful summary even if report inputs are unavailable.
        }

        try
        {
            // The comparison week is the same Monday-to-Sunday span moved back seven days.
            previousMetrics = await BuildMetricsAsync(start.AddDays(-7), end.AddDays(-7));
        }
        catch (Exception)
        {
            // An empty or unavailable previous week should not block the whole report.
        }

        // Goals are queried only when the goals option is on. InitializeAsync runs before each
        // query so the goal store is ready before GetPeriodAsync reads weekly goals for the span.
        if (_settingsService.Current.WeeklyReportIncludeGoals)
        {
            try
            {
                await _goalRepository.InitializeAsync();
                goals = await _goalRepository.GetPeriodAsync(GoalHorizon.Weekly, start, end);
            }
            catch (Exception)
            {
                // The weekly summary remains available when the goal store is temporarily unavailable.
            }
        }

        // Daily focus entries feed four different sections. They are loaded when any of those
        // options is on and skipped entirely otherwise.
        if (_settingsService.Current.WeeklyReportIncludeBig3Summary
            || _settingsService.Current.WeeklyReportIncludeBig3Titles
            || _settingsService.Current.WeeklyReportIncludeEveningReflections
            || _settingsService.Current.WeeklyReportIncludeGratitude)
        {
            try
            {
                dailyFocusDays = await _dailyFocusRepository.GetRangeAsync(start, end);
            }
            catch (Exception)
            {
                // Daily Big 3 reflection is additive; availability of its local store
                // should not make the weekly summary unavailable.
            }
        }

        // Null metrics and empty lists are passed on unchanged; the email builder tests each one
        // before writing its section.
        return BuildAutomaticWeeklyEmail(start, end, currentMetrics, previousMetrics, goals, dailyFocusDays);
    }

    /// <summary>
    /// Reads one day at a time from the repository and awaits each call in turn, so a seven-day
    /// range makes seven GetDayAsync calls. The filled, planned, wasted and HP/LP counts use only
    /// slots inside the work window, while PlanActualMatcher.Summarize receives the full loaded
    /// slot list.
    /// </summary>
    private async Task<WeeklyReportMetrics> BuildMetricsAsync(DateTime startDate, DateTime endDate)
    {
        var allSlots = new List<TimesheetSlot>();
        // Both ends are inclusive and compared by date only. An end before the start loads no
        // slots.
        for (var date = startDate.Date; date <= endDate.Date; date = date.AddDays(1))
        {
            allSlots.AddRange(await _repository.GetDayAsync(date));
        }

        var workSlots = allSlots.Where(IsInWorkWindow).ToList();
        // A slot counts as filled when its actual activity has non-whitespace text. The planned
        // count tests the planned activity the same way.
        var filled = workSlots.Where(slot => !string.IsNullOrWhiteSpace(slot.ActualActivity)).ToList();
        var plannedCount = workSlots.Count(slot => !string.IsNullOrWhiteSpace(slot.PlannedActivity));
        var planActual = PlanActualMatcher.Summarize(allSlots);
        // Wasted time is matched by the category text "Wasted Time", ignoring case, and only among
        // filled slots, so it is always part of the actual hours.
        var wastedCount = filled.Count(slot => string.Equals(slot.Category, "Wasted Time", StringComparison.OrdinalIgnoreCase));
        // HP and LP are counted among all work-window slots, filled or not. Any other energy value
        // is ignored.
        var hpCount = workSlots.Count(slot => string.Equals(slot.EnergyLevel, "HP", StringComparison.OrdinalIgnoreCase));
        var lpCount = workSlots.Count(slot => string.Equals(slot.EnergyLevel, "LP", StringComparison.OrdinalIgnoreCase));
        // The energy percentages are shares of HP plus LP only. 6 HP and 2 LP slots give 75% and
        // 25%, however many slots have no energy level, and with neither present both are 0.
        var hpLpCount = hpCount + lpCount;
        var actualHours = ToHours(filled.Count);
        var wastedHours = ToHours(wastedCount);

        // Percentages use a 0 to 100 scale. FilledPercentage is filled slots over work-window
        // slots, so 20 of 32 gives 62.5. WastedPercentage divides hours, so 2 h wasted of 8 h
        // actual gives 25, and it is set to 0 when nothing was logged so there is no division by
        // zero.
        return new WeeklyReportMetrics
        {
            WeekStart = startDate.Date,
            WeekEnd = endDate.Date,
            TotalSlots = workSlots.Count,
            FilledSlots = filled.Count,
            FilledPercentage = Percent(filled.Count, workSlots.Count),
            PlannedHours = ToHours(plannedCount),
            PlanActualRelevantSlots = planActual.RelevantSlots,
            PlanActualPlannedSlots = planActual.PlannedSlots,
            PlanFulfillmentPercentage = planActual.FulfillmentPercentage,
            MatchedHours = ToHours(planActual.MatchedSlots),
            DifferentHours = ToHours(planActual.DifferentSlots),
            MissedHours = ToHours(planActual.MissedSlots),
            UnplannedHours = ToHours(planActual.UnplannedSlots),
            ActualHours = actualHours,
            WastedHours = wastedHours,
            WastedPercentage = actualHours <= 0 ? 0 : wastedHours * 100 / actualHours,
            HpPercentage = Percent(hpCount, hpLpCount),
            LpPercentage = Percent(lpCount, hpLpCount),
            TopCategories = BuildTopRows(filled, slot => slot.Category),
            TopProjects = BuildTopProjectRows(filled),
            TopActivities = BuildTopRows(filled, slot => slot.ActualActivity)
        };
    }

    /// <summary>
    /// The window is half-open on slot start time. With a 09:00 to 17:00 window, a slot starting at
    /// 16:45 counts and one starting at 17:00 does not. If the start setting is not before the end
    /// setting, no slot qualifies and every work-window count is zero.
    /// </summary>
    private bool IsInWorkWindow(TimesheetSlot slot)
    {
        return slot.StartTime >= _settingsService.Current.WorkdayStartTimeValue
               && slot.StartTime < _settingsService.Current.WorkdayEndTimeValue;
    }

    /// <summary>
    /// Returns an empty list both when the Daily Big 3 section is off and when the focus store
    /// throws, so renderers only need to test Count.
    /// </summary>
    private async Task<IReadOnlyList<DailyFocusBig3Item>> LoadDailyBig3ItemsAsync(ReportRequest request)
    {
        if (!request.Sections.IncludeDailyBig3)
        {
            return Array.Empty<DailyFocusBig3Item>();
        }

        try
        {
            return await _dailyFocusRepository.GetBig3ItemsAsync(request.CurrentStart, request.CurrentEnd);
        }
        catch (Exception)
        {
            // Daily Big 3 context is additive. The rest of the
            // report remains generated if its optional data is unavailable.
            return Array.Empty<DailyFocusBig3Item>();
        }
    }

    /// <summary>
    /// Ranks distinct non-blank values by hours and keeps the top five. Values are trimmed and
    /// grouped ignoring case, and each group keeps the spelling of its first occurrence: "Email",
    /// "email " and "EMAIL" merge into one row named "Email" worth 0.75 h. Ties on hours are
    /// ordered by name with the default string comparison.
    /// </summary>
    private static IReadOnlyList<WeeklyReportTopRow> BuildTopRows(
        IEnumerable<TimesheetSlot> slots,
        Func<TimesheetSlot, string> valueSelector)
    {
        return slots
            .Select(valueSelector)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .GroupBy(value => value, StringComparer.OrdinalIgnoreCase)
            .Select(group => new WeeklyReportTopRow(group.Key, ToHours(group.Count())))
            .OrderByDescending(row => row.Hours)
            .ThenBy(row => row.Name)
            .Take(5)
            .ToList();
    }

    /// <summary>
    /// Applies the BuildTopRows ranking to the Project field and returns at most five rows of
    /// trimmed names merged ignoring case.
    /// </summary>
    private static IReadOnlyList<WeeklyReportTopRow> BuildTopProjectRows(IEnumerable<TimesheetSlot> slots)
    {
        return slots
            .Select(slot => slot.Project)
            .Where(project => !string.IsNullOrWhiteSpace(project))
            .Select(project => project.Trim())
            .GroupBy(project => project, StringComparer.OrdinalIgnoreCase)
            .Select(group => new WeeklyReportTopRow(group.Key, ToHours(group.Count())))
            .OrderByDescending(row => row.Hours)
            .ThenBy(row => row.Name)
            .Take(5)
            .ToList();
    }


    /// <summary>
    /// Renders the automatic weekly email as table-based HTML with inline styles. current and
    /// previous may be null when their loads failed. Each optional section appears only when its
    /// setting is on and it has data, in a fixed order: summary cards, goals, Big 3, plan versus
    /// actual, categories, reflections, footer.
    /// </summary>
    private string BuildAutomaticWeeklyEmail(
        DateTime weekStart,
        DateTime weekEnd,
        WeeklyReportMetrics? current,
        WeeklyReportMetrics? previous,
        IReadOnlyList<Goal> goals,
        IReadOnlyList<DailyFocusDay> dailyFocusDays)
    {
        var settings = _settingsService.Current;
        // Items with blank text are dropped before counting, so the Big 3 totals and the per-day
        // lists below agree on what counts as an item.
        var big3Items = dailyFocusDays
            .SelectMany(day => day.Big3Items)
            .Where(item => !string.IsNullOrWhiteSpace(item.Text))
            .ToList();
        var completedGoals = goals.Count(goal => goal.IsCompleted);
        var completedBig3 = big3Items.Count(item => item.IsCompleted);
        // The fixed opening markup builds a centred container up to 680 pixels wide with a dark
        // header band that shows the encoded week range. The closing tags at the end of the method
        // must match these openings.
        var html = new System.Text.StringBuilder();
        html.AppendLine("<html><body style=\"margin:0;padding:0;background:#f4f5f7;font-family:Segoe UI,Arial,sans-serif;color:#16181b;\">");
        html.AppendLine("<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" style=\"background:#f4f5f7;\"><tr><td align=\"center\" style=\"padding:24px 12px;\">");
        html.AppendLine("<table role=\"presentation\" width=\"680\" cellpadding=\"0\" cellspacing=\"0\" style=\"width:100%;max-width:680px;background:#ffffff;border:1px solid #e5e7eb;\">");
        html.AppendLine("<tr><td style=\"padding:24px 28px 20px;background:#111315;color:#ffffff;\">");
        html.AppendLine("<div style=\"font-size:11px;letter-spacing:1px;color:#a7adb5;font-weight:600;\">PRODUCTIVITY TIMESHEET</div>");
        html.AppendLine("<div style=\"font-size:24px;line-height:32px;font-weight:700;margin-top:5px;\">WEEKLY SUMMARY</div>");
        html.AppendLine($"<div style=\"font-size:13px;color:#d1d5db;margin-top:4px;\">{Encode(FormatDateRangeWithTo(weekStart, weekEnd))}</div>");
        html.AppendLine("</td></tr><tr><td style=\"padding:24px 28px;\">");
        AppendAutomaticSummary(html, settings, current, goals.Count, completedGoals, big3Items.Count, completedBig3);

        // The goals list is sorted by Position. Each goal gets a check mark entity when completed
        // and an open circle otherwise.
        if (settings.WeeklyReportIncludeGoals && goals.Count > 0)
        {
            AppendSectionHeading(html, "WHAT DID I SET OUT TO ACHIEVE?", "Weekly Goals");
            html.AppendLine("<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\">");
            foreach (var goal in goals.OrderBy(goal => goal.Position))
            {
                html.AppendLine($"<tr><td style=\"padding:6px 0;color:#374151;font-size:14px;\">{(goal.IsCompleted ? "&#10003;" : "&#9675;")} {Encode(goal.Title.Trim())}</td></tr>");
            }
            html.AppendLine("</table>");
            html.AppendLine($"<div style=\"font-size:12px;color:#6b7280;margin-top:8px;\">{completedGoals} of {goals.Count} completed</div>");
        }

        // The section appears when either Big 3 option is on. The summary line and the item titles
        // are then toggled separately, so with titles off each day shows only its name and
        // completed count.
        if ((settings.WeeklyReportIncludeBig3Summary || settings.WeeklyReportIncludeBig3Titles)
            && big3Items.Count > 0)
        {
            AppendSectionHeading(html, "WHAT MATTERED EACH DAY?", "Today's Big 3");
            if (settings.WeeklyReportIncludeBig3Summary)
            {
                html.AppendLine($"<div style=\"font-size:14px;font-weight:600;color:#111827;margin-bottom:10px;\">{completedBig3} of {big3Items.Count} completed &middot; {FormatPercent(Percent(completedBig3, big3Items.Count))}</div>");
            }

            // Days are rendered in date order, and a day whose items are all blank is skipped. Day
            // names use the invariant culture, so they stay in English whatever the machine
            // culture.
            foreach (var day in dailyFocusDays.OrderBy(day => day.FocusDate))
            {
                var items = day.Big3Items
                    .Where(item => !string.IsNullOrWhiteSpace(item.Text))
                    .OrderBy(item => item.Position)
                    .ToList();
                if (items.Count == 0)
                {
                    continue;
                }

                var dayCompleted = items.Count(item => item.IsCompleted);
                html.AppendLine("<div style=\"border-top:1px solid #edf0f2;padding:9px 0;\">");
                html.AppendLine($"<span style=\"font-size:13px;font-weight:600;color:#374151;\">{Encode(day.FocusDate.ToString("dddd", CultureInfo.InvariantCulture))}</span>");
                html.AppendLine($"<span style=\"font-size:12px;color:#6b7280;margin-left:8px;\">{dayCompleted} / {items.Count}</span>");
                if (settings.WeeklyReportIncludeBig3Titles)
                {
                    foreach (var item in items)
                    {
                        html.AppendLine($"<div style=\"font-size:13px;color:#4b5563;padding:4px 0 0 12px;\">{(item.IsCompleted ? "&#10003;" : "&#9675;")} {Encode(item.Text.Trim())}</div>");
                    }
                }
                html.AppendLine("</div>");
            }
        }

        // This section needs at least one plan-relevant slot in the current week. The previous
        // column shows a dash when the previous snapshot could not be built, and
        // FormatOptionalPercent shows a dash when a fulfillment percentage has no value.
        if (settings.WeeklyReportIncludePlanActual && current is not null && current.PlanActualRelevantSlots > 0)
        {
            AppendSectionHeading(html, "HOW CLOSELY DID REALITY MATCH THE PLAN?", "Plan vs Actual");
            html.AppendLine("<table role=\"presentation\" width=\"100%\" cellpadding=\"7\" cellspacing=\"0\" style=\"border-collapse:collapse;font-size:13px;\">");
            html.AppendLine("<tr><th align=\"left\" style=\"color:#6b7280;border-bottom:1px solid #e5e7eb;\">Measure</th><th align=\"right\" style=\"color:#6b7280;border-bottom:1px solid #e5e7eb;\">This week</th><th align=\"right\" style=\"color:#6b7280;border-bottom:1px solid #e5e7eb;\">Previous week</th></tr>");
            AppendAutomaticMetricRow(html, "Plan fulfillment", FormatOptionalPercent(current.PlanFulfillmentPercentage), previous is null ? "—" : FormatOptionalPercent(previous.PlanFulfillmentPercentage));
            AppendAutomaticMetricRow(html, "Matched", FormatDuration(current.MatchedHours), previous is null ? "—" : FormatDuration(previous.MatchedHours));
            AppendAutomaticMetricRow(html, "Different", FormatDuration(current.DifferentHours), previous is null ? "—" : FormatDuration(previous.DifferentHours));
            AppendAutomaticMetricRow(html, "Missed", FormatDuration(current.MissedHours), previous is null ? "—" : FormatDuration(previous.MissedHours));
            AppendAutomaticMetricRow(html, "Unplanned", FormatDuration(current.UnplannedHours), previous is null ? "—" : FormatDuration(previous.UnplannedHours));
            html.AppendLine("</table>");
        }

        if (settings.WeeklyReportIncludeCategories && current is not null && current.TopCategories.Count > 0)
        {
            AppendSectionHeading(html, "WHERE DID MY TIME GO?", "Time by Category");
            html.AppendLine("<table role=\"presentation\" width=\"100%\" cellpadding=\"7\" cellspacing=\"0\" style=\"border-collapse:collapse;font-size:13px;\">");
            foreach (var row in current.TopCategories)
            {
                // Each category's share is its hours over all actual hours of the week, so 3 h of
                // 12 h gives 25%. Only the top five categories are listed, so the shares can add
                // up to less than 100.
                var percentage = current.ActualHours <= 0 ? 0 : row.Hours * 100 / current.ActualHours;
                html.AppendLine($"<tr><td style=\"border-top:1px solid #edf0f2;color:#374151;\">{Encode(row.Name)}</td><td align=\"right\" style=\"border-top:1px solid #edf0f2;color:#374151;\">{Encode(FormatDuration(row.Hours))}</td><td align=\"right\" style=\"border-top:1px solid #edf0f2;color:#6b7280;\">{FormatPercent(percentage)}</td></tr>");
            }
            html.AppendLine("</table>");
        }

        // Reflection and gratitude rendering, including its own empty checks, is handled by
        // AppendDailyFocusReflectionSection.
        AppendDailyFocusReflectionSection(html, settings, dailyFocusDays);

        html.AppendLine($"<div style=\"border-top:1px solid #e5e7eb;margin-top:26px;padding-top:14px;color:#9ca3af;font-size:11px;\">Generated locally by Productivity Timesheet {Encode(ApplicationInfo.DisplayVersion)}.</div>");
        html.AppendLine("</td></tr></table></td></tr></table></body></html>");
        return html.ToString();
    }

    /// <summary>
    /// Collects up to four summary cards and writes nothing when none qualify. Each card needs its
    /// setting on and a non-zero number. All cards share one table row, so they sit side by side.
    /// </summary>
    private static void AppendAutomaticSummary(
        System.Text.StringBuilder builder,
        AppSettings settings,
        WeeklyReportMetrics? metrics,
        int goalCount,
        int completedGoals,
        int big3Count,
        int completedBig3)
    {
        var cards = new List<(string Label, string Value)>();
        if (settings.WeeklyReportIncludeGoals && goalCount > 0)
        {
            cards.Add(("WEEKLY GOALS", $"{completedGoals} / {goalCount} completed"));
        }

        if (settings.WeeklyReportIncludeBig3Summary && big3Count > 0)
        {
            cards.Add(("BIG 3", $"{completedBig3} / {big3Count} completed"));
        }

        // The plan card requires planned slots, while the Plan vs Actual section in
        // BuildAutomaticWeeklyEmail requires relevant slots, so either can appear without the
        // other. The percentage is rounded to a whole number.
        if (settings.WeeklyReportIncludePlanActual && metrics is not null && metrics.PlanActualPlannedSlots > 0)
        {
            cards.Add(("PLAN VS ACTUAL", $"{metrics.PlanFulfillmentPercentage:0}% fulfilled"));
        }

        // Tracked time appears whenever some actual time was logged, whatever the settings.
        if (metrics is not null && metrics.ActualHours > 0)
        {
            cards.Add(("TRACKED TIME", FormatDuration(metrics.ActualHours)));
        }

        if (cards.Count == 0)
        {
            return;
        }

        builder.AppendLine("<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" style=\"margin-bottom:24px;border:1px solid #e5e7eb;\"><tr>");
        foreach (var card in cards)
        {
            builder.AppendLine($"<td valign=\"top\" style=\"padding:12px 14px;border-right:1px solid #e5e7eb;\"><div style=\"font-size:10px;color:#6b7280;font-weight:700;\">{Encode(card.Label)}</div><div style=\"font-size:14px;color:#111827;font-weight:600;margin-top:4px;\">{Encode(card.Value)}</div></td>");
        }

        builder.AppendLine("</tr></table>");
    }

    /// <summary>
    /// Lists the days that have enabled, non-blank gratitude or evening reflection text, in date
    /// order. The heading is written only if at least one day qualifies.
    /// </summary>
    private static void AppendDailyFocusReflectionSection(
        System.Text.StringBuilder builder,
        AppSettings settings,
        IReadOnlyList<DailyFocusDay> days)
    {
        if (!settings.WeeklyReportIncludeGratitude && !settings.WeeklyReportIncludeEveningReflections)
        {
            return;
        }

        // && binds tighter than ||, so a day qualifies when gratitude is enabled and non-blank, or
        // when reflections are enabled and non-blank.
        var entries = days
            .Where(day => settings.WeeklyReportIncludeGratitude && !string.IsNullOrWhiteSpace(day.Gratitude)
                          || settings.WeeklyReportIncludeEveningReflections && !string.IsNullOrWhiteSpace(day.EveningReflection))
            .OrderBy(day => day.FocusDate)
            .ToList();
        if (entries.Count == 0)
        {
            return;
        }

        AppendSectionHeading(builder, "WHAT CAN I LEARN FROM THE WEEK?", "Daily Reflection");

        foreach (var day in entries)
        {
            builder.AppendLine("<div style=\"border-top:1px solid #edf0f2;padding:10px 0;\">");
            // The day header uses an invariant-culture pattern of weekday, day and abbreviated
            // month, in upper case.
            builder.AppendLine($"<div style=\"font-size:12px;font-weight:700;color:#374151;\">{Encode(day.FocusDate.ToString("dddd, d MMM", CultureInfo.InvariantCulture).ToUpperInvariant())}</div>");
            if (settings.WeeklyReportIncludeGratitude && !string.IsNullOrWhiteSpace(day.Gratitude))
            {
                builder.AppendLine($"<div style=\"font-size:12px;color:#6b7280;margin-top:6px;\"><strong>Gratitude:</strong><br />{EncodeMultiline(day.Gratitude)}</div>");
            }

            if (settings.WeeklyReportIncludeEveningReflections && !string.IsNullOrWhiteSpace(day.EveningReflection))
            {
                builder.AppendLine($"<div style=\"font-size:12px;color:#6b7280;margin-top:6px;\"><strong>Reflection:</strong><br />{EncodeMultiline(day.EveningReflection)}</div>");
            }

            builder.AppendLine("</div>");
        }
    }

    /// <summary>
    /// Writes the two-line heading used by the automatic sections: a small uppercase prompt above a
    /// larger title, both encoded.
    /// </summary>
    private static void AppendSectionHeading(System.Text.StringBuilder builder, string prompt, string title)
    {
        builder.AppendLine($"<div style=\"margin-top:24px;font-size:10px;color:#8b929c;font-weight:700;letter-spacing:.5px;\">{Encode(prompt)}</div>");
        builder.AppendLine($"<div style=\"font-size:18px;line-height:24px;color:#111827;font-weight:700;margin:3px 0 10px;\">{Encode(title)}</div>");
    }

    /// <summary>
    /// Writes one three-column row. All three values are encoded here, so callers pass plain text
    /// such as "—" or "1h 30m".
    /// </summary>
    private static void AppendAutomaticMetricRow(
        System.Text.StringBuilder builder,
        string label,
        string current,
        string previous)
    {
        builder.AppendLine($"<tr><td style=\"border-top:1px solid #edf0f2;color:#374151;\">{Encode(label)}</td><td align=\"right\" style=\"border-top:1px solid #edf0f2;color:#111827;font-weight:600;\">{Encode(current)}</td><td align=\"right\" style=\"border-top:1px solid #edf0f2;color:#6b7280;\">{Encode(previous)}</td></tr>");
    }

    /// <summary>
    /// The interpolation formats the month names with the current culture.
    /// </summary>
    private static string FormatDateRangeWithTo(DateTime start, DateTime end)
    {
        return $"{start:d MMM yyyy} to {end:d MMM yyyy}";
    }

    /// <summary>
    /// Rounds to the nearest minute and shows hours and minutes. 1.75 h is 105 minutes and gives
    /// "1h 45m"; 2.0 gives "2h"; 0.25 gives "15m"; 0 gives "0m". Math.Round uses banker's rounding
    /// for exact half minutes.
    /// </summary>
    private static string FormatDuration(double hours)
    {
        var totalMinutes = (int)Math.Round(hours * 60);
        var wholeHours = totalMinutes / 60;
        var minutes = totalMinutes % 60;
        if (wholeHours > 0 && minutes > 0)
        {
            return $"{wholeHours}h {minutes}m";
        }

        return wholeHours > 0 ? $"{wholeHours}h" : $"{minutes}m";
    }

    /// <summary>
    /// Trims and encodes the text, then turns line breaks into br tags. Encoding must come first or
    /// the inserted tags would be escaped. \r\n is replaced before the single characters, so a
    /// Windows line ending gives one break, not two.
    /// </summary>
    private static string EncodeMultiline(string value)
    {
        return Encode(value.Trim()).Replace("\r\n", "<br />", StringComparison.Ordinal).Replace("\n", "<br />", StringComparison.Ordinal).Replace("\r", "<br />", StringComparison.Ordinal);
    }

    /// <summary>
    /// Renders the manual HTML report. The KPI table has four columns (KPI, current, comparison,
    /// trend) when a previous snapshot exists and two otherwise. AppendKpiRow adds the extra cells
    /// only when both previous and trend are non-null, which keeps every row matched to the header.
    /// </summary>
    private string BuildEmailBody(
        WeeklyReportMetrics current,
        WeeklyReportMetrics? previous,
        string title,
        string comparisonLabel,
        ReportContentOptions sections,
        IReadOnlyList<DailyFocusBig3Item> dailyBig3Items)
    {
        var hasComparison = previous is not null;
        var builder = new System.Text.StringBuilder();
        builder.AppendLine("<html><body style=\"margin:0;padding:0;background:#f4f5f7;color:#111827;font-family:Arial,Helvetica,sans-serif;\">");
        builder.AppendLine("<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" style=\"background:#f4f5f7;font-family:Arial,Helvetica,sans-serif;\"><tr><td align=\"center\" style=\"padding:24px 12px;\">");
        builder.AppendLine("<table role=\"presentation\" width=\"680\" cellpadding=\"0\" cellspacing=\"0\" style=\"width:100%;max-width:680px;background:#ffffff;border:1px solid #e5e7eb;font-family:Arial,Helvetica,sans-serif;\">");
        builder.AppendLine("<tr><td style=\"padding:22px 26px 18px;background:#111315;color:#ffffff;font-family:Arial,Helvetica,sans-serif;\">");
        builder.AppendLine("<div style=\"font-size:11px;line-height:16px;font-weight:bold;letter-spacing:1px;color:#a7adb5;\">PRODUCTIVITY TIMESHEET</div>");
        builder.AppendLine($"<div style=\"margin-top:4px;font-size:22px;line-height:28px;font-weight:bold;\">{Encode(title)}</div>");
        builder.AppendLine("</td></tr><tr><td style=\"padding:22px 26px 24px;font-family:Arial,Helvetica,sans-serif;font-size:13px;line-height:19px;color:#111827;\">");
        builder.AppendLine("<div style=\"font-size:11px;line-height:16px;font-weight:bold;color:#6b7280;margin-bottom:6px;\">REPORT PERIOD</div>");
        builder.AppendLine($"<div><strong>Current:</strong> {Encode(FormatDateRange(current.WeekStart, current.WeekEnd))}</div>");
        if (hasComparison)
        {
            builder.AppendLine($"<div><strong>Compare:</strong> {Encode(FormatDateRange(previous!.WeekStart, previous.WeekEnd))}</div>");
        }

        // The window line shows the configured start and end settings as text; this is the same
        // window IsInWorkWindow used to filter slots.
        builder.AppendLine($"<div><strong>Window:</strong> {_settingsService.Current.WorkdayStartTime}-{_settingsService.Current.WorkdayEndTime}</div>");

        // The KPI table is opened only when HasKpiSection holds. Each row inside it is then gated
        // by its own option.
        if (sections.HasKpiSection)
        {
            AppendManualSectionHeading(builder, "PERFORMANCE");
            builder.AppendLine("<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" style=\"border-collapse:collapse;font-family:Arial,Helvetica,sans-serif;font-size:12px;line-height:18px;\">");
            builder.AppendLine(hasComparison
                ? "<tr><th align=\"left\" style=\"padding:7px 8px;border-bottom:1px solid #dfe3e7;color:#6b7280;font-size:11px;\">KPI</th><th align=\"right\" style=\"padding:7px 8px;border-bottom:1px solid #dfe3e7;color:#6b7280;font-size:11px;\">Current</th><th align=\"right\" style=\"padding:7px 8px;border-bottom:1px solid #dfe3e7;color:#6b7280;font-size:11px;\">" + Encode(comparisonLabel) + "</th><th align=\"right\" style=\"padding:7px 8px;border-bottom:1px solid #dfe3e7;color:#6b7280;font-size:11px;\">Trend</th></tr>"
                : "<tr><th align=\"left\" style=\"padding:7px 8px;border-bottom:1px solid #dfe3e7;color:#6b7280;font-size:11px;\">KPI</th><th align=\"right\" style=\"padding:7px 8px;border-bottom:1px solid #dfe3e7;color:#6b7280;font-size:11px;\">Current</th></tr>");

            if (sections.IncludeFillRate)
            {
                AppendKpiRow(
                    builder,
                    "Filled slots",
                    FormatFillRate(current),
                    previous is null ? null : FormatFillRate(previous),
                    previous is null ? null : FormatPointDelta(current.FilledPercentage - previous.FilledPercentage));
            }

            if (sections.IncludePlannedHours)
            {
                AppendPlanActualKpiRows(builder, current, previous);
            }

            if (sections.IncludeActualHours)
            {
                AppendKpiRow(
                    builder,
                    "Total actual logged hours",
                    FormatHours(current.ActualHours),
                    previous is null ? null : FormatHours(previous.ActualHours),
                    previous is null ? null : FormatHourDelta(current.ActualHours - previous.ActualHours));
            }

            if (sections.IncludeWastedTime)
            {
                AppendKpiRow(
                    builder,
                    "Wasted Time hours",
                    FormatHours(current.WastedHours),
                    previous is null ? null : FormatHours(previous.WastedHours),
                    previous is null ? null : FormatHourDelta(current.WastedHours - previous.WastedHours));
                AppendKpiRow(
                    builder,
                    "Wasted Time percentage",
                    FormatPercent(current.WastedPercentage),
                    previous is null ? null : FormatPercent(previous.WastedPercentage),
                    previous is null ? null : FormatPointDelta(current.WastedPercentage - previous.WastedPercentage));
            }

            if (sections.IncludeHpLp)
            {
                AppendKpiRow(
                    builder,
                    "HP percentage",
                    FormatPercent(current.HpPercentage),
                    previous is null ? null : FormatPercent(previous.HpPercentage),
                    previous is null ? null : FormatPointDelta(current.HpPercentage - previous.HpPercentage));
                AppendKpiRow(
                    builder,
                    "LP percentage",
                    FormatPercent(current.LpPercentage),
                    previous is null ? null : FormatPercent(previous.LpPercentage),
                    previous is null ? null : FormatPointDelta(current.LpPercentage - previous.LpPercentage));
            }

            builder.AppendLine("</table>");
        }

        // One shared TIME BREAKDOWN heading comes before whichever of the three top lists are
        // enabled. A list with no rows prints its own empty message.
        if (sections.IncludeTopCategories
            || sections.IncludeTopProjects
            || sections.IncludeTopActivities)
        {
            AppendManualSectionHeading(builder, "TIME BREAKDOWN");
        }

        if (sections.IncludeTopCategories)
        {
            AppendManualSubheading(builder, "Top Categories");
            AppendTopRows(builder, current.TopCategories);
        }

        if (sections.IncludeTopProjects)
        {
            AppendManualSubheading(builder, "Top Projects");
            AppendTopRows(builder, current.TopProjects);
        }

        if (sections.IncludeTopActivities)
        {
            AppendManualSubheading(builder, "Top Activities");
            AppendTopRows(builder, current.TopActivities);
        }
        // Daily Big 3 is added only when requested and items were loaded. LoadDailyBig3ItemsAsync
        // already returns an empty list on failure.
        if (sections.IncludeDailyBig3 && dailyBig3Items.Count > 0)
        {
            AppendDailyBig3Html(builder, dailyBig3Items);
        }

        builder.AppendLine($"<div style=\"border-top:1px solid #e5e7eb;margin-top:24px;padding-top:12px;color:#6b7280;font-size:10px;line-height:15px;\">This report was generated by the local Productivity Timesheet app {ApplicationInfo.DisplayVersion}.</div>");
        builder.AppendLine("</td></tr></table></td></tr></table></body></html>");
        return builder.ToString();
    }

    /// <summary>
    /// Plain-text form of the manual report, used for previews. It follows the same section options
    /// as BuildEmailBody but has no KPI table, so each KPI line depends only on its own option.
    /// Comparison values are written inline after the comparison label.
    /// </summary>
    private static string BuildPlainTextReport(
        WeeklyReportMetrics current,
        WeeklyReportMetrics? previous,
        string comparisonLabel,
        ReportContentOptions sections,
        IReadOnlyList<DailyFocusBig3Item> dailyBig3Items)
    {
        var builder = new System.Text.StringBuilder();
        // The heading is always "Report", and a Compare line follows only when a previous snapshot
        // exists.
        builder.AppendLine("Report");
        builder.AppendLine($"Current: {FormatDateRange(current.WeekStart, current.WeekEnd)}");
        if (previous is not null)
        {
            builder.AppendLine($"Compare: {FormatDateRange(previous.WeekStart, previous.WeekEnd)}");
        }

        builder.AppendLine();
        if (sections.IncludeFillRate)
        {
            AppendPlainKpiRow(
                builder,
                "Filled slots",
                FormatFillRate(current),
                previous is null ? null : FormatFillRate(previous),
                previous is null ? null : FormatPointDelta(current.FilledPercentage - previous.FilledPercentage),
                comparisonLabel);
        }

        if (sections.IncludePlannedHours)
        {
            AppendPlainPlanActualRows(builder, current, previous, comparisonLabel);
        }
        if (sections.IncludeActualHours)
        {
            AppendPlainKpiRow(
                builder,
                "Total actual logged hours",
                FormatHours(current.ActualHours),
                previous is null ? null : FormatHours(previous.ActualHours),
                previous is null ? null : FormatHourDelta(current.ActualHours - previous.ActualHours),
                comparisonLabel);
        }
        if (sections.IncludeWastedTime)
        {
            AppendPlainKpiRow(
                builder,
                "Wasted Time hours",
                FormatHours(current.WastedHours),
                previous is null ? null : FormatHours(previous.WastedHours),
                previous is null ? null : FormatHourDelta(current.WastedHours - previous.WastedHours),
                comparisonLabel);
            AppendPlainKpiRow(
                builder,
                "Wasted Time percentage",
                FormatPercent(current.WastedPercentage),
                previous is null ? null : FormatPercent(previous.WastedPercentage),
                previous is null ? null : FormatPointDelta(current.WastedPercentage - previous.WastedPercentage),
                comparisonLabel);
        }
        if (sections.IncludeHpLp)
        {
            AppendPlainKpiRow(
                builder,
                "HP percentage",
                FormatPercent(current.HpPercentage),
                previous is null ? null : FormatPercent(previous.HpPercentage),
                previous is null ? null : FormatPointDelta(current.HpPercentage - previous.HpPercentage),
                comparisonLabel);
            AppendPlainKpiRow(
                builder,
                "LP percentage",
                FormatPercent(current.LpPercentage),
                previous is null ? null : FormatPercent(previous.LpPercentage),
                previous is null ? null : FormatPointDelta(current.LpPercentage - previous.LpPercentage),
                comparisonLabel);
        }
        if (sections.IncludeTopCategories)
        {
            builder.AppendLine();
            builder.AppendLine("Top Categories");
            AppendPlainTopRows(builder, current.TopCategories);
        }
        if (sections.IncludeTopProjects)
        {
            builder.AppendLine();
            builder.AppendLine("Top Projects");
            AppendPlainTopRows(builder, current.TopProjects);
        }
        if (sections.IncludeTopActivities)
        {
            builder.AppendLine();
            builder.AppendLine("Top Activities");
            AppendPlainTopRows(builder, current.TopActivities);
        }
        if (sections.IncludeDailyBig3 && dailyBig3Items.Count > 0)
        {
            AppendDailyBig3PlainText(builder, dailyBig3Items);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Writes an overall completion line, then one small table per calendar day in date order, with
    /// items sorted by Position. Grouping uses the date part of FocusDate, so items with different
    /// times on the same day share a group.
    /// </summary>
    private static void AppendDailyBig3Html(System.Text.StringBuilder builder, IReadOnlyList<DailyFocusBig3Item> items)
    {
        var completed = items.Count(item => item.IsCompleted);
        AppendManualSectionHeading(builder, "DAILY BIG 3");
        builder.AppendLine($"<div style=\"font-size:13px;line-height:19px;font-weight:bold;color:#111827;margin-bottom:8px;\">{completed} of {items.Count} completed &middot; {FormatPercent(Percent(completed, items.Count))}</div>");

        foreach (var group in items.GroupBy(item => item.FocusDate.Date).OrderBy(group => group.Key))
        {
            var dayItems = group.OrderBy(item => item.Position).ToList();
            var dayCompleted = dayItems.Count(item => item.IsCompleted);
            builder.AppendLine("<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" style=\"border-top:1px solid #e5e7eb;font-family:Arial,Helvetica,sans-serif;\">");
            builder.AppendLine($"<tr><td style=\"padding:9px 0 4px;font-size:11px;line-height:16px;font-weight:bold;color:#6b7280;\">{Encode(FormatBig3EmailDate(group.Key))}</td></tr>");
            foreach (var item in dayItems)
            {
                builder.AppendLine($"<tr><td style=\"padding:2px 0;font-size:12px;line-height:18px;color:#111827;\">{(item.IsCompleted ? "&#10003;" : "&#9675;")} {Encode(item.Text.Trim())}</td></tr>");
            }
            builder.AppendLine($"<tr><td style=\"padding:4px 0 9px;font-size:10px;line-height:15px;color:#6b7280;\">{dayCompleted} of {dayItems.Count} completed</td></tr>");
            builder.AppendLine("</table>");
        }
    }

    private static void AppendManualSectionHeading(System.Text.StringBuilder builder, string heading)
    {
        builder.AppendLine($"<div style=\"margin-top:22px;margin-bottom:8px;font-family:Arial,Helvetica,sans-serif;font-size:15px;line-height:20px;font-weight:bold;color:#111827;\">{Encode(heading)}</div>");
    }

    private static void AppendManualSubheading(System.Text.StringBuilder builder, string heading)
    {
        builder.AppendLine($"<div style=\"margin-top:12px;margin-bottom:5px;font-family:Arial,Helvetica,sans-serif;font-size:12px;line-height:18px;font-weight:bold;color:#374151;\">{Encode(heading)}</div>");
    }

    /// <summary>
    /// Plain-text counterpart of AppendDailyBig3Html. Besides each day's count it also prints that
    /// day's completion percentage, for example 2 / 3 completed · 66.7%.
    /// </summary>
    private static void AppendDailyBig3PlainText(System.Text.StringBuilder builder, IReadOnlyList<DailyFocusBig3Item> items)
    {
        var completed = items.Count(item => item.IsCompleted);
        builder.AppendLine();
        builder.AppendLine("DAILY BIG 3");
        builder.AppendLine();
        builder.AppendLine("BIG 3 COMPLETION");
        builder.AppendLine($"{completed} / {items.Count} completed");
        builder.AppendLine(FormatPercent(Percent(completed, items.Count)));
        foreach (var group in items.GroupBy(item => item.FocusDate.Date).OrderBy(group => group.Key))
        {
            var dayItems = group.OrderBy(item => item.Position).ToList();
            var dayCompleted = dayItems.Count(item => item.IsCompleted);
            builder.AppendLine();
            builder.AppendLine(FormatBig3Date(group.Key));
            foreach (var item in dayItems)
            {
                builder.AppendLine($"{(item.IsCompleted ? "✓" : "○")} {item.Text.Trim()}");
            }
            builder.AppendLine();
            builder.AppendLine($"{dayCompleted} / {dayItems.Count} completed · {FormatPercent(Percent(dayCompleted, dayItems.Count))}");
        }
    }

    /// <summary>
    /// Long uppercase invariant-culture date for plain text, with the full weekday and month names
    /// and the year.
    /// </summary>
    private static string FormatBig3Date(DateTime date)
    {
        return date.ToString("dddd, d MMMM yyyy", CultureInfo.InvariantCulture).ToUpperInvariant();
    }

    /// <summary>
    /// Short uppercase invariant-culture date for HTML, with the abbreviated weekday and month and
    /// no year.
    /// </summary>
    private static string FormatBig3EmailDate(DateTime date)
    {
        return date.ToString("ddd, d MMM", CultureInfo.InvariantCulture).ToUpperInvariant();
    }

    /// <summary>
    /// Writes "- name: hours" lines in the order given, or a single placeholder line when the list
    /// is empty.
    /// </summary>
    private static void AppendPlainTopRows(System.Text.StringBuilder builder, IReadOnlyList<WeeklyReportTopRow> rows)
    {
        if (rows.Count == 0)
        {
            builder.AppendLine("No logged time in this section.");
            return;
        }

        foreach (var row in rows)
        {
            builder.AppendLine($"- {row.Name}: {FormatHours(row.Hours)}");
        }
    }

    /// <summary>
    /// Writes one KPI row. The comparison and trend cells are written together or not at all.
    /// </summary>
    private static void AppendKpiRow(
        System.Text.StringBuilder builder,
        string label,
        string current,
        string? previous,
        string? trend)
    {
        builder.AppendLine("<tr>");
        builder.AppendLine($"<td style=\"padding:8px;border-bottom:1px solid #edf0f2;color:#374151;\">{Encode(label)}</td>");
        builder.AppendLine($"<td align=\"right\" style=\"padding:8px;border-bottom:1px solid #edf0f2;color:#111827;font-weight:bold;\">{Encode(current)}</td>");
        if (previous is not null && trend is not null)
        {
            builder.AppendLine($"<td align=\"right\" style=\"padding:8px;border-bottom:1px solid #edf0f2;color:#374151;\">{Encode(previous)}</td>");
            builder.AppendLine($"<td align=\"right\" style=\"padding:8px;border-bottom:1px solid #edf0f2;color:#374151;\">{Encode(trend)}</td>");
        }

        builder.AppendLine("</tr>");
    }

    /// <summary>
    /// Writes the five plan-versus-actual rows for the manual HTML report. Values use
    /// FormatDuration while deltas use FormatHourDelta, so a row can read "1h 30m" with a trend of
    /// "+0.5 h".
    /// </summary>
    private static void AppendPlanActualKpiRows(
        System.Text.StringBuilder builder,
        WeeklyReportMetrics current,
        WeeklyReportMetrics? previous)
    {
        // The fulfillment trend is a percentage-point difference only when both snapshots have a
        // value. With a previous snapshot but a missing value on either side it becomes a dash, so
        // the four-column row stays complete. With no previous snapshot it is null, and the row
        // shrinks to two cells.
        var fulfillmentTrend = current.PlanFulfillmentPercentage.HasValue
                               && previous?.PlanFulfillmentPercentage is { } previousFulfillment
            ? FormatPointDelta(current.PlanFulfillmentPercentage.Value - previousFulfillment)
            : previous is null ? null : "—";

        AppendKpiRow(
            builder,
            "Plan fulfillment",
            FormatOptionalPercent(current.PlanFulfillmentPercentage),
            previous is null ? null : FormatOptionalPercent(previous.PlanFulfillmentPercentage),
            fulfillmentTrend);
        AppendKpiRow(
            builder,
            "Matched",
            FormatDuration(current.MatchedHours),
            previous is null ? null : FormatDuration(previous.MatchedHours),
            previous is null ? null : FormatHourDelta(current.MatchedHours - previous.MatchedHours));
        AppendKpiRow(
            builder,
            "Different",
            FormatDuration(current.DifferentHours),
            previous is null ? null : FormatDuration(previous.DifferentHours),
            previous is null ? null : FormatHourDelta(current.DifferentHours - previous.DifferentHours));
        AppendKpiRow(
            builder,
            "Missed",
            FormatDuration(current.MissedHours),
            previous is null ? null : FormatDuration(previous.MissedHours),
            previous is null ? null : FormatHourDelta(current.MissedHours - previous.MissedHours));
        AppendKpiRow(
            builder,
            "Unplanned",
            FormatDuration(current.UnplannedHours),
            previous is null ? null : FormatDuration(previous.UnplannedHours),
            previous is null ? null : FormatHourDelta(current.UnplannedHours - previous.UnplannedHours));
    }

    /// <summary>
    /// Without both previous and trend the line is just "label: current". Otherwise the comparison
    /// label and trend follow in parentheses, for example "Missed: 2h (Previous Period: 1h 30m,
    /// Trend: +0.5 h)".
    /// </summary>
    private static void AppendPlainKpiRow(
        System.Text.StringBuilder builder,
        string label,
        string current,
        string? previous,
        string? trend,
        string comparisonLabel)
    {
        if (previous is null || trend is null)
        {
            builder.AppendLine($"{label}: {current}");
            return;
        }

        builder.AppendLine($"{label}: {current} ({comparisonLabel}: {previous}, Trend: {trend})");
    }

    /// <summary>
    /// Plain-text twin of AppendPlanActualKpiRows, with the same dash rule for fulfillment trends.
    /// </summary>
    private static void AppendPlainPlanActualRows(
        System.Text.StringBuilder builder,
        WeeklyReportMetrics current,
        WeeklyReportMetrics? previous,
        string comparisonLabel)
    {
        var fulfillmentTrend = current.PlanFulfillmentPercentage.HasValue
                               && previous?.PlanFulfillmentPercentage is { } previousFulfillment
            ? FormatPointDelta(current.PlanFulfillmentPercentage.Value - previousFulfillment)
            : previous is null ? null : "—";

        AppendPlainKpiRow(
            builder,
            "Plan fulfillment",
            FormatOptionalPercent(current.PlanFulfillmentPercentage),
            previous is null ? null : FormatOptionalPercent(previous.PlanFulfillmentPercentage),
            fulfillmentTrend,
            comparisonLabel);
        AppendPlainKpiRow(
            builder,
            "Matched",
            FormatDuration(current.MatchedHours),
            previous is null ? null : FormatDuration(previous.MatchedHours),
            previous is null ? null : FormatHourDelta(current.MatchedHours - previous.MatchedHours),
            comparisonLabel);
        AppendPlainKpiRow(
            builder,
            "Different",
            FormatDuration(current.DifferentHours),
            previous is null ? null : FormatDuration(previous.DifferentHours),
            previous is null ? null : FormatHourDelta(current.DifferentHours - previous.DifferentHours),
            comparisonLabel);
        AppendPlainKpiRow(
            builder,
            "Missed",
            FormatDuration(current.MissedHours),
            previous is null ? null : FormatDuration(previous.MissedHours),
            previous is null ? null : FormatHourDelta(current.MissedHours - previous.MissedHours),
            comparisonLabel);
        AppendPlainKpiRow(
            builder,
            "Unplanned",
            FormatDuration(current.UnplannedHours),
            previous is null ? null : FormatDuration(previous.UnplannedHours),
            previous is null ? null : FormatHourDelta(current.UnplannedHours - previous.UnplannedHours),
            comparisonLabel);
    }

    /// <summary>
    /// Writes a ranked table numbered from 1 in the order received, which BuildTopRows has already
    /// sorted by hours. An empty list becomes a grey placeholder line.
    /// </summary>
    private static void AppendTopRows(System.Text.StringBuilder builder, IReadOnlyList<WeeklyReportTopRow> rows)
    {
        if (rows.Count == 0)
        {
            builder.AppendLine("<div style=\"font-size:12px;line-height:18px;color:#6b7280;\">No logged time in this section.</div>");
            return;
        }

        builder.AppendLine("<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" style=\"font-family:Arial,Helvetica,sans-serif;font-size:12px;line-height:18px;\">");
        var rank = 1;
        foreach (var row in rows)
        {
            builder.AppendLine($"<tr><td style=\"padding:4px 0;border-bottom:1px solid #edf0f2;color:#374151;\">{rank}. {Encode(row.Name)}</td><td align=\"right\" style=\"padding:4px 0;border-bottom:1px solid #edf0f2;color:#111827;font-weight:bold;\">{FormatHours(row.Hours)}</td></tr>");
            rank++;
        }

        builder.AppendLine("</table>");
    }

    /// <summary>
    /// Shows up to two decimals with no trailing zeros: 1.5 gives "1.5 h", 2 gives "2 h" and 0.333
    /// gives "0.33 h". The decimal separator follows the current culture.
    /// </summary>
    private static string FormatHours(double hours)
    {
        return $"{hours:0.##} h";
    }

    /// <summary>
    /// A single-day range prints one date; a longer range joins start and end with an en dash. Time
    /// of day is ignored.
    /// </summary>
    public static string FormatDateRange(DateTime startDate, DateTime endDate)
    {
        var start = startDate.Date;
        var end = endDate.Date;
        return start == end ? start.ToString("d MMM yyyy", CultureInfo.InvariantCulture) : $"{start:d MMM yyyy} – {end:d MMM yyyy}";
    }

    /// <summary>
    /// Combines the percentage with the raw counts, for example "62.5% (20/32)".
    /// </summary>
    private static string FormatFillRate(WeeklyReportMetrics metrics)
    {
        return $"{FormatPercent(metrics.FilledPercentage)} ({metrics.FilledSlots}/{metrics.TotalSlots})";
    }

    /// <summary>
    /// Shows at most one decimal: 66.666 gives "66.7%" and 50 gives "50%".
    /// </summary>
    private static string FormatPercent(double percentage)
    {
        return $"{percentage:0.#}%";
    }

    /// <summary>
    /// A missing value prints as an em dash, which keeps it distinct from a real 0%.
    /// </summary>
    private static string FormatOptionalPercent(double? percentage)
    {
        return percentage.HasValue ? FormatPercent(percentage.Value) : "—";
    }

    private static string FormatHourDelta(double hours)
    {
        return FormatSigned(hours) + " h";
    }

    /// <summary>
    /// Percentage differences are labelled pp, so 62.5% against 50% gives "+12.5 pp".
    /// </summary>
    private static string FormatPointDelta(double percentagePoints)
    {
        return FormatSigned(percentagePoints) + " pp";
    }

    /// <summary>
    /// Positive values get an explicit plus sign, negative values keep their own minus, and zero
    /// prints as "0" with no sign. 1.5 gives "+1.5" and -0.25 gives "-0.25".
    /// </summary>
    private static string FormatSigned(double value)
    {
        return value > 0 ? $"+{value:0.##}" : value.ToString("0.##");
    }

    private static double ToHours(int slotCount)
    {
        return slotCount * SlotDuration.TotalHours;
    }

    /// <summary>
    /// Returns 0 instead of dividing by zero when total is 0. The division uses doubles, so 1 of 3
    /// gives 33.33 rather than 0.
    /// </summary>
    private static double Percent(int value, int total)
    {
        return total == 0 ? 0 : value * 100d / total;
    }

    /// <summary>
    /// User text placed in HTML goes through this call, which escapes characters such as &lt;, &gt;
    /// and &amp;.
    /// </summary>
    private static string Encode(string value)
    {
        return WebUtility.HtmlEncode(value);
    }

    /// <summary>
    /// Reads the whole sent-weeks file and looks for a line equal to the Monday key after trimming.
    /// A missing file means nothing has been sent yet.
    /// </summary>
    private static async Task<bool> HasReportBeenSentAsync(DateTime weekStart)
    {
        var path = GetSentReportsFilePath();
        if (!File.Exists(path))
        {
            return false;
        }

        var key = FormatWeekKey(weekStart);
        return (await File.ReadAllLinesAsync(path)).Any(line => string.Equals(line.Trim(), key, StringComparison.Ordinal));
    }

    /// <summary>
    /// Creates the data directory if needed, then appends the week key unless it is already
    /// present, so repeated calls leave one line per week.
    /// </summary>
    private static async Task MarkReportSentAsync(DateTime weekStart)
    {
        var path = GetSentReportsFilePath();
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        if (await HasReportBeenSentAsync(weekStart))
        {
            return;
        }

        await File.AppendAllTextAsync(path, FormatWeekKey(weekStart) + Environment.NewLine);
    }

    /// <summary>
    /// The key is the date as yyyy-MM-dd in the invariant culture, so the ordinal match in
    /// HasReportBeenSentAsync does not depend on machine culture.
    /// </summary>
    private static string FormatWeekKey(DateTime weekStart)
    {
        return weekStart.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The file sits under DemoMode.DataDirectory, so it moves with whichever directory that
    /// property returns.
    /// </summary>
    private static string GetSentReportsFilePath()
    {
        return Path.Combine(DemoMode.DataDirectory, "weekly-report-sent-weeks.txt");
    }

    /// <summary>
    /// Snapshot of one range's metrics. WeekStart and WeekEnd hold the range bounds even for ranges
    /// that are not weeks, and the hour fields are slot counts multiplied by 15 minutes.
    /// </summary>
    private sealed class WeeklyReportMetrics
    {
        public DateTime WeekStart { get; init; }
        public DateTime WeekEnd { get; init; }
        public int TotalSlots { get; init; }
        public int FilledSlots { get; init; }
        public double FilledPercentage { get; init; }
        public double PlannedHours { get; init; }
        public int PlanActualRelevantSlots { get; init; }
        public int PlanActualPlannedSlots { get; init; }
        /// <summary>
        /// Copied from the matcher's nullable result. The renderers show a dash when it is null.
        /// </summary>
        public double? PlanFulfillmentPercentage { get; init; }
        public double MatchedHours { get; init; }
        public double DifferentHours { get; init; }
        public double MissedHours { get; init; }
        public double UnplannedHours { get; init; }
        public double ActualHours { get; init; }
        public double WastedHours { get; init; }
        public double WastedPercentage { get; init; }
        public double HpPercentage { get; init; }
        public double LpPercentage { get; init; }
        /// <summary>
        /// Each top list is empty by default and holds at most five rows once BuildMetricsAsync
        /// fills it.
        /// </summary>
        public IReadOnlyList<WeeklyReportTopRow> TopCategories { get; init; } = Array.Empty<WeeklyReportTopRow>();
        public IReadOnlyList<WeeklyReportTopRow> TopProjects { get; init; } = Array.Empty<WeeklyReportTopRow>();
        public IReadOnlyList<WeeklyReportTopRow> TopActivities { get; init; } = Array.Empty<WeeklyReportTopRow>();
    }

    /// <summary>
    /// One ranked entry: the trimmed name of the group's first occurrence and its total hours.
    /// </summary>
    private sealed record WeeklyReportTopRow(string Name, double Hours);
}
