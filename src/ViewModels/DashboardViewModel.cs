/*
 * Builds the dashboard's KPI cards and insight sections for a chosen date range. It reads
 * timesheet slots one day at a time, reads Big 3 items separately, and passes both to
 * StatsService. Changing the range option reloads the data, and so does changing either date while
 * in Custom mode. Each load takes a version number, and it stops or skips UI updates once a newer
 * load has started. A failed Big 3 read swaps only the Big 3 card and section for placeholders,
 * while any other failure clears both collections and shows a message.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ProductivityTimesheetApp.Data;
using ProductivityTimesheetApp.Infrastructure;
using ProductivityTimesheetApp.Models;
using ProductivityTimesheetApp.Services;

namespace ProductivityTimesheetApp.ViewModels;

public sealed class DashboardViewModel : ObservableObject
{
    private readonly ITimesheetRepository _repository;
    private readonly IDailyFocusRepository _dailyFocusRepository;
    private readonly AppSettingsService _settingsService;
    private readonly AsyncRelayCommand _refreshCommand;
    private string _selectedDateRange;
    private DateTime? _customStartDate;
    private DateTime? _customEndDate;
    private bool _isBusy;
    /// <summary>
    /// Incremented at the start of every LoadAsync. A load that finds a different value after an
    /// await knows a newer load has replaced it.
    /// </summary>
    private int _loadVersion;
    private string _dateRangeText = string.Empty;
    private string _validationMessage = string.Empty;

    public DashboardViewModel(ITimesheetRepository repository, AppSettingsService settingsService)
    {
        _repository = repository;
        // Built from the timesheet repository's database path, so both repositories are pointed at
        // the same path.
        _dailyFocusRepository = new DailyFocusRepository(repository.DatabasePath);
        _settingsService = settingsService;
        _selectedDateRange = settingsService.Current.DashboardDefaultView;
        var today = DemoMode.Today;
        // Custom dates start as the first of the current month through today.
        _customStartDate = new DateTime(today.Year, today.Month, 1);
        _customEndDate = today;
        _refreshCommand = new AsyncRelayCommand(LoadAsync);
    }

    public IReadOnlyList<string> DateRangeOptions => AppSettingsService.DashboardViewOptions;
    public ObservableCollection<StatCard> KpiCards { get; } = [];
    public ObservableCollection<StatSection> InsightSections { get; } = [];
    public IReadOnlyDictionary<string, Brush> CategoryBrushes { get; private set; } =
        new Dictionary<string, Brush>(StringComparer.OrdinalIgnoreCase);
    public ICommand RefreshCommand => _refreshCommand;

    public string SelectedDateRange
    {
        get => _selectedDateRange;
        set
        {
            if (SetProperty(ref _selectedDateRange, value))
            {
                OnPropertyChanged(nameof(IsCustomRange));
                OnPropertyChanged(nameof(CustomRangeVisibility));
                // Reloads without awaiting. LoadAsync catches its own failures, and _loadVersion
                // sorts out overlapping calls.
                _ = LoadAsync();
            }
        }
    }

    public DateTime? CustomStartDate
    {
        get => _customStartDate;
        set
        {
            // Date edits reload only in Custom mode, because the other ranges ignore these values.
            if (SetProperty(ref _customStartDate, value) && IsCustomRange)
            {
                _ = LoadAsync();
            }
        }
    }

    public DateTime? CustomEndDate
    {
        get => _customEndDate;
        set
        {
            if (SetProperty(ref _customEndDate, value) && IsCustomRange)
            {
                _ = LoadAsync();
            }
        }
    }

    public bool IsCustomRange =>
        string.Equals(SelectedDateRange, "Custom", StringComparison.OrdinalIgnoreCase);
    public Visibility CustomRangeVisibility => IsCustomRange ? Visibility.Visible : Visibility.Collapsed;
    public string DateRangeText { get => _dateRangeText; private set => SetProperty(ref _dateRangeText, value); }
    public string ValidationMessage
    {
        get => _validationMessage;
        private set
        {
            if (SetProperty(ref _validationMessage, value))
            {
                OnPropertyChanged(nameof(ValidationVisibility));
            }
        }
    }
    public Visibility ValidationVisibility =>
        string.IsNullOrEmpty(ValidationMessage) ? Visibility.Collapsed : Visibility.Visible;
    public bool IsBusy { get => _isBusy; private set => SetProperty(ref _isBusy, value); }

    public async Task LoadAsync()
    {
        var version = ++_loadVersion;
        var (startDate, endDate) = GetDateRange();
        // Only Custom can be invalid. GetDateRange puts today in place of a missing date, so the
        // HasValue checks are what catch that case. IsBusy is cleared here because the earlier
        // load's finally block sees a newer version and leaves it alone.
        if (IsCustomRange && (!CustomStartDate.HasValue || !CustomEndDate.HasValue || startDate > endDate))
        {
            ValidationMessage = "Choose a valid From and To date.";
            IsBusy = false;
            return;
        }

        ValidationMessage = string.Empty;
        IsBusy = true;
        try
        {
            var slots = new List<TimesheetSlot>();
            // Makes one repository call per day, including endDate, so a month range means up to
            // 31 awaits in a row. Checking the version after each one lets a stale load stop
            // early.
            for (var date = startDate; date <= endDate; date = date.AddDays(1))
            {
                slots.AddRange(await _repository.GetDayAsync(date));
                if (version != _loadVersion)
                {
                    return;
                }
            }

            var big3Unavailable = false;
            IReadOnlyList<DailyFocusBig3Item> big3Items;
            // A Big 3 failure is kept apart so the time-based stats still render.
            try
            {
                big3Items = await _dailyFocusRepository.GetBig3ItemsAsync(startDate, endDate);
            }
            catch (Exception big3Exception)
            {
                big3Items = Array.Empty<DailyFocusBig3Item>();
                big3Unavailable = true;
                App.LogStartupException("Dashboard Big 3 loading failed", big3Exception);
            }

            // Checked again after the Big 3 await, before any UI state is changed.
            if (version != _loadVersion)
            {
                return;
            }

            var snapshot = StatsService.Calculate(slots, big3Items);
            var settings = _settingsService.Current;
            CategoryBrushes = BuildCategoryBrushes(settings.CategoryColors);
            OnPropertyChanged(nameof(CategoryBrushes));

            // A "Simple" view mode, in any letter case, uses the simple KPI list, and every other
            // value uses the advanced list.
            var kpiIds = string.Equals(settings.TimesheetViewMode, "Simple", StringComparison.OrdinalIgnoreCase)
                ? settings.DashboardKpisSimple
                : settings.DashboardKpisAdvanced;
            KpiCards.Clear();
            foreach (var card in StatsService.Cards(kpiIds, snapshot, 4))
            {
                // When Big 3 failed, that card is copied with a dash and a note instead of showing
                // a value computed from the empty list.
                KpiCards.Add(big3Unavailable && card.Id == StatsService.Big3Completion
                    ? card with { Value = "—", Detail = "Big 3 unavailable" }
                    : card);
            }

            InsightSections.Clear();
            foreach (var id in settings.DashboardSections)
            {
                // Section ids from settings that StatsService doesn't list are skipped, and the
                // match is case-sensitive.
                if (StatsService.SectionIds.Contains(id, StringComparer.Ordinal))
                {
                    InsightSections.Add(big3Unavailable && id == StatsService.Big3Section
                        ? new StatSection(id, "Big 3 History", [new StatRow("Big 3 unavailable", "—", 0, false)])
                        : StatsService.Section(id, snapshot));
                }
            }

            DateRangeText = DateFormats.Range(startDate, endDate);
        }
        catch (Exception ex)
        {
            // Only the current load clears the collections and shows the error, so a stale failure
            // can't wipe out newer results. Logging happens either way.
            if (version == _loadVersion)
            {
                ValidationMessage = "Dashboard data could not be loaded.";
                KpiCards.Clear();
                InsightSections.Clear();
            }

            App.LogStartupException("Dashboard stats loading failed", ex);
        }
        finally
        {
            // Only the newest load clears IsBusy, so the busy state stays on while a later load is
            // still running.
            if (version == _loadVersion)
            {
                IsBusy = false;
            }
        }
    }

    private (DateTime Start, DateTime End) GetDateRange()
    {
        var today = DemoMode.Today;
        // Weeks start on Monday. Sunday (0) gives (0+6)%7 = 6 days back, and Wednesday (3) gives 2
        // days back, so the range runs Monday through Sunday.
        var weekStart = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
        // Option names must match exactly. Any other value gives a single day, today.
        return SelectedDateRange switch
        {
            "This Week" => (weekStart, weekStart.AddDays(6)),
            "This Month" => (new DateTime(today.Year, today.Month, 1),
                new DateTime(today.Year, today.Month, DateTime.DaysInMonth(today.Year, today.Month))),
            "Custom" => ((CustomStartDate ?? today).Date, (CustomEndDate ?? today).Date),
            _ => (today, today)
        };
    }

    /// <summary>
    /// Parses each colour string with ColorConverter into a frozen brush, keyed by category name
    /// ignoring case. Blank category names and colours that fail to parse are left out. Frozen
    /// brushes can't be changed and can be shared across threads.
    /// </summary>
    private static IReadOnlyDictionary<string, Brush> BuildCategoryBrushes(IReadOnlyDictionary<string, string> categoryColors)
    {
        var brushes = new Dictionary<string, Brush>(StringComparer.OrdinalIgnoreCase);
        foreach (var (category, color) in categoryColors)
        {
            if (string.IsNullOrWhiteSpace(category))
            {
                continue;
            }

            try
            {
                var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
                brush.Freeze();
                brushes[category] = brush;
            }
            catch
            {
                // Invalid colour values are skipped.
            }
        }

        return brushes;
    }
}
