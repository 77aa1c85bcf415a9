/*
 * Backs the goals screen: it loads goals and categories through IGoalRepository, keeps them in
 * in-memory lists, and exposes them as observable collections plus computed text and Visibility
 * properties for bindings. Three views share the data. The period view shows one selected period,
 * held in _periodGoals and filtered into Goals. The matrix shows one period per horizon, held in
 * _matrixGoals and built into MatrixRows. The overview is built from the matrix lists into
 * OverviewGoals, HorizonTabs and LadderItems. Every repository write runs inside
 * RunExclusiveAsync, which admits one operation at a time and turns exceptions into ErrorMessage;
 * the private Core methods assume that gate is already held. Most goal writes end with
 * ReloadGoalsCoreAsync, which reloads period, matrix and overview in that order, and derived
 * properties are then raised by hand because computed getters do not notify on their own.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using ProductivityTimesheetApp.Data;
using ProductivityTimesheetApp.Infrastructure;
using ProductivityTimesheetApp.Models;
using ProductivityTimesheetApp.Services;

namespace ProductivityTimesheetApp.ViewModels;

/// <summary>
/// Derives from ObservableObject, whose SetProperty and OnPropertyChanged drive every binding
/// update here; the bool that SetProperty returns gates the follow-up notifications in the setters
/// below.
/// </summary>
public sealed class WeeklyGoalsViewModel : ObservableObject
{
    private readonly IGoalRepository _repository;
    private readonly AppSettingsService _settingsService;
    /// <summary>
    /// Admits one operation at a time. SemaphoreSlim is not reentrant, so code already running
    /// inside RunExclusiveAsync must call the Core methods directly and never a public method that
    /// enters the gate, or it would wait on itself forever.
    /// </summary>
    private readonly SemaphoreSlim _operationGate = new(1, 1);
    /// <summary>
    /// Goals of the selected horizon and period, ordered by Position. Goals is this list filtered
    /// by category, while the progress counts read this list directly and so ignore the filter.
    /// </summary>
    private readonly List<Goal> _periodGoals = [];
    /// <summary>
    /// One list per horizon for the period the matrix currently shows for that horizon. Every
    /// horizon key is present from the start, so indexing by any of the seven horizons never
    /// misses. The overview is built from these lists, not from _periodGoals.
    /// </summary>
    private readonly Dictionary<GoalHorizon, List<Goal>> _matrixGoals = new()
    {
        [GoalHorizon.Weekly] = [],
        [GoalHorizon.Monthly] = [],
        [GoalHorizon.Quarterly] = [],
        [GoalHorizon.ThreeYear] = [],
        [GoalHorizon.Yearly] = [],
        [GoalHorizon.FiveYear] = [],
        [GoalHorizon.TenYear] = [],
    };
    /// <summary>
    /// Remembers, per horizon, the start of the period last shown, beginning with the period that
    /// holds DemoMode.Today. Yearly and multi-year anchors are computed from January 1 of the
    /// current year. The yearly entry tracks only calendar years; in age mode the year is tracked
    /// by _selectedAge instead.
    /// </summary>
    private readonly Dictionary<GoalHorizon, DateTime> _periodAnchors = new()
    {
        [GoalHorizon.Weekly] = GoalPeriodService.GetWeeklyPeriod(DemoMode.Today).StartDate,
        [GoalHorizon.Monthly] = GoalPeriodService.GetMonthlyPeriod(DemoMode.Today).StartDate,
        [GoalHorizon.Quarterly] = GoalPeriodService.GetQuarterlyPeriod(DemoMode.Today).StartDate,
        [GoalHorizon.ThreeYear] = GoalPeriodService.GetThreeYearPeriod(new DateTime(DemoMode.Today.Year, 1, 1)).StartDate,
        [GoalHorizon.Yearly] = GoalPeriodService.GetCalendarYearPeriod(DemoMode.Today.Year).StartDate,
        [GoalHorizon.FiveYear] = GoalPeriodService.GetFiveYearPeriod(new DateTime(DemoMode.Today.Year, 1, 1)).StartDate,
        [GoalHorizon.TenYear] = GoalPeriodService.GetTenYearPeriod(new DateTime(DemoMode.Today.Year, 1, 1)).StartDate
    };

    private GoalHorizon _selectedHorizon = GoalHorizon.Weekly;
    private YearlyPeriodMode _selectedYearlyMode = YearlyPeriodMode.CalendarYear;
    /// <summary>
    /// The age whose age year is shown in age mode. It stays 0 when no birthday is set, and
    /// ChangePeriodAsync and ChangeMatrixPeriodAsync clamp it at 0 when stepping back.
    /// </summary>
    private int _selectedAge;
    /// <summary>
    /// Kept equal to the start of the loaded period; LoadPeriodCoreAsync sets it after each load.
    /// </summary>
    private DateTime _selectedPeriodStart = GoalPeriodService.GetWeeklyPeriod(DemoMode.Today).StartDate;
    /// <summary>
    /// The option whose CategoryId is null means all categories.
    /// </summary>
    private GoalCategoryFilterOption? _selectedCategoryFilter;
    /// <summary>
    /// Guards the one-time repository and category initialization in LoadAsync.
    /// </summary>
    private bool _isInitialized;
    private bool _showAllMatrixCategories;
    private GoalsOverviewMode _overviewMode = GoalsOverviewMode.Horizons;
    private string _currentWeekSummaryText = string.Empty;
    /// <summary>
    /// Id of the fallback category for goals added without a valid active category, chosen in
    /// RefreshCategoriesCoreAsync; it is 0 when no active category exists.
    /// </summary>
    private long _otherCategoryId;
    private bool _isBusy;
    private string _errorMessage = string.Empty;
    /// <summary>
    /// Null shows every horizon in the overview list.
    /// </summary>
    private GoalHorizon? _overviewHorizon;
    /// <summary>
    /// Goals of all matrix lists with duplicates by Id removed, rebuilt by LoadOverviewCoreAsync;
    /// ApplyOverviewFilter filters and sorts it into OverviewGoals.
    /// </summary>
    private List<Goal> _overviewSource = [];

    /// <summary>
    /// Sets the starting age from the stored birthday; without one _selectedAge stays 0 until a
    /// later switch to age mode computes it.
    /// </summary>
    public WeeklyGoalsViewModel(IGoalRepository repository, AppSettingsService settingsService)
    {
        _repository = repository;
        _settingsService = settingsService;
        if (Birthday is DateTime birthday)
        {
            _selectedAge = CalculateCurrentAge(birthday, DemoMode.Today);
        }
    }

    /// <summary>
    /// These collections are bound by the view; they are cleared and refilled in place rather than
    /// replaced, so the bindings keep the same instances.
    /// </summary>
    public ObservableCollection<Goal> Goals { get; } = [];
    public ObservableCollection<GoalCategory> AllCategories { get; } = [];
    public ObservableCollection<GoalCategory> ActiveCategories { get; } = [];
    public ObservableCollection<GoalCategoryFilterOption> CategoryFilters { get; } = [];
    public ObservableCollection<GoalMatrixRow> MatrixRows { get; } = [];
    public ObservableCollection<Goal> OverviewGoals { get; } = [];
    public ObservableCollection<GoalHorizonTabItem> HorizonTabs { get; } = [];
    public ObservableCollection<GoalLadderItem> LadderItems { get; } = [];
    public IGoalRepository Repository => _repository;
    public int ActiveGoalCount { get; private set; }
    public int CompletedThisWeekCount { get; private set; }
    public int YearlyGoalProgressPercent { get; private set; }
    public bool HasYearlyGoals { get; private set; }
    public int UnlinkedGoalCount { get; private set; }
    /// <summary>
    /// Shows a dash when the matrix has no yearly goals for its selected year.
    /// </summary>
    public string YearlyGoalProgressDisplay => HasYearlyGoals ? $"{YearlyGoalProgressPercent}%" : "–";
    public string YearlyGoalProgressCaption => HasYearlyGoals ? "of year goals completed" : "No year goal yet";
    public Visibility YearlyGoalProgressBarVisibility => HasYearlyGoals ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Title for the selected period. Quarters are derived from the start month: a start in month 8
    /// gives (8 - 1) / 3 + 1 = 3, so Q3. The default branch covers the three multi-year horizons
    /// and shows only the start and end years.
    /// </summary>
    public string SelectedOverviewPeriodTitle => SelectedHorizon switch
    {
        GoalHorizon.Weekly => "This week · " + FormatCompactPeriodRange(SelectedPeriodStart, SelectedPeriodEnd),
        GoalHorizon.Monthly => SelectedPeriodStart.ToString("MMMM yyyy"),
        GoalHorizon.Quarterly => $"Q{(SelectedPeriodStart.Month - 1) / 3 + 1} · {SelectedPeriodStart.Year}",
        GoalHorizon.Yearly => IsAgeYearSelected
            ? $"Age {_selectedAge} · {SelectedPeriodStart:dd MMM yyyy} – {SelectedPeriodEnd:dd MMM yyyy}"
            : SelectedPeriodStart.Year.ToString(),
        _ => $"{SelectedPeriodStart:yyyy} – {SelectedPeriodEnd:yyyy}"
    };
    /// <summary>
    /// Drops repeated parts of a range. Across years both ends keep their year; within one year the
    /// start drops its year; within one month the start shows only its day number and the end
    /// carries month and year.
    /// </summary>
    private static string FormatCompactPeriodRange(DateTime startDate, DateTime endDate)
    {
        if (startDate.Year != endDate.Year)
        {
            return $"{startDate:dd MMM yyyy} – {endDate:dd MMM yyyy}";
        }
        return startDate.Month != endDate.Month
            ? $"{startDate:dd MMM} – {endDate:dd MMM yyyy}"
            : $"{startDate:dd} – {endDate:dd MMM yyyy}";
    }
    /// <summary>
    /// Short navigation label. Week numbers come from ISOWeek.GetWeekOfYear, so near the turn of a
    /// year the number can belong to an ISO year other than the start date's calendar year, and the
    /// label shows only the number.
    /// </summary>
    public string SelectedOverviewPeriodNavigation => SelectedHorizon switch
    {
        GoalHorizon.Weekly => $"Week {ISOWeek.GetWeekOfYear(SelectedPeriodStart)}",
        GoalHorizon.Monthly => SelectedPeriodStart.ToString("MMM yyyy"),
        GoalHorizon.Quarterly => $"Q{(SelectedPeriodStart.Month - 1) / 3 + 1} {SelectedPeriodStart.Year}",
        GoalHorizon.Yearly => IsAgeYearSelected ? $"Age {_selectedAge}" : SelectedPeriodStart.Year.ToString(),
        _ => $"{SelectedPeriodStart.Year}–{SelectedPeriodEnd.Year}"
    };
    public Visibility OverviewEmptyVisibility => OverviewGoals.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility OverviewGoalsVisibility => OverviewGoals.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Lists goals that may become the parent of goal: every other goal whose horizon
    /// GoalHierarchyService.CanBeParent accepts. Sorting puts incomplete goals first (false sorts
    /// before true), then candidates whose period fully covers the goal's period, then those in the
    /// same category, then titles case-insensitively. It reads outside the operation gate.
    /// </summary>
    public async Task<IReadOnlyList<Goal>> GetParentCandidatesAsync(Goal goal)
    {
        return (await _repository.GetAllAsync())
            .Where(candidate => candidate.Id != goal.Id
                && GoalHierarchyService.CanBeParent(goal.Horizon, candidate.Horizon))
            .OrderBy(candidate => candidate.IsCompleted)
            .ThenByDescending(candidate => candidate.PeriodStartDate <= goal.PeriodStartDate
                && candidate.PeriodEndDate >= goal.PeriodEndDate)
            .ThenByDescending(candidate => candidate.CategoryId == goal.CategoryId)
            .ThenBy(candidate => candidate.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// A goal without an Id has never been stored and so has no children; the repository is not
    /// asked.
    /// </summary>
    public Task<int> GetDirectChildCountAsync(Goal goal)
    {
        if (goal.Id is not long goalId)
        {
            return Task.FromResult(0);
        }
        return _repository.GetChildCountAsync(goalId);
    }

    public Task<IReadOnlyList<Goal>> GetAllGoalsAsync() => _repository.GetAllAsync();

    /// <summary>
    /// Public entry that reloads period, matrix and overview under the gate.
    /// </summary>
    public async Task ReloadGoalsAsync()
    {
        await RunExclusiveAsync(ReloadGoalsCoreAsync);
    }

    /// <summary>
    /// Only refilters the already built _overviewSource, so it needs no repository call and does
    /// not take the gate; awaiting the completed task just keeps the async signature.
    /// </summary>
    public async Task SelectOverviewHorizonAsync(GoalHorizon? horizon)
    {
        _overviewHorizon = horizon;
        ApplyOverviewFilter();
        await Task.CompletedTask;
    }

    /// <summary>
    /// A changed filter refreshes both the period list and the matrix rows.
    /// RefreshCategoriesCoreAsync writes the backing field instead, so it can pick a filter without
    /// triggering these rebuilds.
    /// </summary>
    public GoalCategoryFilterOption? SelectedCategoryFilter
    {
        get => _selectedCategoryFilter;
        set
        {
            if (SetProperty(ref _selectedCategoryFilter, value))
            {
                ApplyCategoryFilter();
                BuildMatrixRows();
            }
        }
    }

    /// <summary>
    /// The setter is private; horizon changes go through SwitchHorizonAsync, which saves and
    /// reloads around it. Every horizon-dependent text is raised again on change.
    /// </summary>
    public GoalHorizon SelectedHorizon
    {
        get => _selectedHorizon;
        private set
        {
            if (SetProperty(ref _selectedHorizon, value))
            {
                RaiseHorizonProperties();
            }
        }
    }

    /// <summary>
    /// Stores only the date part, so a time of day never makes two equal period starts compare
    /// unequal.
    /// </summary>
    public DateTime SelectedPeriodStart
    {
        get => _selectedPeriodStart;
        private set
        {
            if (SetProperty(ref _selectedPeriodStart, value.Date))
            {
                RaisePeriodProperties();
            }
        }
    }

    /// <summary>
    /// The week-named members here and below are aliases of the period-named members and return the
    /// same values.
    /// </summary>
    public DateTime SelectedWeekStart => SelectedPeriodStart;
    /// <summary>
    /// Recomputed on each read, so in age mode it ends where the selected age year ends.
    /// </summary>
    public DateTime SelectedPeriodEnd => GetSelectedPeriod().EndDate;
    public long OtherCategoryId => _otherCategoryId;
    public bool IsWeeklySelected => SelectedHorizon == GoalHorizon.Weekly;
    public bool IsMonthlySelected => SelectedHorizon == GoalHorizon.Monthly;
    public bool IsQuarterlySelected => SelectedHorizon == GoalHorizon.Quarterly;
    public bool IsYearlySelected => SelectedHorizon == GoalHorizon.Yearly;
    public bool IsThreeYearSelected => SelectedHorizon == GoalHorizon.ThreeYear;
    public bool IsFiveYearSelected => SelectedHorizon == GoalHorizon.FiveYear;
    public bool IsTenYearSelected => SelectedHorizon == GoalHorizon.TenYear;
    public bool IsCalendarYearSelected => _selectedYearlyMode == YearlyPeriodMode.CalendarYear;
    public bool IsAgeYearSelected => _selectedYearlyMode == YearlyPeriodMode.AgeYear;
    public Visibility YearlyModeSelectorVisibility => IsYearlySelected ? Visibility.Visible : Visibility.Collapsed;
    public Visibility AgePeriodDetailVisibility => IsYearlySelected && IsAgeYearSelected ? Visibility.Visible : Visibility.Collapsed;
    public DateTime? Birthday => _settingsService.Current.BirthdayValue;
    public string BirthdayActionText => Birthday.HasValue ? "Edit birthday" : "Set birthday";
    /// <summary>
    /// In calendar mode it shows the year of the yearly matrix anchor, not of SelectedPeriodStart,
    /// because the matrix year and the year selected in the period view can differ.
    /// </summary>
    public string MatrixYearLabel => IsAgeYearSelected ? $"AGE {_selectedAge}" : _periodAnchors[GoalHorizon.Yearly].Year.ToString();
    /// <summary>
    /// Falls back to the calendar caption when age mode is set but no birthday exists, matching the
    /// fallback in GetMatrixPeriod.
    /// </summary>
    public string MatrixYearDetail
    {
        get
        {
            if (IsAgeYearSelected && Birthday is DateTime birthday)
            {
                return FormatPeriod(GoalPeriodService.GetAgeYearPeriod(birthday, _selectedAge));
            }
            return "CALENDAR YEAR";
        }
    }
    public string MatrixMonthLabel => DateFormats.Month(_periodAnchors[GoalHorizon.Monthly]);
    /// <summary>
    /// Passes the anchor through GetWeeklyPeriod again, so the label always shows a week start.
    /// </summary>
    public string MatrixWeekLabel => DateFormats.Week(GoalPeriodService.GetWeeklyPeriod(_periodAnchors[GoalHorizon.Weekly]).StartDate);
    public bool IsTodaySelected => _overviewMode == GoalsOverviewMode.Today;
    public bool IsExecutionSelected => _overviewMode == GoalsOverviewMode.Execution;
    public bool IsDirectionSelected => _overviewMode == GoalsOverviewMode.Direction;
    public bool IsHorizonsSelected => _overviewMode == GoalsOverviewMode.Horizons;
    /// <summary>
    /// Execution and Direction are the two matrix views; Today and Horizons use other panels.
    /// </summary>
    public bool IsMatrixSelected => IsExecutionSelected || IsDirectionSelected;
    public Visibility TodayViewVisibility => IsTodaySelected ? Visibility.Visible : Visibility.Collapsed;
    public Visibility GoalsMatrixVisibility => IsMatrixSelected ? Visibility.Visible : Visibility.Collapsed;
    public Visibility HorizonListVisibility => IsHorizonsSelected ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ExecutionControlsVisibility => IsExecutionSelected ? Visibility.Visible : Visibility.Collapsed;
    public Visibility DirectionControlsVisibility => IsDirectionSelected ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Matches the cell arrays built in BuildMatrixRows: three execution horizons or four direction
    /// horizons.
    /// </summary>
    public int MatrixColumnCount => IsExecutionSelected ? 3 : 4;
    public string CurrentWeekSummaryText
    {
        get => _currentWeekSummaryText;
        private set
        {
            if (SetProperty(ref _currentWeekSummaryText, value))
            {
                OnPropertyChanged(nameof(CurrentWeekSummaryVisibility));
            }
        }
    }
    public Visibility CurrentWeekSummaryVisibility => string.IsNullOrWhiteSpace(CurrentWeekSummaryText)
        ? Visibility.Collapsed
        : Visibility.Visible;
    public string MatrixQuarterLabel => DateFormats.Quarter(_periodAnchors[GoalHorizon.Quarterly]);
    /// <summary>
    /// The multi-year labels show only the first and last years of the matrix period for that
    /// horizon.
    /// </summary>
    public string MatrixThreeYearLabel
    {
        get
        {
            GoalPeriod period = GetMatrixPeriod(GoalHorizon.ThreeYear);
            return $"{period.StartDate.Year}–{period.EndDate.Year}";
        }
    }
    public string MatrixFiveYearLabel
    {
        get
        {
            GoalPeriod period = GetMatrixPeriod(GoalHorizon.FiveYear);
            return $"{period.StartDate.Year}–{period.EndDate.Year}";
        }
    }
    public string MatrixTenYearLabel
    {
        get
        {
            GoalPeriod period = GetMatrixPeriod(GoalHorizon.TenYear);
            return $"{period.StartDate.Year}–{period.EndDate.Year}";
        }
    }
    /// <summary>
    /// Counts the goals of the horizons in the current matrix view, collapsing entries that share
    /// an Id. For example, 2 done out of 5 reads "2 of 5 completed". In Horizons mode
    /// DisplayHorizons is empty, so the text is empty.
    /// </summary>
    public string MatrixSummaryText
    {
        get
        {
            if (IsTodaySelected)
            {
                return string.Empty;
            }
            List<Goal> visibleGoals = DisplayHorizons
                .SelectMany(horizon => _matrixGoals[horizon])
                .DistinctBy(goal => goal.Id)
                .ToList();
            int completedGoalCount = visibleGoals.Count(goal => goal.IsCompleted);
            return visibleGoals.Count == 0 ? string.Empty : $"{completedGoalCount} of {visibleGoals.Count} completed";
        }
    }
    public string MatrixCategoryVisibilityText => _showAllMatrixCategories ? "Hide empty categories" : "Show all categories";
    /// <summary>
    /// The show-all toggle is offered only when no single category is filtered and at least one
    /// active category exists.
    /// </summary>
    public Visibility MatrixCategoryVisibilityActionVisibility => SelectedCategoryFilter?.CategoryId is null
        && ActiveCategories.Count > 0
        ? Visibility.Visible
        : Visibility.Collapsed;
    public string HorizonTitle => HorizonDisplayName.ToUpperInvariant() + " GOALS";
    public string HorizonPrompt => SelectedHorizon switch
    {
        GoalHorizon.Monthly => "What are the most important outcomes you want to achieve this month?",
        GoalHorizon.Quarterly => "What are the most important outcomes you want to achieve this quarter?",
        GoalHorizon.Yearly => "What are the most important outcomes you want to achieve this year?",
        GoalHorizon.ThreeYear => "Where do you want to be in three years?",
        GoalHorizon.FiveYear => "Where do you want to be in five years?",
        GoalHorizon.TenYear => "What direction matters over the next ten years?",
        _ => "What are the most important outcomes you want to achieve this week?"
    };
    public string HorizonDisplayName => SelectedHorizon switch
    {
        GoalHorizon.Monthly => "Monthly",
        GoalHorizon.Quarterly => "Quarterly",
        GoalHorizon.Yearly => "Yearly",
        GoalHorizon.ThreeYear => "Three Year",
        GoalHorizon.FiveYear => "Five Year",
        GoalHorizon.TenYear => "Ten Year",
        _ => "Weekly"
    };
    /// <summary>
    /// Yearly reads "Age" in age mode, so the navigation buttons become Previous Age, Next Age and
    /// Return to This Age.
    /// </summary>
    public string PeriodUnitName => SelectedHorizon switch
    {
        GoalHorizon.Monthly => "Month",
        GoalHorizon.Quarterly => "Quarter",
        GoalHorizon.Yearly => IsAgeYearSelected ? "Age" : "Year",
        GoalHorizon.ThreeYear => "3 Years",
        GoalHorizon.FiveYear => "5 Years",
        GoalHorizon.TenYear => "10 Years",
        _ => "Week"
    };
    public string WeekContextText => PeriodContextText;
    public string WeekRangeText => PeriodRangeText;
    /// <summary>
    /// Reads, for example, CURRENT WEEK when the selected period holds today and SELECTED WEEK
    /// otherwise.
    /// </summary>
    public string PeriodContextText => (IsCurrentPeriod ? "CURRENT " : "SELECTED ") + PeriodUnitName.ToUpperInvariant();
    /// <summary>
    /// The weekly range adds six days to the start instead of reading the period end, so it assumes
    /// a seven-day week.
    /// </summary>
    public string PeriodRangeText => SelectedHorizon switch
    {
        GoalHorizon.Monthly => SelectedPeriodStart.ToString("MMMM yyyy").ToUpperInvariant(),
        GoalHorizon.Quarterly => $"Q{(SelectedPeriodStart.Month - 1) / 3 + 1} {SelectedPeriodStart.Year}",
        GoalHorizon.Yearly => IsAgeYearSelected ? $"AGE {_selectedAge}" : SelectedPeriodStart.Year.ToString(),
        GoalHorizon.ThreeYear or GoalHorizon.FiveYear or GoalHorizon.TenYear
            => FormatPeriod(GetSelectedPeriod()).ToUpperInvariant(),
        _ => $"{SelectedPeriodStart:dd MMM} – {SelectedPeriodStart.AddDays(6):dd MMM yyyy}".ToUpperInvariant()
    };
    /// <summary>
    /// In age mode it shows the exact start and end dates of the selected age year; otherwise it is
    /// empty.
    /// </summary>
    public string AgePeriodDetailText => IsAgeYearSelected
        ? $"{SelectedPeriodStart:dd MMM yyyy} – {GetSelectedPeriod().EndDate:dd MMM yyyy}"
        : string.Empty;
    public string PreviousPeriodButtonText => "‹  Previous " + PeriodUnitName;
    public string NextPeriodButtonText => "Next " + PeriodUnitName + "  ›";
    public string CurrentPeriodButtonText => "Return to This " + PeriodUnitName;
    public string AddGoalButtonText => "+ Add " + HorizonDisplayName + " Goal";
    public string AddOverviewGoalButtonText => "+ Add " + GoalHierarchyService.GetDisplayName(SelectedHorizon).ToLowerInvariant() + " goal";
    public string ProgressHeading => HorizonDisplayName.ToUpperInvariant() + " PROGRESS";
    public string EmptyGoalsText => "No " + HorizonDisplayName.ToLowerInvariant() + " goals yet.";
    public string EmptyProgressText => "No goals set for this " + PeriodUnitName.ToLowerInvariant() + ".";
    /// <summary>
    /// Empty when the period has no goals, so no "0/0" is shown.
    /// </summary>
    public string ProgressText => TotalGoalsCount == 0
        ? string.Empty
        : $"{HorizonDisplayName.ToUpperInvariant()} GOALS · {CompletedGoalsCount}/{TotalGoalsCount} DONE";
    public int TotalGoalsCount => _periodGoals.Count;
    public int CompletedGoalsCount => _periodGoals.Count(goal => goal.IsCompleted);
    public int RemainingGoalsCount => TotalGoalsCount - CompletedGoalsCount;
    /// <summary>
    /// Rounds with the default to-even rule of Math.Round: 2 of 3 gives 66.67 and so 67, while 1 of
    /// 8 gives 12.5 and so 12.
    /// </summary>
    public int CompletionPercent => TotalGoalsCount == 0
        ? 0
        : (int)Math.Round(CompletedGoalsCount * 100.0 / TotalGoalsCount);
    public double CompletionFraction => CompletionPercent / 100.0;
    public string CompletedGoalsText => $"{CompletedGoalsCount} {(CompletedGoalsCount == 1 ? "goal" : "goals")} completed";
    public string RemainingGoalsText => $"{RemainingGoalsCount} {(RemainingGoalsCount == 1 ? "goal" : "goals")} remaining";
    /// <summary>
    /// Adding needs an idle gate and at least one active category, since AddGoalAsync stores the
    /// goal under an active category id.
    /// </summary>
    public bool CanAddGoal => !IsBusy && ActiveCategories.Count > 0;
    public Visibility GoalsVisibility => Goals.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    public Visibility EmptyStateVisibility => TotalGoalsCount == 0 ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Shown when the period has goals but the category filter hides all of them.
    /// </summary>
    public Visibility FilteredEmptyStateVisibility => TotalGoalsCount > 0 && Goals.Count == 0
        ? Visibility.Visible
        : Visibility.Collapsed;
    public Visibility ProgressVisibility => TotalGoalsCount == 0 ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// RunExclusiveAsync clears the message at the start of each operation, so a message lasts
    /// until the next gated operation begins.
    /// </summary>
    public string ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            if (SetProperty(ref _errorMessage, value))
            {
                OnPropertyChanged(nameof(ErrorVisibility));
            }
        }
    }

    public Visibility ErrorVisibility => string.IsNullOrWhiteSpace(ErrorMessage)
        ? Visibility.Collapsed
        : Visibility.Visible;

    /// <summary>
    /// Raises CanAddGoal as well, since that value depends on the busy state.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(CanAddGoal));
            }
        }
    }

    /// <summary>
    /// Initializes the store and loads categories once, then loads period, matrix and overview.
    /// Categories must come first because PopulateGoalMetadataAsync reads names from AllCategories;
    /// without them every goal's category would show as Other.
    /// </summary>
    public async Task LoadAsync()
    {
        await RunExclusiveAsync(async () =>
        {
            if (!_isInitialized)
            {
                await _repository.InitializeAsync();
                await RefreshCategoriesCoreAsync();
                _isInitialized = true;
            }
            // Loads from the remembered anchor, so a later LoadAsync keeps the period the user
            // navigated to.
            await LoadPeriodCoreAsync(SelectedHorizon, _periodAnchors[SelectedHorizon]);
            await LoadMatrixCoreAsync();
            await LoadOverviewCoreAsync();
        });
    }

    /// <summary>
    /// Ignores any value outside the seven known horizons, and ignores a switch to the horizon
    /// already selected.
    /// </summary>
    public async Task SwitchHorizonAsync(GoalHorizon horizon)
    {
        if (horizon is not (GoalHorizon.Weekly or GoalHorizon.Monthly or GoalHorizon.Quarterly or GoalHorizon.Yearly
            or GoalHorizon.ThreeYear or GoalHorizon.FiveYear or GoalHorizon.TenYear) || horizon == SelectedHorizon)
        {
            return;
        }
        await RunExclusiveAsync(async () =>
        {
            // Blank titles block the switch and set ErrorMessage; the old horizon stays selected.
            if (!ValidateGoals())
            {
                return;
            }
            // Saves the edited goals of the old period before they are replaced by the new
            // horizon's goals.
            await _repository.SavePeriodAsync(_periodGoals);
            // Stores where the user was on the old horizon so returning to it restores that period
            // instead of jumping back to today. An age-year start is no calendar-year anchor.
            if (SelectedHorizon != GoalHorizon.Yearly || !IsAgeYearSelected)
            {
                _periodAnchors[SelectedHorizon] = SelectedPeriodStart;
            }
            // Set before loading so that LoadPeriodCoreAsync and the raised texts see the new
            // horizon.
            SelectedHorizon = horizon;
            await LoadPeriodCoreAsync(horizon, _periodAnchors[horizon]);
        });
    }

    /// <summary>
    /// Returns true when the mode is already active or the switch finished. It returns false when
    /// age mode is requested without a birthday, or when the gated work stopped at validation or at
    /// an exception before switched was set.
    /// </summary>
    public async Task<bool> SwitchYearlyModeAsync(YearlyPeriodMode mode)
    {
        if (mode == _selectedYearlyMode)
        {
            return true;
        }
        if (mode == YearlyPeriodMode.AgeYear && Birthday is null)
        {
            return false;
        }

        bool switched = false;
        await RunExclusiveAsync(async () =>
        {
            if (!ValidateGoals())
            {
                return;
            }
            await _repository.SavePeriodAsync(_periodGoals);
            _selectedYearlyMode = mode;
            if (mode == YearlyPeriodMode.AgeYear)
            {
                // Recomputes the age from today each time age mode is entered, so an earlier age
                // selection is not kept.
                _selectedAge = CalculateCurrentAge(Birthday!.Value, DemoMode.Today);
            }
            RaiseYearlyModeProperties();
            // Reloads all three views because the yearly period in the period view, the matrix and
            // the overview all depend on the mode.
            await LoadPeriodCoreAsync(SelectedHorizon, _periodAnchors[SelectedHorizon]);
            await LoadMatrixCoreAsync();
            await LoadOverviewCoreAsync();
            switched = true;
        });
        return switched;
    }

    /// <summary>
    /// Writes the birthday as an invariant yyyy-MM-dd string and saves the settings outside the
    /// gate. Only the matrix reload is gated, and it runs only while the yearly age view is shown;
    /// the period view is not reloaded here.
    /// </summary>
    public async Task SaveBirthdayAsync(DateTime birthday)
    {
        _settingsService.Current.Birthday = birthday.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        await _settingsService.SaveAsync();
        OnPropertyChanged(nameof(Birthday));
        OnPropertyChanged(nameof(BirthdayActionText));
        if (IsYearlySelected && IsAgeYearSelected)
        {
            await RunExclusiveAsync(LoadMatrixCoreAsync);
        }
    }

    /// <summary>
    /// Adds to the matrix period of horizon rather than to the selected period. Yearly goals record
    /// the mode and either the age or the calendar year, which is the key GetYearlyGoalsAsync uses
    /// to find them again.
    /// </summary>
    public async Task<bool> AddMatrixGoalAsync(GoalHorizon horizon, long categoryId, string title, string description)
    {
        // A null or whitespace title is rejected before the gate is taken, so nothing is stored.
        string trimmedTitle = title?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(trimmedTitle))
        {
            ErrorMessage = "Enter a goal title.";
            return false;
        }

        bool added = false;
        await RunExclusiveAsync(async () =>
        {
            // Position counts every goal in the horizon's matrix list, across categories, so the
            // new goal goes last: with 4 listed it gets 5.
            GoalPeriod period = GetMatrixPeriod(horizon);
            List<Goal> goals = _matrixGoals[horizon];
            Goal goal = new()
            {
                Horizon = horizon,
                Title = trimmedTitle,
                Description = description?.Trim() ?? string.Empty,
                CategoryId = categoryId,
                PeriodStartDate = period.StartDate,
                PeriodEndDate = period.EndDate,
                YearlyPeriodMode = horizon == GoalHorizon.Yearly ? _selectedYearlyMode : null,
                YearlyPeriodValue = horizon == GoalHorizon.Yearly
                    ? IsAgeYearSelected ? _selectedAge : period.StartDate.Year
                    : null,
                Position = goals.Count + 1
            };
            await _repository.AddAsync(goal);
            await ReloadGoalsCoreAsync();
            added = true;
        });
        return added;
    }

    /// <summary>
    /// Applies the edits to the passed instance inside the gate, then saves and reloads. It returns
    /// false on a blank title or when the save or reload throws.
    /// </summary>
    public async Task<bool> SaveMatrixGoalAsync(Goal goal, string title, string description, long categoryId)
    {
        string trimmedTitle = title?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(trimmedTitle))
        {
            ErrorMessage = "A goal title cannot be blank.";
            return false;
        }

        bool saved = false;
        await RunExclusiveAsync(async () =>
        {
            goal.Title = trimmedTitle;
            goal.Description = description?.Trim() ?? string.Empty;
            goal.CategoryId = categoryId;
            await _repository.SaveAsync(goal);
            await ReloadGoalsCoreAsync();
            saved = true;
        });
        return saved;
    }

    /// <summary>
    /// Stamps or clears CompletedAtUtc together with the flag; CompletedThisWeekCount reads that
    /// stamp.
    /// </summary>
    public async Task SetMatrixCompletionAsync(Goal goal, bool isCompleted)
    {
        await RunExclusiveAsync(async () =>
        {
            goal.IsCompleted = isCompleted;
            goal.CompletedAtUtc = isCompleted ? DateTime.UtcNow : null;
            await _repository.SaveAsync(goal);
            await ReloadGoalsCoreAsync();
        });
    }

    /// <summary>
    /// Goals without an Id were never stored and are ignored. The repository call is told which
    /// group the goal belonged to: for yearly goals the key is mode and value, for others it is
    /// horizon and period.
    /// </summary>
    public async Task DeleteMatrixGoalAsync(Goal goal)
    {
        if (goal.Id is not long id)
        {
            return;
        }
        await RunExclusiveAsync(async () =>
        {
            if (goal.Horizon == GoalHorizon.Yearly)
            {
                await _repository.DeleteAndNormalizeYearlyAsync(
                    id,
                    goal.YearlyPeriodMode!.Value,
                    goal.YearlyPeriodValue!.Value);
            }
            else
            {
                await _repository.DeleteAndNormalizeAsync(
                    id,
                    goal.Horizon,
                    goal.PeriodStartDate,
                    goal.PeriodEndDate);
            }
            await ReloadGoalsCoreAsync();
        });
    }

    /// <summary>
    /// Swaps the goal with its neighbour in the same category but does so inside the whole horizon
    /// list. Example: [A(cat 1), B(cat 2), C(cat 1)] with A moved by +1 gives ordered [A, C] and
    /// target C, and the swap of list slots 0 and 2 yields [C, B, A].
    /// </summary>
    public async Task MoveMatrixGoalAsync(Goal goal, int offset)
    {
        await RunExclusiveAsync(async () =>
        {
            List<Goal> goals = _matrixGoals[goal.Horizon];
            List<Goal> ordered = goals.Where(item => item.CategoryId == goal.CategoryId).ToList();
            int index = ordered.IndexOf(goal);
            int target = index + offset;
            // Stops when the goal is not in the list or the move would leave the range of its
            // category.
            if (index < 0 || target < 0 || target >= ordered.Count)
            {
                return;
            }
            Goal targetGoal = ordered[target];
            int sourceIndex = goals.IndexOf(goal);
            int destinationIndex = goals.IndexOf(targetGoal);
            (goals[sourceIndex], goals[destinationIndex]) = (goals[destinationIndex], goals[sourceIndex]);
            // Renumbers the whole horizon list from 1 so positions stay dense before they are
            // stored.
            for (int position = 0; position < goals.Count; position++)
            {
                goals[position].Position = position + 1;
            }
            await _repository.UpdatePositionsAsync(goals);
            await ReloadGoalsCoreAsync();
        });
    }

    /// <summary>
    /// Overview drag-and-drop ignores categories.
    /// </summary>
    public Task ReorderOverviewGoalAsync(Goal source, Goal target, bool insertAfter)
    {
        return ReorderGoalAsync(source, target, insertAfter, requireSameCategory: false);
    }

    /// <summary>
    /// Matrix drag-and-drop requires source and target to share a category.
    /// </summary>
    public Task ReorderMatrixGoalAsync(Goal source, Goal target, bool insertAfter)
    {
        return ReorderGoalAsync(source, target, insertAfter, requireSameCategory: true);
    }

    /// <summary>
    /// Builds the list shown around the goal: same period, same completion state and, for the
    /// matrix, same category, ordered by Position. It is computed before the gate is taken; moving
    /// down inserts after the neighbour, moving up before it.
    /// </summary>
    public async Task MoveVisibleGoalAsync(Goal goal, int offset, bool matrix)
    {
        List<Goal> visible = _matrixGoals[goal.Horizon]
            .Where(item => item.PeriodStartDate == goal.PeriodStartDate
                && item.PeriodEndDate == goal.PeriodEndDate
                && item.IsCompleted == goal.IsCompleted
                && (!matrix || item.CategoryId == goal.CategoryId))
            .OrderBy(item => item.Position)
            .ToList();
        int index = visible.IndexOf(goal);
        int target = index + offset;
        if (index < 0 || target < 0 || target >= visible.Count)
        {
            return;
        }
        await ReorderGoalAsync(goal, visible[target], insertAfter: offset > 0, requireSameCategory: matrix);
    }

    private Task ReorderGoalAsync(Goal source, Goal target, bool insertAfter, bool requireSameCategory)
    {
        return RunExclusiveAsync(async () =>
        {
            // Only goals in the same group may be reordered against each other: same horizon,
            // period and completion state, and the same category when that is required.
            if (ReferenceEquals(source, target)
                || source.Horizon != target.Horizon
                || source.PeriodStartDate != target.PeriodStartDate
                || source.PeriodEndDate != target.PeriodEndDate
                || source.IsCompleted != target.IsCompleted
                || requireSameCategory && source.CategoryId != target.CategoryId)
            {
                return;
            }
            List<Goal> goals = _matrixGoals[source.Horizon];
            // Snapshot used to restore the order if the target is missing or the store rejects the
            // new positions.
            List<Goal> original = goals.ToList();
            if (!goals.Remove(source))
            {
                return;
            }
            int targetIndex = goals.IndexOf(target);
            // The target is not in the list once the source is removed, so the list is put back as
            // it was and nothing is stored.
            if (targetIndex < 0)
            {
                goals.Clear();
                goals.AddRange(original);
                return;
            }

            // Example: [A, B, C, D] with source B, target D and insertAfter. Removing B gives [A,
            // C, D], D sits at index 2, so B is inserted at 3, giving [A, C, D, B].
            int destination = insertAfter ? targetIndex + 1 : targetIndex;
            goals.Insert(destination, source);
            for (int index = 0; index < goals.Count; index++)
            {
                goals[index].Position = index + 1;
            }
            try
            {
                await _repository.UpdatePositionsAsync(goals);
            }
            catch
            {
                // Restores the snapshot and its positions and rebuilds matrix and overview from
                // it. The rethrow lets RunExclusiveAsync set ErrorMessage and log the failure.
                goals.Clear();
                goals.AddRange(original);
                for (int index = 0; index < goals.Count; index++)
                {
                    goals[index].Position = index + 1;
                }
                BuildMatrixRows();
                await LoadOverviewCoreAsync();
                throw;
            }
            await ReloadGoalsCoreAsync();
        });
    }

    /// <summary>
    /// Moves only one matrix column's period. Unlike ChangePeriodAsync, it neither validates nor
    /// saves the period view first. It reloads that view only when horizon is the selected one, and
    /// then reloads the overview.
    /// </summary>
    public Task ChangeMatrixPeriodAsync(GoalHorizon horizon, int offset, bool current = false)
    {
        return RunExclusiveAsync(async () =>
        {
            if (horizon == GoalHorizon.Yearly && IsAgeYearSelected)
            {
                // In age mode the age itself moves and is clamped at 0; current resets it to
                // today's age.
                _selectedAge = current
                    ? CalculateCurrentAge(Birthday!.Value, DemoMode.Today)
                    : Math.Max(0, _selectedAge + offset);
            }
            else
            {
                // The shifted or current date is normalized to its period start before it is
                // stored, so the anchor always holds a period start.
                DateTime anchor = current ? DemoMode.Today : ShiftPeriod(horizon, _periodAnchors[horizon], offset);
                _periodAnchors[horizon] = GetPeriod(horizon, anchor).StartDate;
            }
            await LoadMatrixHorizonCoreAsync(horizon);
            if (SelectedHorizon == horizon)
            {
                await LoadPeriodCoreAsync(horizon, _periodAnchors[horizon]);
            }
            await LoadOverviewCoreAsync();
        });
    }

    /// <summary>
    /// Flips the show-all flag and rebuilds the rows; the action text is raised by hand.
    /// </summary>
    public void ToggleMatrixCategories()
    {
        _showAllMatrixCategories = !_showAllMatrixCategories;
        BuildMatrixRows();
        OnPropertyChanged(nameof(MatrixCategoryVisibilityText));
    }

    /// <summary>
    /// Raises every property that depends on the mode and rebuilds the rows, since the matrix
    /// switches between three and four horizons.
    /// </summary>
    public void SwitchOverview(GoalsOverviewMode mode)
    {
        if (_overviewMode == mode)
        {
            return;
        }
        _overviewMode = mode;
        OnPropertyChanged(nameof(IsTodaySelected));
        OnPropertyChanged(nameof(IsExecutionSelected));
        OnPropertyChanged(nameof(IsDirectionSelected));
        OnPropertyChanged(nameof(IsHorizonsSelected));
        OnPropertyChanged(nameof(IsMatrixSelected));
        OnPropertyChanged(nameof(TodayViewVisibility));
        OnPropertyChanged(nameof(GoalsMatrixVisibility));
        OnPropertyChanged(nameof(HorizonListVisibility));
        OnPropertyChanged(nameof(ExecutionControlsVisibility));
        OnPropertyChanged(nameof(DirectionControlsVisibility));
        OnPropertyChanged(nameof(MatrixColumnCount));
        BuildMatrixRows();
        OnPropertyChanged(nameof(MatrixSummaryText));
    }

    /// <summary>
    /// Adds a goal to the selected period rather than to a matrix period.
    /// </summary>
    public async Task<bool> AddGoalAsync(
        string title,
        string description,
        long? categoryId = null,
        long? parentGoalId = null,
        bool isCompleted = false)
    {
        string trimmedTitle = title?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(trimmedTitle))
        {
            ErrorMessage = "Enter a title for the " + HorizonDisplayName.ToLowerInvariant() + " goal.";
            return false;
        }
        // At least one active category is required, because the fallback below takes its id from
        // the active categories.
        if (ActiveCategories.Count == 0)
        {
            ErrorMessage = "Create or reactivate a goal category before adding a goal.";
            return false;
        }
        // An unknown or inactive categoryId falls back to _otherCategoryId: asking for category 7
        // when no active category has that Id stores the goal under the fallback category.
        long requestedCategoryId = categoryId is long id
            && ActiveCategories.Any(category => category.Id == id) ? id : _otherCategoryId;

        bool added = false;
        await RunExclusiveAsync(async () =>
        {
            GoalPeriod period = GetSelectedPeriod();
            // Position is one past the period's goal count, so the goal goes last.
            Goal goal = new()
            {
                Horizon = SelectedHorizon,
                CategoryId = requestedCategoryId,
                PeriodStartDate = period.StartDate,
                PeriodEndDate = period.EndDate,
                YearlyPeriodMode = SelectedHorizon == GoalHorizon.Yearly
                    ? _selectedYearlyMode
                    : null,
                YearlyPeriodValue = SelectedHorizon == GoalHorizon.Yearly
                    ? _selectedYearlyMode == YearlyPeriodMode.AgeYear
                        ? _selectedAge
                        : period.StartDate.Year
                    : null,
                Position = TotalGoalsCount + 1,
                Title = trimmedTitle,
                Description = description?.Trim() ?? string.Empty,
                ParentGoalId = parentGoalId,
                IsCompleted = isCompleted,
                CompletedAtUtc = isCompleted ? DateTime.UtcNow : null
            };
            await _repository.AddAsync(goal);
            // Appends locally instead of reloading the period; the matrix and overview are
            // reloaded from the store.
            _periodGoals.Add(goal);
            ApplyCategoryFilter();
            added = true;
            RaiseGoalSummaryProperties();
            await LoadMatrixCoreAsync();
            await LoadOverviewCoreAsync();
        });
        return added;
    }

    /// <summary>
    /// The category check uses AllCategories rather than ActiveCategories, so a goal may stay in an
    /// archived category. Title and description are trimmed on the passed instance before saving.
    /// </summary>
    public async Task<bool> SaveGoalAsync(Goal goal)
    {
        if (string.IsNullOrWhiteSpace(goal.Title))
        {
            ErrorMessage = "A " + HorizonDisplayName.ToLowerInvariant() + " goal title cannot be blank.";
            return false;
        }
        if (!AllCategories.Any(category => category.Id == goal.CategoryId))
        {
            ErrorMessage = "Select a valid goal category.";
            return false;
        }

        bool saved = false;
        await RunExclusiveAsync(async () =>
        {
            goal.Title = goal.Title.Trim();
            goal.Description = goal.Description.Trim();
            await _repository.SaveAsync(goal);
            saved = true;
            await ReloadGoalsCoreAsync();
        });
        return saved;
    }

    /// <summary>
    /// Flips the flag before the gate so the UI shows the change at once. If the save fails before
    /// saved is set, the old flag and timestamp are restored. A failure in the reload after a
    /// successful save keeps the new state.
    /// </summary>
    public async Task SetCompletionAsync(Goal goal, bool isCompleted)
    {
        bool previousCompleted = goal.IsCompleted;
        DateTime? previousCompletedAt = goal.CompletedAtUtc;
        goal.IsCompleted = isCompleted;
        goal.CompletedAtUtc = isCompleted ? DateTime.UtcNow : null;

        bool saved = false;
        await RunExclusiveAsync(async () =>
        {
            await _repository.SaveAsync(goal);
            saved = true;
            await ReloadGoalsCoreAsync();
        });
        if (!saved)
        {
            goal.IsCompleted = previousCompleted;
            goal.CompletedAtUtc = previousCompletedAt;
        }
        // Raised in every case so the counts match the goal's final state.
        RaiseGoalSummaryProperties();
    }

    /// <summary>
    /// Same split as DeleteMatrixGoalAsync, but a yearly goal missing its mode or value is treated
    /// as a calendar-year goal of its start year.
    /// </summary>
    public async Task DeleteGoalAsync(Goal goal)
    {
        if (goal.Id is not long goalId)
        {
            return;
        }

        await RunExclusiveAsync(async () =>
        {
            if (goal.Horizon == GoalHorizon.Yearly)
            {
                await _repository.DeleteAndNormalizeYearlyAsync(
                    goalId,
                    goal.YearlyPeriodMode ?? YearlyPeriodMode.CalendarYear,
                    goal.YearlyPeriodValue ?? goal.PeriodStartDate.Year);
            }
            else
            {
                await _repository.DeleteAndNormalizeAsync(
                    goalId,
                    goal.Horizon,
                    goal.PeriodStartDate,
                    goal.PeriodEndDate);
            }
            await ReloadGoalsCoreAsync();
        });
    }

    /// <summary>
    /// Core reload, to be called only while the gate is held. The period is reloaded at
    /// SelectedPeriodStart, so the user stays on the same period.
    /// </summary>
    private async Task ReloadGoalsCoreAsync()
    {
        await LoadPeriodCoreAsync(SelectedHorizon, SelectedPeriodStart);
        await LoadMatrixCoreAsync();
        await LoadOverviewCoreAsync();
    }

    /// <summary>
    /// Finds the neighbour in the filtered Goals list but moves the goal within the unfiltered
    /// _periodGoals, so under a category filter it jumps past hidden goals. Example: _periodGoals
    /// [A, X, B] with X filtered out and A moved down: the neighbour is B, removal leaves [X, B],
    /// and A is inserted after B, giving [X, B, A].
    /// </summary>
    public async Task MoveGoalAsync(Goal goal, int offset)
    {
        int currentIndex = Goals.IndexOf(goal);
        int targetIndex = currentIndex + offset;
        if (currentIndex < 0 || targetIndex < 0 || targetIndex >= Goals.Count)
        {
            return;
        }
        Goal targetGoal = Goals[targetIndex];
        await RunExclusiveAsync(async () =>
        {
            List<Goal> originalOrder = _periodGoals.ToList();
            _periodGoals.Remove(goal);
            int insertIndex = _periodGoals.IndexOf(targetGoal);
            _periodGoals.Insert(offset > 0 ? insertIndex + 1 : insertIndex, goal);
            // Positions are renumbered and the filtered view refreshed before the store is
            // updated, so the UI shows the new order right away.
            NormalizeInMemoryPositions();
            ApplyCategoryFilter();
            try
            {
                await _repository.UpdatePositionsAsync(_periodGoals);
            }
            catch
            {
                // On failure the snapshot is restored and shown again, and the exception is
                // rethrown for RunExclusiveAsync to report.
                _periodGoals.Clear();
                _periodGoals.AddRange(originalOrder);
                NormalizeInMemoryPositions();
                ApplyCategoryFilter();
                throw;
            }
            await ReloadGoalsCoreAsync();
        });
    }

    /// <summary>
    /// Offers the active categories plus the goal's current category even when it is archived, so
    /// an edit form can still show it; the result is sorted by Position, then Name.
    /// </summary>
    public IReadOnlyList<GoalCategory> GetSelectableCategories(long currentCategoryId)
    {
        List<GoalCategory> available = [.. ActiveCategories];
        GoalCategory? currentCategory = AllCategories.FirstOrDefault(category => category.Id == currentCategoryId);
        if (currentCategory is not null && available.All(category => category.Id != currentCategoryId))
        {
            available.Add(currentCategory);
        }
        return [.. available.OrderBy(category => category.Position).ThenBy(category => category.Name)];
    }

    /// <summary>
    /// A category can be managed only when it is stored, so it has an Id, and is not archived.
    /// </summary>
    public bool CanManageCategory(GoalCategory? category) => category is { Id: not null, IsArchived: false };

    /// <summary>
    /// New categories get a fixed grey colour and a position one past the highest existing one,
    /// archived ones included: with positions 1, 2 and 5 the new one gets 6.
    /// </summary>
    public async Task<bool> AddCategoryAsync(string name)
    {
        string trimmedName = name?.Trim() ?? string.Empty;
        if (!ValidateCategoryName(trimmedName, null))
        {
            return false;
        }

        bool added = false;
        await RunExclusiveAsync(async () =>
        {
            GoalCategory category = new()
            {
                Name = trimmedName,
                Color = "#A7ADB5",
                Position = AllCategories.Count == 0 ? 1 : AllCategories.Max(item => item.Position) + 1
            };
            await _repository.AddCategoryAsync(category);
            await RefreshCategoriesCoreAsync();
            BuildMatrixRows();
            added = true;
        });
        return added;
    }

    /// <summary>
    /// The name is set on the shared instance before saving. If the save or refresh throws, the old
    /// name is put back before the exception reaches RunExclusiveAsync.
    /// </summary>
    public async Task<bool> RenameCategoryAsync(GoalCategory? category, string name)
    {
        string trimmedName = name?.Trim() ?? string.Empty;
        if (!CanManageCategory(category))
        {
            ErrorMessage = "Select an active goal category to rename.";
            return false;
        }
        if (!ValidateCategoryName(trimmedName, category!.Id))
        {
            return false;
        }

        string oldName = category.Name;
        bool renamed = false;
        await RunExclusiveAsync(async () =>
        {
            category.Name = trimmedName;
            try
            {
                await _repository.SaveCategoryAsync(category);
                await RefreshCategoriesCoreAsync();
                BuildMatrixRows();
                renamed = true;
            }
            catch
            {
                category.Name = oldName;
                throw;
            }
        });
        return renamed;
    }

    /// <summary>
    /// Archives by Id and reloads the categories; the goal list and matrix rows are then refreshed
    /// against the new category sets.
    /// </summary>
    public async Task<bool> ArchiveCategoryAsync(GoalCategory? category)
    {
        if (!CanManageCategory(category))
        {
            ErrorMessage = "Select an active goal category to archive.";
            return false;
        }
        bool archived = false;
        await RunExclusiveAsync(async () =>
        {
            await _repository.ArchiveCategoryAsync(category!.Id!.Value);
            await RefreshCategoriesCoreAsync();
            ApplyCategoryFilter();
            BuildMatrixRows();
            archived = true;
        });
        return archived;
    }

    /// <summary>
    /// Indexes AllCategories, which also holds archived categories, so one step can pass an
    /// archived one. The move happens in the bound collection first, then every position is stored
    /// and the lists are reloaded.
    /// </summary>
    public async Task MoveCategoryAsync(GoalCategory? category, int offset)
    {
        if (category is null)
        {
            return;
        }
        int index = AllCategories.IndexOf(category);
        int targetIndex = index + offset;
        if (index < 0 || targetIndex < 0 || targetIndex >= AllCategories.Count)
        {
            return;
        }

        await RunExclusiveAsync(async () =>
        {
            AllCategories.Move(index, targetIndex);
            await _repository.UpdateCategoryPositionsAsync([.. AllCategories]);
            await RefreshCategoriesCoreAsync();
            BuildMatrixRows();
        });
    }

    /// <summary>
    /// Offset 0 with current set jumps to the period that holds DemoMode.Today.
    /// </summary>
    public Task PreviousPeriodAsync() => ChangePeriodAsync(-1);
    public Task NextPeriodAsync() => ChangePeriodAsync(1);
    public Task CurrentPeriodAsync() => ChangePeriodAsync(0, current: true);

    public Task PreviousWeekAsync() => PreviousPeriodAsync();
    public Task NextWeekAsync() => NextPeriodAsync();
    public Task CurrentWeekAsync() => CurrentPeriodAsync();

    /// <summary>
    /// Validates and saves the current period before leaving it, as SwitchHorizonAsync does.
    /// </summary>
    private async Task ChangePeriodAsync(int offset, bool current = false)
    {
        await RunExclusiveAsync(async () =>
        {
            if (!ValidateGoals())
            {
                return;
            }
            await _repository.SavePeriodAsync(_periodGoals);
            // In age mode the age moves instead of a date. LoadPeriodCoreAsync then takes the
            // age-year period in place of its date argument, so the anchor computed below does not
            // change which period loads.
            if (SelectedHorizon == GoalHorizon.Yearly && IsAgeYearSelected)
            {
                _selectedAge = current
                    ? CalculateCurrentAge(Birthday!.Value, DemoMode.Today)
                    : Math.Max(0, _selectedAge + offset);
                RaisePeriodProperties();
            }
            // Weekly offsets move by seven days per step and monthly ones by whole months;
            // LoadPeriodCoreAsync then normalizes the date to the start of its period.
            DateTime anchor = current ? DemoMode.Today : ShiftPeriod(SelectedHorizon, SelectedPeriodStart, offset);
            await LoadPeriodCoreAsync(SelectedHorizon, anchor);
            // Also moves the matrix column for this horizon, since LoadPeriodCoreAsync has just
            // updated its anchor.
            await LoadMatrixHorizonCoreAsync(SelectedHorizon);
            await LoadOverviewCoreAsync();
        });
    }

    /// <summary>
    /// Age years have no calendar anchor, so in age mode the date argument is replaced by
    /// GetSelectedPeriod; yearly goals are looked up by (mode, value) rather than by date range.
    /// </summary>
    private async Task LoadPeriodCoreAsync(GoalHorizon horizon, DateTime date)
    {
        // For yearly this is the calendar year of date; the block below may replace it.
        GoalPeriod period = GetPeriod(horizon, date);
        if (horizon == GoalHorizon.Yearly)
        {
            // In age mode the period comes from the selected age; in calendar mode it is the year
            // that holds the date argument.
            if (IsAgeYearSelected)
            {
                period = GetSelectedPeriod();
            }
            int value = IsAgeYearSelected ? _selectedAge : period.StartDate.Year;
            IReadOnlyList<Goal> loadedGoals = await _repository.GetYearlyGoalsAsync(_selectedYearlyMode, value);
            await PopulateGoalMetadataAsync(loadedGoals);
            _periodGoals.Clear();
            // Goals with blank titles are left out, and ties in Position fall back to Id order.
            _periodGoals.AddRange(loadedGoals
                .Where(goal => !string.IsNullOrWhiteSpace(goal.Title))
                .OrderBy(goal => goal.Position)
                .ThenBy(goal => goal.Id));
        }
        else
        {
            IReadOnlyList<Goal> loadedGoals = await _repository.GetPeriodAsync(
                horizon,
                period.StartDate,
                period.EndDate);
            await PopulateGoalMetadataAsync(loadedGoals);
            _periodGoals.Clear();
            _periodGoals.AddRange(loadedGoals
                .Where(goal => !string.IsNullOrWhiteSpace(goal.Title))
                .OrderBy(goal => goal.Position)
                .ThenBy(goal => goal.Id));
        }
        // Age-mode loads leave the yearly anchor alone, so going back to calendar mode finds the
        // last calendar year shown.
        if (horizon != GoalHorizon.Yearly || !IsAgeYearSelected)
        {
            _periodAnchors[horizon] = period.StartDate;
        }

        // Setting the start raises the period texts. Positions are then renumbered from 1 in the
        // loaded order, in memory only, until a later SavePeriodAsync or UpdatePositionsAsync
        // stores this list.
        SelectedPeriodStart = period.StartDate;
        NormalizeInMemoryPositions();
        ApplyCategoryFilter();
        RaiseGoalSummaryProperties();
    }

    /// <summary>
    /// Reads each horizon's matrix period and loads all seven lists, then fills metadata in one
    /// pass over their concatenation, so GetAllAsync runs once for the batch.
    /// </summary>
    private async Task LoadMatrixCoreAsync()
    {
        GoalPeriod weeklyPeriod = GetMatrixPeriod(GoalHorizon.Weekly);
        GoalPeriod monthlyPeriod = GetMatrixPeriod(GoalHorizon.Monthly);
        GoalPeriod quarterlyPeriod = GetMatrixPeriod(GoalHorizon.Quarterly);
        GoalPeriod threeYearPeriod = GetMatrixPeriod(GoalHorizon.ThreeYear);
        GoalPeriod fiveYearPeriod = GetMatrixPeriod(GoalHorizon.FiveYear);
        GoalPeriod tenYearPeriod = GetMatrixPeriod(GoalHorizon.TenYear);
        GoalPeriod yearlyPeriod = GetMatrixPeriod(GoalHorizon.Yearly);
        IReadOnlyList<Goal> weekly = await _repository.GetPeriodAsync(GoalHorizon.Weekly, weeklyPeriod.StartDate, weeklyPeriod.EndDate);
        IReadOnlyList<Goal> monthly = await _repository.GetPeriodAsync(GoalHorizon.Monthly, monthlyPeriod.StartDate, monthlyPeriod.EndDate);
        IReadOnlyList<Goal> quarterly = await _repository.GetPeriodAsync(GoalHorizon.Quarterly, quarterlyPeriod.StartDate, quarterlyPeriod.EndDate);
        IReadOnlyList<Goal> threeYear = await _repository.GetPeriodAsync(GoalHorizon.ThreeYear, threeYearPeriod.StartDate, threeYearPeriod.EndDate);
        IReadOnlyList<Goal> fiveYear = await _repository.GetPeriodAsync(GoalHorizon.FiveYear, fiveYearPeriod.StartDate, fiveYearPeriod.EndDate);
        IReadOnlyList<Goal> tenYear = await _repository.GetPeriodAsync(GoalHorizon.TenYear, tenYearPeriod.StartDate, tenYearPeriod.EndDate);
        int yearlyValue = IsAgeYearSelected ? _selectedAge : yearlyPeriod.StartDate.Year;
        IReadOnlyList<Goal> yearly = await _repository.GetYearlyGoalsAsync(_selectedYearlyMode, yearlyValue);
        await PopulateGoalMetadataAsync(weekly.Concat(monthly).Concat(quarterly).Concat(yearly).Concat(threeYear).Concat(fiveYear).Concat(tenYear));
        ReplaceMatrixGoals(GoalHorizon.Weekly, weekly);
        ReplaceMatrixGoals(GoalHorizon.Monthly, monthly);
        ReplaceMatrixGoals(GoalHorizon.Quarterly, quarterly);
        ReplaceMatrixGoals(GoalHorizon.ThreeYear, threeYear);
        ReplaceMatrixGoals(GoalHorizon.FiveYear, fiveYear);
        ReplaceMatrixGoals(GoalHorizon.TenYear, tenYear);
        ReplaceMatrixGoals(GoalHorizon.Yearly, yearly);
        // Rows are built only after every list is replaced, so no row mixes old and new goals.
        BuildMatrixRows();
        RaiseMatrixProperties();
        await RefreshCurrentWeekSummaryCoreAsync();
    }

    /// <summary>
    /// Always reports the week that holds DemoMode.Today, whatever week the matrix shows. Failures
    /// are caught and logged here and blank the text, so they do not abort the matrix load that
    /// called this method.
    /// </summary>
    private async Task RefreshCurrentWeekSummaryCoreAsync()
    {
        try
        {
            GoalPeriod period = GoalPeriodService.GetWeeklyPeriod(DemoMode.Today);
            IReadOnlyList<Goal> currentWeekGoals = await _repository.GetPeriodAsync(
                GoalHorizon.Weekly,
                period.StartDate,
                period.EndDate);
            CurrentWeekSummaryText = currentWeekGoals.Count == 0
                ? string.Empty
                : $"THIS WEEK · {currentWeekGoals.Count(goal => goal.IsCompleted)} OF {currentWeekGoals.Count} GOALS COMPLETED";
        }
        catch (Exception exception)
        {
            CurrentWeekSummaryText = string.Empty;
            App.LogStartupException("Goals Today weekly summary loading failed", exception);
        }
    }

    /// <summary>
    /// Reloads a single matrix column, used when only one horizon's period moved.
    /// </summary>
    private async Task LoadMatrixHorizonCoreAsync(GoalHorizon horizon)
    {
        GoalPeriod period = GetMatrixPeriod(horizon);
        IReadOnlyList<Goal> goals;
        if (horizon == GoalHorizon.Yearly)
        {
            int value = IsAgeYearSelected ? _selectedAge : period.StartDate.Year;
            goals = await _repository.GetYearlyGoalsAsync(_selectedYearlyMode, value);
        }
        else
        {
            goals = await _repository.GetPeriodAsync(horizon, period.StartDate, period.EndDate);
        }

        await PopulateGoalMetadataAsync(goals);
        ReplaceMatrixGoals(horizon, goals);
        BuildMatrixRows();
        RaiseMatrixProperties();
    }

    /// <summary>
    /// Uses the same filtering and ordering as the period list: blank titles dropped, then
    /// Position, then Id.
    /// </summary>
    private void ReplaceMatrixGoals(GoalHorizon horizon, IReadOnlyList<Goal> goals)
    {
        _matrixGoals[horizon].Clear();
        _matrixGoals[horizon].AddRange(goals
            .Where(goal => !string.IsNullOrWhiteSpace(goal.Title))
            .OrderBy(goal => goal.Position)
            .ThenBy(goal => goal.Id));
    }

    /// <summary>
    /// Fills display-only fields from one GetAllAsync snapshot: category name, parent title, and
    /// counts of direct and completed children. A category id missing from AllCategories shows as
    /// Other, and a parent id with no stored goal gives an empty title.
    /// </summary>
    private async Task PopulateGoalMetadataAsync(IEnumerable<Goal> goals)
    {
        IReadOnlyList<Goal> all = await _repository.GetAllAsync();
        Dictionary<long, Goal> goalsById = all
            .Where(goal => goal.Id is not null)
            .ToDictionary(goal => goal.Id!.Value);
        // Counts direct children only: a goal whose ParentGoalId is 5 adds one to entry 5, and
        // grandchildren are not counted.
        Dictionary<long, int> childCounts = all
            .Where(goal => goal.ParentGoalId is not null)
            .GroupBy(goal => goal.ParentGoalId!.Value)
            .ToDictionary(group => group.Key, group => group.Count());
        Dictionary<long, string> categoryNames = AllCategories
            .Where(category => category.Id is not null)
            .ToDictionary(category => category.Id!.Value, category => category.Name);

        foreach (Goal goal in goals)
        {
            goal.CategoryDisplayName = categoryNames.GetValueOrDefault(goal.CategoryId, "Other");
            goal.ParentGoalTitle = goal.ParentGoalId is long parentGoalId
                && goalsById.TryGetValue(parentGoalId, out Goal? parentGoal)
                    ? parentGoal.Title
                    : string.Empty;
            goal.ChildGoalCount = goal.Id is long goalId
                ? childCounts.GetValueOrDefault(goalId)
                : 0;
            // Completed children are counted by scanning the whole snapshot once for each goal.
            goal.CompletedChildGoalCount = goal.Id is long parentId
                ? all.Count(child => child.ParentGoalId == parentId && child.IsCompleted)
                : 0;
        }
    }

    private async Task LoadOverviewCoreAsync()
    {
        IReadOnlyList<Goal> allGoals = await _repository.GetAllAsync();
        // Goals with blank titles are ignored by the week count and the parent check below.
        List<Goal> all = [.. allGoals.Where(goal => !string.IsNullOrWhiteSpace(goal.Title))];
        await PopulateGoalMetadataAsync(all);
        // The overview source is the union of the matrix lists, so it follows the matrix periods
        // rather than the period view.
        List<Goal> selectedPeriodGoals = GoalHierarchyService.OrderedHorizons
            .SelectMany(horizon => _matrixGoals[horizon])
            .DistinctBy(goal => goal.Id)
            .ToList();
        await PopulateGoalMetadataAsync(selectedPeriodGoals);
        _overviewSource = selectedPeriodGoals;
        GoalPeriod week = GoalPeriodService.GetWeeklyPeriod(DemoMode.Today);
        ActiveGoalCount = _overviewSource.Count(goal => !goal.IsCompleted);
        // Counts goals of any horizon and period whose completion time, converted from UTC to
        // local time, falls on a date inside today's week.
        CompletedThisWeekCount = all.Count(goal => goal.CompletedAtUtc is DateTime completed
            && completed.ToLocalTime().Date >= week.StartDate
            && completed.ToLocalTime().Date <= week.EndDate);
        List<Goal> yearlyGoals = _matrixGoals[GoalHorizon.Yearly];
        HasYearlyGoals = yearlyGoals.Count > 0;
        // Example: 3 of 4 yearly goals done gives 75.
        YearlyGoalProgressPercent = HasYearlyGoals
            ? (int)Math.Round(yearlyGoals.Count(goal => goal.IsCompleted) * 100.0 / yearlyGoals.Count)
            : 0;
        // A goal counts as unlinked when it is open, below the ten-year horizon, and has no
        // parent, and at least one other titled goal could be its parent under CanBeParent. A goal
        // with no possible parent is not counted.
        UnlinkedGoalCount = _overviewSource.Count(goal => !goal.IsCompleted
            && goal.Horizon != GoalHorizon.TenYear
            && goal.ParentGoalId is null
            && all.Any(parent => parent.Id != goal.Id
                && GoalHierarchyService.CanBeParent(goal.Horizon, parent.Horizon)));

        // Rebuilds the tabs: an All tab with a null horizon and the count of all open goals, then
        // one tab per horizon with its open-goal count, marking the tab that matches
        // _overviewHorizon.
        HorizonTabs.Clear();
        HorizonTabs.Add(new GoalHorizonTabItem(null, "All", "#A7ADB5", _overviewSource.Count(goal => !goal.IsCompleted), _overviewHorizon is null));
        foreach (GoalHorizon horizon in GoalHierarchyService.OrderedHorizons)
        {
            HorizonTabs.Add(new GoalHorizonTabItem(
                horizon,
                GoalHierarchyService.GetDisplayName(horizon),
                GoalHierarchyService.GetColor(horizon),
                _overviewSource.Count(goal => goal.Horizon == horizon && !goal.IsCompleted),
                _overviewHorizon == horizon));
        }

        LadderItems.Clear();
        // Walks OrderedHorizons in reverse and takes, for each horizon, its first open goal by
        // Position, then Title; horizons without an open goal add nothing.
        foreach (GoalHorizon horizon in GoalHierarchyService.OrderedHorizons.Reverse())
        {
            Goal? goal = _overviewSource
                .Where(item => item.Horizon == horizon && !item.IsCompleted)
                .OrderBy(item => item.Position)
                .ThenBy(item => item.Title)
                .FirstOrDefault();
            if (goal is not null)
            {
                LadderItems.Add(new GoalLadderItem(goal));
            }
        }
        // Refills OverviewGoals from the new source before the counters are raised.
        ApplyOverviewFilter();
        OnPropertyChanged(nameof(ActiveGoalCount));
        OnPropertyChanged(nameof(CompletedThisWeekCount));
        OnPropertyChanged(nameof(YearlyGoalProgressPercent));
        OnPropertyChanged(nameof(HasYearlyGoals));
        OnPropertyChanged(nameof(YearlyGoalProgressDisplay));
        OnPropertyChanged(nameof(YearlyGoalProgressCaption));
        OnPropertyChanged(nameof(YearlyGoalProgressBarVisibility));
        OnPropertyChanged(nameof(UnlinkedGoalCount));
    }

    /// <summary>
    /// Sorts open goals first, then by horizon rank, Position and Title.
    /// </summary>
    private void ApplyOverviewFilter()
    {
        OverviewGoals.Clear();
        foreach (Goal goal in _overviewSource
            .Where(goal => _overviewHorizon is null || goal.Horizon == _overviewHorizon)
            .OrderBy(goal => goal.IsCompleted)
            .ThenBy(goal => GoalHierarchyService.GetRank(goal.Horizon))
            .ThenBy(goal => goal.Position)
            .ThenBy(goal => goal.Title))
        {
            OverviewGoals.Add(goal);
        }
        for (int index = 0; index < HorizonTabs.Count; index++)
        {
            // Tab items are replaced with copies made by "with" rather than changed in place, so
            // the collection raises a replace notification for each slot and the bound tabs
            // redraw.
            HorizonTabs[index] = HorizonTabs[index] with { IsSelected = HorizonTabs[index].Horizon == _overviewHorizon };
        }
        OnPropertyChanged(nameof(OverviewEmptyVisibility));
        OnPropertyChanged(nameof(OverviewGoalsVisibility));
    }

    private void BuildMatrixRows()
    {
        // Categories that have goals in the horizons of the current matrix view. In Today and
        // Horizons modes DisplayHorizons is empty, so this set is empty.
        HashSet<long> referencedCategoryIds = DisplayHorizons
            .SelectMany(horizon => _matrixGoals[horizon])
            .Select(goal => goal.CategoryId)
            .ToHashSet();
        bool hasAnyGoals = referencedCategoryIds.Count > 0;
        long? selectedCategoryId = SelectedCategoryFilter?.CategoryId;
        // Keeps an archived category only while it still has goals shown. Empty categories are
        // hidden unless no category has any goal, show-all is on, or one category is filtered.
        // Example: active categories A and B with goals only in A show only A; with show-all on
        // both appear.
        List<GoalCategory> categories =
        [
            .. AllCategories
                .Where(category => !category.IsArchived
                    || category.Id is long id && referencedCategoryIds.Contains(id))
                .Where(category => selectedCategoryId is null || category.Id == selectedCategoryId)
                .Where(category => !hasAnyGoals
                    || _showAllMatrixCategories
                    || selectedCategoryId is not null
                    || category.Id is long visibleId && referencedCategoryIds.Contains(visibleId))
                .OrderBy(category => category.Position)
                .ThenBy(category => category.Name)
        ];
        MatrixRows.Clear();
        foreach (GoalCategory category in categories)
        {
            // Categories that were never stored have no Id and get no row.
            if (category.Id is not long id)
            {
                continue;
            }
            GoalMatrixCell[] cells = IsExecutionSelected
                ? [
                    CreateMatrixCell(GoalHorizon.Weekly, id),
                    CreateMatrixCell(GoalHorizon.Monthly, id),
                    CreateMatrixCell(GoalHorizon.Quarterly, id)
                ]
                : [
                    CreateMatrixCell(GoalHorizon.Yearly, id),
                    CreateMatrixCell(GoalHorizon.ThreeYear, id),
                    CreateMatrixCell(GoalHorizon.FiveYear, id),
                    CreateMatrixCell(GoalHorizon.TenYear, id)
                ];
            MatrixRows.Add(new GoalMatrixRow(category, cells));
        }
    }

    /// <summary>
    /// A cell holds the horizon's goals in one category, open ones first, then by Position and
    /// Title.
    /// </summary>
    private GoalMatrixCell CreateMatrixCell(GoalHorizon horizon, long categoryId)
    {
        return new GoalMatrixCell(
            horizon,
            categoryId,
            _matrixGoals[horizon]
                .Where(goal => goal.CategoryId == categoryId)
                .OrderBy(goal => goal.IsCompleted)
                .ThenBy(goal => goal.Position)
                .ThenBy(goal => goal.Title));
    }

    /// <summary>
    /// In age mode without a birthday it falls back to the calendar year of the yearly anchor.
    /// </summary>
    private GoalPeriod GetMatrixPeriod(GoalHorizon horizon)
    {
        if (horizon == GoalHorizon.Yearly
            && IsAgeYearSelected
            && Birthday is DateTime birthday)
        {
            return GoalPeriodService.GetAgeYearPeriod(birthday, _selectedAge);
        }

        return GetPeriod(horizon, _periodAnchors[horizon]);
    }

    /// <summary>
    /// Raised by hand because these labels are computed from the anchors and the age.
    /// </summary>
    private void RaiseMatrixProperties()
    {
        OnPropertyChanged(nameof(MatrixYearLabel));
        OnPropertyChanged(nameof(MatrixYearDetail));
        OnPropertyChanged(nameof(MatrixMonthLabel));
        OnPropertyChanged(nameof(MatrixWeekLabel));
        OnPropertyChanged(nameof(MatrixQuarterLabel));
        OnPropertyChanged(nameof(MatrixThreeYearLabel));
        OnPropertyChanged(nameof(MatrixFiveYearLabel));
        OnPropertyChanged(nameof(MatrixTenYearLabel));
        OnPropertyChanged(nameof(MatrixSummaryText));
        OnPropertyChanged(nameof(MatrixCategoryVisibilityActionVisibility));
        RaiseYearlyModeProperties();
    }

    private async Task RefreshCategoriesCoreAsync()
    {
        // The current filter is read before the collections are cleared so it can be restored
        // afterwards.
        long? selectedCategoryId = SelectedCategoryFilter?.CategoryId;
        // The returned list fills AllCategories as is and, with archived categories dropped,
        // ActiveCategories.
        IReadOnlyList<GoalCategory> categories = await _repository.GetCategoriesAsync(true);
        AllCategories.Clear();
        foreach (GoalCategory category in categories)
        {
            AllCategories.Add(category);
        }
        ActiveCategories.Clear();
        foreach (GoalCategory category in categories.Where(category => !category.IsArchived))
        {
            ActiveCategories.Add(category);
        }
        // Fallback category: an active one named Other in any letter case, else the protected
        // active category with the highest Id, else the first active one.
        GoalCategory? otherCategory = ActiveCategories.FirstOrDefault(category =>
                string.Equals(category.Name, "Other", StringComparison.OrdinalIgnoreCase))
            ?? ActiveCategories.Where(category => category.IsProtected).OrderByDescending(category => category.Id).FirstOrDefault()
            ?? ActiveCategories.FirstOrDefault();
        _otherCategoryId = otherCategory?.Id ?? 0;
        CategoryFilters.Clear();
        CategoryFilters.Add(new GoalCategoryFilterOption(null, "All"));
        foreach (GoalCategory category in ActiveCategories)
        {
            CategoryFilters.Add(new GoalCategoryFilterOption(category.Id, category.Name));
        }
        // Keeps the selected filter while its category is still active and otherwise falls back to
        // All. The backing field is set directly to skip the setter's rebuilds, and the change is
        // raised by hand.
        _selectedCategoryFilter = CategoryFilters.FirstOrDefault(item => item.CategoryId == selectedCategoryId)
            ?? CategoryFilters[0];
        OnPropertyChanged(nameof(SelectedCategoryFilter));
        OnPropertyChanged(nameof(OtherCategoryId));
        OnPropertyChanged(nameof(CanAddGoal));
        ApplyCategoryFilter();
    }

    /// <summary>
    /// Rejects blank names and names that match another category case-insensitively, archived ones
    /// included. The category being renamed is excluded, so renaming "work" to "Work" passes.
    /// </summary>
    private bool ValidateCategoryName(string name, long? existingCategoryId)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            ErrorMessage = "Enter a category name.";
            return false;
        }
        if (AllCategories.Any(category => category.Id != existingCategoryId
            && string.Equals(category.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            ErrorMessage = "A goal category with that name already exists.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Rebuilds Goals from _periodGoals; a null selected category id keeps every goal.
    /// </summary>
    private void ApplyCategoryFilter()
    {
        long? selectedCategoryId = SelectedCategoryFilter?.CategoryId;
        Goals.Clear();
        foreach (Goal goal in _periodGoals.Where(goal => selectedCategoryId is null
            || goal.CategoryId == selectedCategoryId))
        {
            Goals.Add(goal);
        }
        OnPropertyChanged(nameof(GoalsVisibility));
        OnPropertyChanged(nameof(FilteredEmptyStateVisibility));
    }

    /// <summary>
    /// Checks every goal of the period list, not only the filtered ones, and sets the message on
    /// failure.
    /// </summary>
    private bool ValidateGoals()
    {
        if (_periodGoals.All(goal => !string.IsNullOrWhiteSpace(goal.Title)))
        {
            return true;
        }
        ErrorMessage = "A " + HorizonDisplayName.ToLowerInvariant() + " goal title cannot be blank.";
        return false;
    }

    /// <summary>
    /// Waits for the gate, marks busy, clears the old error, runs the operation and releases in
    /// finally, so a failure cannot leave the gate held. Exceptions are logged and replaced by a
    /// fixed message and are not rethrown, so callers learn of a failure only through flags their
    /// lambdas set after the calls that can throw.
    /// </summary>
    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        await _operationGate.WaitAsync();
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            await operation();
        }
        catch (Exception exception)
        {
            ErrorMessage = "Goals could not be saved or loaded. The rest of the app is still available.";
            App.LogStartupException("Goals operation failed", exception);
        }
        finally
        {
            IsBusy = false;
            _operationGate.Release();
        }
    }

    /// <summary>
    /// Rewrites positions from 1 in list order, so gaps or duplicates from the store disappear.
    /// </summary>
    private void NormalizeInMemoryPositions()
    {
        for (int index = 0; index < _periodGoals.Count; index++)
        {
            _periodGoals[index].Position = index + 1;
        }
    }

    /// <summary>
    /// Raised by hand because these counts and texts are computed from _periodGoals and raise no
    /// notification themselves.
    /// </summary>
    private void RaiseGoalSummaryProperties()
    {
        OnPropertyChanged(nameof(ProgressText));
        OnPropertyChanged(nameof(TotalGoalsCount));
        OnPropertyChanged(nameof(CompletedGoalsCount));
        OnPropertyChanged(nameof(RemainingGoalsCount));
        OnPropertyChanged(nameof(CompletionPercent));
        OnPropertyChanged(nameof(CompletionFraction));
        OnPropertyChanged(nameof(CompletedGoalsText));
        OnPropertyChanged(nameof(RemainingGoalsText));
        OnPropertyChanged(nameof(GoalsVisibility));
        OnPropertyChanged(nameof(EmptyStateVisibility));
        OnPropertyChanged(nameof(FilteredEmptyStateVisibility));
        OnPropertyChanged(nameof(ProgressVisibility));
        OnPropertyChanged(nameof(CanAddGoal));
    }

    /// <summary>
    /// Raises every horizon-dependent text, then the period texts and summary counts, which also
    /// change with the horizon.
    /// </summary>
    private void RaiseHorizonProperties()
    {
        OnPropertyChanged(nameof(IsWeeklySelected));
        OnPropertyChanged(nameof(IsMonthlySelected));
        OnPropertyChanged(nameof(IsQuarterlySelected));
        OnPropertyChanged(nameof(IsYearlySelected));
        OnPropertyChanged(nameof(IsThreeYearSelected));
        OnPropertyChanged(nameof(IsFiveYearSelected));
        OnPropertyChanged(nameof(IsTenYearSelected));
        OnPropertyChanged(nameof(YearlyModeSelectorVisibility));
        OnPropertyChanged(nameof(HorizonTitle));
        OnPropertyChanged(nameof(HorizonPrompt));
        OnPropertyChanged(nameof(HorizonDisplayName));
        OnPropertyChanged(nameof(PeriodUnitName));
        OnPropertyChanged(nameof(PreviousPeriodButtonText));
        OnPropertyChanged(nameof(NextPeriodButtonText));
        OnPropertyChanged(nameof(CurrentPeriodButtonText));
        OnPropertyChanged(nameof(AddGoalButtonText));
        OnPropertyChanged(nameof(AddOverviewGoalButtonText));
        OnPropertyChanged(nameof(ProgressHeading));
        OnPropertyChanged(nameof(EmptyGoalsText));
        OnPropertyChanged(nameof(EmptyProgressText));
        RaisePeriodProperties();
        RaiseGoalSummaryProperties();
    }

    /// <summary>
    /// Raised whenever the start or the age changes, since all of these texts read one of them.
    /// </summary>
    private void RaisePeriodProperties()
    {
        OnPropertyChanged(nameof(SelectedWeekStart));
        OnPropertyChanged(nameof(WeekContextText));
        OnPropertyChanged(nameof(WeekRangeText));
        OnPropertyChanged(nameof(PeriodContextText));
        OnPropertyChanged(nameof(PeriodRangeText));
        OnPropertyChanged(nameof(AgePeriodDetailText));
        OnPropertyChanged(nameof(SelectedOverviewPeriodTitle));
        OnPropertyChanged(nameof(SelectedOverviewPeriodNavigation));
    }

    /// <summary>
    /// In age mode the current period is the one whose age equals today's age; otherwise the
    /// selected start must equal the start of the period that holds today.
    /// </summary>
    private bool IsCurrentPeriod => SelectedHorizon == GoalHorizon.Yearly && IsAgeYearSelected
        ? Birthday is DateTime birthday && _selectedAge == CalculateCurrentAge(birthday, DemoMode.Today)
        : SelectedPeriodStart == GetPeriod(SelectedHorizon, DemoMode.Today).StartDate;

    /// <summary>
    /// Multi-year periods are computed from January 1 of the date's year, and the yearly case
    /// always gives the calendar year; age years come from GetAgeYearPeriod through
    /// GetSelectedPeriod or GetMatrixPeriod.
    /// </summary>
    private static GoalPeriod GetPeriod(GoalHorizon horizon, DateTime date)
    {
        return horizon switch
        {
            GoalHorizon.Quarterly => GoalPeriodService.GetQuarterlyPeriod(date),
            GoalHorizon.Monthly => GoalPeriodService.GetMonthlyPeriod(date),
            GoalHorizon.Yearly => GoalPeriodService.GetCalendarYearPeriod(date.Year),
            GoalHorizon.ThreeYear => GoalPeriodService.GetThreeYearPeriod(new DateTime(date.Year, 1, 1)),
            GoalHorizon.FiveYear => GoalPeriodService.GetFiveYearPeriod(new DateTime(date.Year, 1, 1)),
            GoalHorizon.TenYear => GoalPeriodService.GetTenYearPeriod(new DateTime(date.Year, 1, 1)),
            _ => GoalPeriodService.GetWeeklyPeriod(date)
        };
    }

    /// <summary>
    /// Moves a period start by offset whole periods: quarterly with offset -1 steps back three
    /// months, weekly with offset 2 steps forward 14 days.
    /// </summary>
    private static DateTime ShiftPeriod(GoalHorizon horizon, DateTime periodStart, int offset)
    {
        return horizon switch
        {
            GoalHorizon.Quarterly => periodStart.AddMonths(offset * 3),
            GoalHorizon.Monthly => periodStart.AddMonths(offset),
            GoalHorizon.Yearly => periodStart.AddYears(offset),
            GoalHorizon.ThreeYear => periodStart.AddYears(offset * 3),
            GoalHorizon.FiveYear => periodStart.AddYears(offset * 5),
            GoalHorizon.TenYear => periodStart.AddYears(offset * 10),
            _ => periodStart.AddDays(offset * 7)
        };
    }

    /// <summary>
    /// Without a birthday, age mode falls back to the calendar period of SelectedPeriodStart.
    /// </summary>
    private GoalPeriod GetSelectedPeriod()
    {
        return SelectedHorizon == GoalHorizon.Yearly
            && IsAgeYearSelected
            && Birthday is DateTime birthday
            ? GoalPeriodService.GetAgeYearPeriod(birthday, _selectedAge)
            : GetPeriod(SelectedHorizon, SelectedPeriodStart);
    }

    /// <summary>
    /// Raises the mode flags and every text that reads the mode, including the period texts.
    /// </summary>
    private void RaiseYearlyModeProperties()
    {
        OnPropertyChanged(nameof(IsCalendarYearSelected));
        OnPropertyChanged(nameof(IsAgeYearSelected));
        OnPropertyChanged(nameof(AgePeriodDetailVisibility));
        OnPropertyChanged(nameof(PeriodUnitName));
        OnPropertyChanged(nameof(PreviousPeriodButtonText));
        OnPropertyChanged(nameof(NextPeriodButtonText));
        OnPropertyChanged(nameof(CurrentPeriodButtonText));
        RaisePeriodProperties();
    }

    /// <summary>
    /// Starts from the difference of the years and steps back one when the start of that age year,
    /// as GetAgeYearPeriod reports it, still lies after today. Example: born in year B, with today
    /// in year B+30 before that age year starts, gives 29. Results are clamped at 0, also for a
    /// birthday after today.
    /// </summary>
    public static int CalculateCurrentAge(DateTime birthday, DateTime today)
    {
        int candidate = today.Year - birthday.Year;
        DateTime birthdayThisCandidateYear = GoalPeriodService.GetAgeYearPeriod(
            birthday,
            Math.Max(0, candidate)).StartDate;
        if (today.Date < birthdayThisCandidateYear)
        {
            candidate--;
        }
        return Math.Max(0, candidate);
    }

    /// <summary>
    /// Returns the start of the week that holds date, as GetWeeklyPeriod computes it.
    /// </summary>
    public static DateTime GetWeekStart(DateTime date) =>
        GoalPeriodService.GetWeeklyPeriod(date).StartDate;

    /// <summary>
    /// Full range with day, month and year on both ends.
    /// </summary>
    private static string FormatPeriod(GoalPeriod period)
    {
        return $"{period.StartDate:dd MMM yyyy} – {period.EndDate:dd MMM yyyy}";
    }

    /// <summary>
    /// Horizons shown by the matrix in each mode. The other modes show none, which empties
    /// MatrixSummaryText and the category set BuildMatrixRows reads.
    /// </summary>
    private IReadOnlyList<GoalHorizon> DisplayHorizons => _overviewMode switch
    {
        GoalsOverviewMode.Execution => [GoalHorizon.Weekly, GoalHorizon.Monthly, GoalHorizon.Quarterly],
        GoalsOverviewMode.Direction => [GoalHorizon.Yearly, GoalHorizon.ThreeYear, GoalHorizon.FiveYear, GoalHorizon.TenYear],
        _ => []
    };
}
