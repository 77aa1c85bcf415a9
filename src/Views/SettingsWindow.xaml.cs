/*
 * Lets the user edit application settings on a private copy and writes them back only on Save. The
 * constructor clones settings.Current through a JSON round trip, binds the clone as DataContext
 * and renders list settings as text: one category or project per line, recurring rules as
 * pipe-separated lines, stat and section ids comma-separated. Sign-in and sign-out go straight to
 * OutlookCalendarService, which works on the shared settings, and only the resulting email flows
 * back into the copy. Save parses the text boxes back into the copy, copies the edited fields onto
 * the shared settings, saves them, then stores the Tweek API key; an error leaves the dialog open.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using ProductivityTimesheetApp.Services;

namespace ProductivityTimesheetApp.Views;

/// <summary>
/// Edits a copy of the settings, so Cancel changes nothing. Save copies the edited values back into
/// the shared settings, saves them and the Tweek API key, and closes with DialogResult true.
/// </summary>
public partial class SettingsWindow : Window
{
    private readonly AppSettingsService _settings;
    private readonly OutlookCalendarService _outlook;
    private readonly TweekCredentialStore _tweekCredentials;
    /// <summary>
    /// Independent of settings.Current until Save; bound fields edit it directly, while the
    /// text-box lists are parsed into it only on Save.
    /// </summary>
    private readonly AppSettings _copy;

    public SettingsWindow(
        AppSettingsService settings,
        OutlookCalendarService outlook,
        TweekCredentialStore tweekCredentials)
    {
        InitializeComponent();
        _settings = settings;
        _outlook = outlook;
        _tweekCredentials = tweekCredentials;
        // The round trip gives separate list and dictionary instances; any property JsonSerializer
        // does not write comes back at its default.
        _copy = JsonSerializer.Deserialize<AppSettings>(JsonSerializer.Serialize(settings.Current))!;
        DataContext = _copy;
        // Appearance comes from the shared settings as they stand when the window opens; theme or
        // font size edits in the copy are not applied here.
        AppearanceService.Apply(this, settings.Current, true);
        // A category with a colour is shown as its name and hex colour, e.g. "Deep work #3366FF",
        // the form the regex in Save_Click reads back.
        CategoriesBox.Text = string.Join(Environment.NewLine, (_copy.Categories ?? []).Select(category =>
            _copy.CategoryColors?.TryGetValue(category, out var color) == true ? $"{category} {color}" : category));
        ProjectsBox.Text = string.Join(Environment.NewLine, _copy.Projects ?? []);
        // Each rule becomes "title | start | end | days | category | energy | off"; empty middle
        // fields stay in place so positions hold, and only trailing ones are trimmed, e.g. an
        // enabled rule with no energy level shows as "Standup | 09:00 | 09:15 | Monday, Tuesday |
        // Meetings".
        RecurringBox.Text = string.Join(Environment.NewLine, (_copy.RecurringPlannedActivities ?? []).Select(rule =>
            string.Join(" | ", rule.ActivityTitle, rule.StartTime, rule.EndTime, string.Join(", ", rule.DaysOfWeek), rule.Category, rule.EnergyLevel, rule.IsEnabled ? "" : "off").TrimEnd(' ', '|')));
        StatIdsText.Text = "Cards, comma-separated, from: " + string.Join(", ", StatsService.KpiIds);
        SectionIdsText.Text = "Sections, comma-separated, from: " + string.Join(", ", StatsService.SectionIds);
        TimesheetStatsAdvancedBox.Text = string.Join(", ", _copy.TimesheetStatsAdvanced ?? []);
        TimesheetStatsSimpleBox.Text = string.Join(", ", _copy.TimesheetStatsSimple ?? []);
        DashboardKpisAdvancedBox.Text = string.Join(", ", _copy.DashboardKpisAdvanced ?? []);
        DashboardKpisSimpleBox.Text = string.Join(", ", _copy.DashboardKpisSimple ?? []);
        DashboardSectionsBox.Text = string.Join(", ", _copy.DashboardSections ?? []);
        GoalContextHorizonsBox.Text = string.Join(", ", _copy.DailyFocusGoalContextHorizons ?? []);
        // A missing stored key shows as an empty box, which Save turns back into null.
        TweekApiKeyBox.Password = tweekCredentials.Load() ?? string.Empty;
        ShowSignedInEmail();
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        // Sign-in reads the client id from the shared settings, so the edited one is applied first.
        _settings.Current.GraphClientId = _copy.GraphClientId;
        await RunAccountActionAsync(_outlook.SignInAsync, "Sign in");
    }

    private async void SignOut_Click(object sender, RoutedEventArgs e) =>
        await RunAccountActionAsync(_outlook.SignOutAsync, "Sign out");

    /// <summary>
    /// The service saves the settings itself; the copy only takes over the resulting address.
    /// </summary>
    private async Task RunAccountActionAsync(Func<Task> action, string title)
    {
        // Disabled for the whole action so sign-in and sign-out cannot overlap.
        AccountButtons.IsEnabled = false;
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            // The error is shown and the window stays open; the finally block still refreshes the
            // address.
            MessageBox.Show(this, ex.Message, title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Runs on success and failure alike, so the copy and the label show whatever address
            // the service left in the shared settings; Save does not copy SignedInEmail back.
            _copy.SignedInEmail = _settings.Current.SignedInEmail;
            ShowSignedInEmail();
            AccountButtons.IsEnabled = true;
        }
    }

    private void ShowSignedInEmail() =>
        SignedInEmailText.Text = string.IsNullOrWhiteSpace(_copy.SignedInEmail) ? "Not signed in" : _copy.SignedInEmail;

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // A trailing "#RRGGBB" on a category line is its colour; any other "#…" belongs to the name.
        var categories = SplitLines(CategoriesBox.Text)
            .Select(line => Regex.Match(line, @"^(.+?)\s+(#[0-9A-Fa-f]{6})$") is { Success: true } match
                ? (Name: match.Groups[1].Value, Color: match.Groups[2].Value)
                : (Name: line, Color: (string?)null))
            .ToList();
        // Example: "Deep work #3366FF" gives name "Deep work" and colour "#3366FF"; "#1 Focus" or
        // "Deep work #36F" stay whole names without a colour.
        _copy.Categories = categories.Select(category => category.Name).ToList();
        // Names are matched ignoring case and the last colour wins: "Admin #111111" then "admin
        // #222222" give one key "Admin" with "#222222"; the category list itself keeps both lines.
        _copy.CategoryColors = categories.Where(category => category.Color is not null)
            .GroupBy(category => category.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last().Color!, StringComparer.OrdinalIgnoreCase);
        // One project per non-blank line, trimmed.
        _copy.Projects = SplitLines(ProjectsBox.Text);
        // AppSettingsService drops rules without a title, a valid day or an end after the start.
        _copy.RecurringPlannedActivities = SplitLines(RecurringBox.Text)
            .Select(line => line.Split('|', StringSplitOptions.TrimEntries))
            .Select(fields => new RecurringPlannedActivity
            {
                ActivityTitle = fields[0],
                StartTime = fields.ElementAtOrDefault(1) ?? string.Empty,
                EndTime = fields.ElementAtOrDefault(2) ?? string.Empty,
                DaysOfWeek = SplitList(fields.ElementAtOrDefault(3) ?? string.Empty),
                Category = fields.ElementAtOrDefault(4) ?? string.Empty,
                EnergyLevel = fields.ElementAtOrDefault(5) ?? string.Empty,
                IsEnabled = !string.Equals(fields.ElementAtOrDefault(6), "off", StringComparison.OrdinalIgnoreCase)
            })
            .ToList();
        // SplitList trims and drops empty items, so "focus, , hours" gives two ids; ids are not
        // checked against StatsService's lists here.
        _copy.TimesheetStatsAdvanced = SplitList(TimesheetStatsAdvancedBox.Text);
        _copy.TimesheetStatsSimple = SplitList(TimesheetStatsSimpleBox.Text);
        _copy.DashboardKpisAdvanced = SplitList(DashboardKpisAdvancedBox.Text);
        _copy.DashboardKpisSimple = SplitList(DashboardKpisSimpleBox.Text);
        _copy.DashboardSections = SplitList(DashboardSectionsBox.Text);
        _copy.DailyFocusGoalContextHorizons = SplitList(GoalContextHorizonsBox.Text);
        // Runs before SaveAsync, so if saving throws the shared settings already hold the edited
        // values in memory.
        CopyEditedValues(_copy, _settings.Current);
        try
        {
            await _settings.SaveAsync();
            // A blank key is stored as null rather than as empty text; the key is saved only after
            // the settings save succeeds.
            var key = TweekApiKeyBox.Password.Trim();
            _tweekCredentials.Save(key.Length == 0 ? null : key);
            // Setting DialogResult closes the window and makes ShowDialog return true.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Settings", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The boxes are filled with Environment.NewLine; splitting on '\n' alone works because
    /// TrimEntries also strips the '\r' of a Windows line break.
    /// </summary>
    private static List<string> SplitLines(string text) =>
        text.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();

    private static List<string> SplitList(string text) =>
        text.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();

    /// <summary>
    /// Only the values this window shows; the rest of AppSettings is state other parts of the
    /// program keep (sign-in, sync times, popup position …) and is left as it is.
    /// </summary>
    private static void CopyEditedValues(AppSettings from, AppSettings to)
    {
        // Values are assigned by reference, so the shared settings take over the copy's lists and
        // dictionary; a setting added to the window must also be added here or Save leaves it
        // unchanged.
        to.GraphClientId = from.GraphClientId;
        to.WorkdayStartTime = from.WorkdayStartTime;
        to.WorkdayEndTime = from.WorkdayEndTime;
        to.EveningReviewTime = from.EveningReviewTime;
        to.TimesheetViewMode = from.TimesheetViewMode;
        to.TimesheetShowProject = from.TimesheetShowProject;
        to.TimesheetShowCategory = from.TimesheetShowCategory;
        to.TimesheetShowEnergyLevel = from.TimesheetShowEnergyLevel;
        to.TimesheetShowStatus = from.TimesheetShowStatus;
        to.Categories = from.Categories;
        to.CategoryColors = from.CategoryColors;
        to.RecurringPlannedActivities = from.RecurringPlannedActivities;
        to.TimesheetStatsAdvanced = from.TimesheetStatsAdvanced;
        to.TimesheetStatsSimple = from.TimesheetStatsSimple;
        to.DashboardKpisAdvanced = from.DashboardKpisAdvanced;
        to.DashboardKpisSimple = from.DashboardKpisSimple;
        to.DashboardSections = from.DashboardSections;
        to.DailyFocusGoalContextHorizons = from.DailyFocusGoalContextHorizons;
        to.Projects = from.Projects;
        to.PopupSize = from.PopupSize;
        to.PopupOpacityPercent = from.PopupOpacityPercent;
        to.PopupAlwaysOnTop = from.PopupAlwaysOnTop;
        to.PopupShowStatusDot = from.PopupShowStatusDot;
        to.PopupShowNextUp = from.PopupShowNextUp;
        to.NewSlotSoundEnabled = from.NewSlotSoundEnabled;
        to.PopupSoundVolume = from.PopupSoundVolume;
        to.MissingActualReminder = from.MissingActualReminder;
        to.FontSize = from.FontSize;
        to.Theme = from.Theme;
        to.OutlookSyncEnabled = from.OutlookSyncEnabled;
        to.OutlookSyncIntervalMinutes = from.OutlookSyncIntervalMinutes;
        to.WeeklyReportEnabled = from.WeeklyReportEnabled;
        to.WeeklyReportRecipient = from.WeeklyReportRecipient;
        to.WeeklyReportDay = from.WeeklyReportDay;
        to.WeeklyReportSendTime = from.WeeklyReportSendTime;
        to.WeeklyReportIncludeGoals = from.WeeklyReportIncludeGoals;
        to.WeeklyReportIncludeBig3Summary = from.WeeklyReportIncludeBig3Summary;
        to.WeeklyReportIncludeBig3Titles = from.WeeklyReportIncludeBig3Titles;
        to.WeeklyReportIncludePlanActual = from.WeeklyReportIncludePlanActual;
        to.WeeklyReportIncludeCategories = from.WeeklyReportIncludeCategories;
        to.WeeklyReportIncludeEveningReflections = from.WeeklyReportIncludeEveningReflections;
        to.WeeklyReportIncludeGratitude = from.WeeklyReportIncludeGratitude;
        to.DailyFocusShowAtWorkdayStart = from.DailyFocusShowAtWorkdayStart;
        to.DailyFocusAskForGratitude = from.DailyFocusAskForGratitude;
        to.DailyFocusAskForBig3 = from.DailyFocusAskForBig3;
        to.DailyFocusShowCurrentGoals = from.DailyFocusShowCurrentGoals;
        to.DailyFocusShowBig3InPopup = from.DailyFocusShowBig3InPopup;
        to.DailyFocusShowEveningReflectionAtWorkdayEnd = from.DailyFocusShowEveningReflectionAtWorkdayEnd;
        to.FeatureShowNextUp = from.FeatureShowNextUp;
        to.FeatureShowDashboard = from.FeatureShowDashboard;
        to.TodoShowTab = from.TodoShowTab;
        to.TodoShowSplitButton = from.TodoShowSplitButton;
        to.TodoShowCompleted = from.TodoShowCompleted;
        to.TodoProjectList1Title = from.TodoProjectList1Title;
        to.TodoProjectList2Title = from.TodoProjectList2Title;
        to.TodoProjectList3Title = from.TodoProjectList3Title;
        // The Tweek API key is not part of these settings; Save_Click stores it through
        // TweekCredentialStore.
        to.TweekIntegrationEnabled = from.TweekIntegrationEnabled;
        to.TweekCalendarId = from.TweekCalendarId;
        to.TweekCalendarName = from.TweekCalendarName;
        to.TweekSyncRangeStartMode = from.TweekSyncRangeStartMode;
        to.TweekSyncRangeStartCustomDate = from.TweekSyncRangeStartCustomDate;
        to.TweekSyncRangeEndMode = from.TweekSyncRangeEndMode;
        to.TweekSyncRangeEndCustomDate = from.TweekSyncRangeEndCustomDate;
        to.DashboardDefaultView = from.DashboardDefaultView;
        to.BackupReminderEnabled = from.BackupReminderEnabled;
    }
}
