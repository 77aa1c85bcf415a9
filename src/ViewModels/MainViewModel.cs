/*
 * Runs the main timesheet window: it loads one selected day of quarter-hour slots from the
 * repository into Slots, follows the slot that holds the current time, and writes edits back. Slot
 * edits raise PropertyChanged, and the handlers turn these into a pending set that a debounced
 * timer flushes 1.5 seconds after the last edit. Bulk writers (calendar sync, recurring plans,
 * fill down, drags, copy planned to actual) set _suspendAutosave while they change slots, save
 * directly, and then remove those slots from the pending set. Four DispatcherTimers drive the
 * active-slot refresh, the periodic calendar sync, the weekly report check and autosave.
 * InitializeAsync must run before anything loads or saves, and Dispose stops the timers and writes
 * pending edits synchronously.
 */
using System.Collections.ObjectModel;
using System.Media;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ProductivityTimesheetApp.Data;
using ProductivityTimesheetApp.Infrastructure;
using ProductivityTimesheetApp.Models;
using ProductivityTimesheetApp.Services;

namespace ProductivityTimesheetApp.ViewModels;

public sealed class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Values stored in PlannedActivitySource that record where a slot's planned text came from;
    /// they are compared ordinally, and recurring rules skip slots marked Manual.
    /// </summary>
    private const string OutlookPlannedActivitySource = "Outlook";
    private const string RecurringPlannedActivitySource = "Recurring";
    private const string ManualPlannedActivitySource = "Manual";

    private readonly ITimesheetRepository _repository;
    private readonly CsvTimesheetService _csvService;
    private readonly OutlookCalendarService _outlookCalendarService;
    private readonly WeeklyPerformanceReportService _weeklyPerformanceReportService;
    private readonly AppSettingsService _settingsService;
    private readonly IFileDialogService _fileDialogService;
    /// <summary>
    /// Fires every 15 seconds to resolve the current slot again, so the active slot switches within
    /// about 15 seconds after a quarter-hour boundary.
    /// </summary>
    private readonly DispatcherTimer _currentSlotTimer;
    private readonly DispatcherTimer _outlookSyncTimer;
    private readonly DispatcherTimer _weeklyReportTimer;
    private readonly RelayCommand _previousDayCommand;
    private readonly RelayCommand _nextDayCommand;
    private readonly RelayCommand _todayCommand;
    private readonly AsyncRelayCommand _saveDayCommand;
    private readonly AsyncRelayCommand _importOutlookCalendarCommand;
    private readonly AsyncRelayCommand _sendWeeklyReportNowCommand;
    private readonly AsyncRelayCommand _importCsvCommand;
    private readonly AsyncRelayCommand _exportCsvCommand;
    private readonly AsyncRelayCommand _saveCurrentSlotCommand;
    /// <summary>
    /// Debounce timer: ScheduleAutosave restarts it on every edit, so a burst of typing produces
    /// one save 1.5 seconds after the last keystroke.
    /// </summary>
    private readonly DispatcherTimer _autosaveTimer;
    /// <summary>
    /// Players are held here until their sound ends or fails, then closed and removed; Dispose
    /// closes any that are still playing.
    /// </summary>
    private readonly List<MediaPlayer> _activeSoundPlayers = [];
    /// <summary>
    /// Slots edited but not yet written. Being a set, several edits to the same slot before the
    /// timer fires produce one save.
    /// </summary>
    private readonly HashSet<TimesheetSlot> _pendingAutosaveSlots = [];
    /// <summary>
    /// Case-insensitive keys, so "Email" and "email" share one entry and one count.
    /// </summary>
    private readonly Dictionary<string, int> _activitySuggestionUsageCounts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Slots of the day that holds the current time, which can differ from the selected day;
    /// NextSlot, PreviousSlot and the missing-actual reminder search this list, not Slots.
    /// </summary>
    private IReadOnlyList<TimesheetSlot> _currentDaySlots = Array.Empty<TimesheetSlot>();
    private DateTime? _selectedDate = DemoMode.Today;
    private TimesheetSlot? _currentSlot;
    private string _statusMessage = "Ready";
    private bool _isBusy;
    private bool _isInitialized;
    /// <summary>
    /// Reentrancy guard: a timer tick that arrives while UpdateCurrentSlotAsync is still awaiting
    /// the repository returns at once instead of running a second update.
    /// </summary>
    private bool _isUpdatingCurrentSlot;
    /// <summary>
    /// True while FlushAutosaveAsync is writing; any other flush polls until it clears.
    /// </summary>
    private bool _isAutosaving;
    private bool _isOutlookSyncing;
    private bool _isWeeklyReportSending;
    /// <summary>
    /// Set while Slots is being refilled so that ScheduleAutosave ignores changes during the load.
    /// </summary>
    private bool _isLoadingSlots;
    /// <summary>
    /// Set around programmatic slot changes; it stops ScheduleAutosave and stops the handlers from
    /// marking PlannedActivity edits as Manual.
    /// </summary>
    private bool _suspendAutosave;
    private bool _enableAutomaticOutlookSync = true;
    /// <summary>
    /// Start of the last active slot seen; a change in this value triggers the new-slot sound and
    /// message.
    /// </summary>
    private DateTime? _lastActiveSlotStart;
    /// <summary>
    /// Start of the slot last named in a missing-actual reminder, so the same slot is not reported
    /// on every tick.
    /// </summary>
    private DateTime? _lastMissingActualReminderSlotStart;
    private bool _statsBig3Unavailable;
    private DateTime? _lastOutlookSync;
    /// <summary>
    /// Week start of the last automatic report attempt, which limits automatic sends to one attempt
    /// per week for each run of the app.
    /// </summary>
    private DateTime? _lastWeeklyReportAttemptWeekStart;
    private IReadOnlyList<DailyFocusBig3Item> _statsBig3Items = Array.Empty<DailyFocusBig3Item>();

    /// <summary>
    /// Only wires up dependencies, option lists, commands and timers; no timer starts and no data
    /// loads until InitializeAsync.
    /// </summary>
    public MainViewModel(
        ITimesheetRepository repository,
        CsvTimesheetService csvService,
        OutlookCalendarService outlookCalendarService,
        WeeklyPerformanceReportService weeklyPerformanceReportService,
        AppSettingsService settingsService,
        IFileDialogService fileDialogService)
    {
        _repository = repository;
        _csvService = csvService;
        _outlookCalendarService = outlookCalendarService;
        _weeklyPerformanceReportService = weeklyPerformanceReportService;
        _settingsService = settingsService;
        _fileDialogService = fileDialogService;
        // Sets the backing field rather than the property, so construction does not run the
        // sign-in check, save settings or start a sync.
        _enableAutomaticOutlookSync = _settingsService.Current.OutlookSyncEnabled;

        RefreshCategoryOptions();
        RefreshProjectOptions();

        // Every command is disabled while IsBusy is true; RaiseCommandStates queries them again
        // whenever IsBusy changes.
        _previousDayCommand = new RelayCommand(() => SelectedDate = SelectedDay.AddDays(-1), () => !IsBusy);
        _nextDayCommand = new RelayCommand(() => SelectedDate = SelectedDay.AddDays(1), () => !IsBusy);
        _todayCommand = new RelayCommand(() => SelectedDate = DemoMode.Today, () => !IsBusy);
        _saveDayCommand = new AsyncRelayCommand(SaveSelectedDayAsync, () => !IsBusy);
        _importOutlookCalendarCommand = new AsyncRelayCommand(ImportOutlookCalendarAsync, () => !IsBusy);
        _sendWeeklyReportNowCommand = new AsyncRelayCommand(SendWeeklyReportNowAsync, () => !IsBusy);
        _importCsvCommand = new AsyncRelayCommand(ImportCsvAsync, () => !IsBusy);
        _exportCsvCommand = new AsyncRelayCommand(ExportCsvAsync, () => !IsBusy);
        // Also needs a current slot; the CurrentSlot setter raises this command's
        // CanExecuteChanged.
        _saveCurrentSlotCommand = new AsyncRelayCommand(SaveCurrentSlotAsync, () => !IsBusy && CurrentSlot is not null);
        _currentSlotTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(15)
        };
        // The async lambdas run on the dispatcher thread, so each tick's awaited work interleaves
        // with UI events rather than running in parallel with them.
        _currentSlotTimer.Tick += async (_, _) => await RefreshCurrentSlotQuietlyAsync();
        // The interval comes from settings and is applied again by ApplyOutlookSyncInterval when
        // settings reload.
        _outlookSyncTimer = new DispatcherTimer
        {
            Interval = _settingsService.Current.OutlookSyncIntervalValue
        };
        _outlookSyncTimer.Tick += async (_, _) => await RunAutomaticOutlookSyncAsync();
        _weeklyReportTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMinutes(1)
        };
        // Checks once a minute; TrySendWeeklyPerformanceReportAsync decides for itself whether a
        // send is due.
        _weeklyReportTimer.Tick += async (_, _) => await TrySendWeeklyPerformanceReportAsync();
        _autosaveTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(1500)
        };
        // Each tick flushes whatever edits are pending at that moment.
        _autosaveTimer.Tick += async (_, _) => await RunAutosaveAsync();
    }

    public ObservableCollection<TimesheetSlot> Slots { get; } = [];

    public ObservableCollection<string> AllDayEvents { get; } = [];

    public ObservableCollection<string> CategoryOptions { get; } = [];

    public ObservableCollection<string> ProjectOptions { get; } = [];

    public ObservableCollection<string> ActivitySuggestions { get; } = [];

    /// <summary>
    /// Exposes the live dictionary read-only; each stored count is the largest value seen for that
    /// activity, not a running total.
    /// </summary>
    public IReadOnlyDictionary<string, int> ActivitySuggestionUsageCounts => _activitySuggestionUsageCounts;

    /// <summary>
    /// Replaced as a whole by RefreshCategoryOptions, which raises the change notification;
    /// category lookups ignore case.
    /// </summary>
    public IReadOnlyDictionary<string, Brush> CategoryBrushes { get; private set; } = new Dictionary<string, Brush>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The empty first entry stands for an unset value.
    /// </summary>
    public IReadOnlyList<string> EnergyLevelOptions { get; } = ["", "HP", "LP"];

    public IReadOnlyList<string> StatusOptions { get; } = ["", "Planned", "In progress", "Done", "Deferred", "Skipped"];

    public ObservableCollection<StatCard> TimesheetStats { get; } = [];

    public ICommand PreviousDayCommand => _previousDayCommand;

    public ICommand NextDayCommand => _nextDayCommand;

    public ICommand TodayCommand => _todayCommand;

    public ICommand SaveDayCommand => _saveDayCommand;

    public ICommand ImportOutlookCalendarCommand => _importOutlookCalendarCommand;

    public ICommand SendWeeklyReportNowCommand => _sendWeeklyReportNowCommand;

    public ICommand ImportCsvCommand => _importCsvCommand;

    public ICommand ExportCsvCommand => _exportCsvCommand;

    public ICommand SaveCurrentSlotCommand => _saveCurrentSlotCommand;

    public string DatabasePath => _repository.DatabasePath;

    /// <summary>
    /// In demo mode the path is replaced by a fixed notice.
    /// </summary>
    public string DataLocationText => DemoMode.IsActive ? "DEMO – sample data, resets on restart" : $"Data: {DatabasePath}";

    public bool EnableAutomaticOutlookSync
    {
        get => _enableAutomaticOutlookSync;
        set
        {
            // Enabling sync with no signed-in email is refused: the setting is forced off and
            // saved, and OnPropertyChanged is raised although the field did not change, so a bound
            // toggle returns to off.
            if (value && !IsMicrosoftSignedIn)
            {
                _settingsService.Current.OutlookSyncEnabled = false;
                _settingsService.SaveAsync();
                StatusMessage = "Microsoft sign-in required for Outlook sync.";
                _fileDialogService.ShowMessage(
                    "Microsoft sign-in required",
                    "Sign in with Microsoft from Settings before enabling Outlook sync.");
                OnPropertyChanged(nameof(EnableAutomaticOutlookSync));
                return;
            }

            // When the value is unchanged nothing is saved and the timer is left alone;
            // ReloadSettings relies on this when the setting did not change.
            if (!SetProperty(ref _enableAutomaticOutlookSync, value))
            {
                return;
            }

            _settingsService.Current.OutlookSyncEnabled = value;
            _settingsService.SaveAsync();

            if (value)
            {
                _outlookSyncTimer.Start();
                // Syncs at once instead of waiting a full interval; the task is not awaited, so
                // the setter returns immediately.
                _ = RunAutomaticOutlookSyncAsync();
            }
            else
            {
                _outlookSyncTimer.Stop();
            }
        }
    }

    /// <summary>
    /// Shows the time of the last successful sync in this session; it stays at "never" until a sync
    /// completes.
    /// </summary>
    public string LastOutlookSyncText => _lastOutlookSync.HasValue
        ? $"Last Outlook sync: {_lastOutlookSync:HH:mm}"
        : "Last Outlook sync: never";

    /// <summary>
    /// Raised by SetAllDayEvents, because a change to the collection's count does not notify this
    /// property by itself.
    /// </summary>
    public bool HasAllDayEvents => AllDayEvents.Count > 0;

    /// <summary>
    /// Which optional timesheet columns the settings show; raised again by ReloadSettings.
    /// </summary>
    public bool TimesheetShowProject => _settingsService.Current.TimesheetShowProject;

    public bool TimesheetShowCategory => _settingsService.Current.TimesheetShowCategory;

    public bool TimesheetShowEnergyLevel => _settingsService.Current.TimesheetShowEnergyLevel;

    public bool TimesheetShowStatus => _settingsService.Current.TimesheetShowStatus;

    public DateTime? SelectedDate
    {
        get => _selectedDate;
        set
        {
            // Drops the time of day and turns null into DemoMode.Today, so two times on the same
            // day compare equal and cause no reload.
            var normalized = value?.Date ?? DemoMode.Today;
            if (SetProperty(ref _selectedDate, normalized))
            {
                OnPropertyChanged(nameof(SelectedDateCalendarWeekText));

                // Before InitializeAsync the date is only stored; InitializeAsync then loads
                // whichever day is selected.
                if (_isInitialized)
                {
                    // Not awaited: it saves the old day's pending edits first and then loads the
                    // new day.
                    _ = ChangeSelectedDateAsync();
                }
            }
        }
    }

    /// <summary>
    /// Recomputed from SelectedDay, which is why the SelectedDate setter raises it.
    /// </summary>
    public string SelectedDateCalendarWeekText => DateFormats.WeekNumber(SelectedDay);

    public TimesheetSlot? CurrentSlot
    {
        get => _currentSlot;
        private set
        {
            // The same instance means there are no handlers to move. A different instance for the
            // same time, such as one fetched again from the repository, does pass through and
            // takes over the handler.
            if (ReferenceEquals(_currentSlot, value))
            {
                return;
            }

            // The handler moves with the current slot, so through this property only one slot at a
            // time is subscribed to CurrentSlotOnPropertyChanged.
            if (_currentSlot is not null)
            {
                _currentSlot.PropertyChanged -= CurrentSlotOnPropertyChanged;
            }

            _currentSlot = value;

            if (_currentSlot is not null)
            {
                _currentSlot.PropertyChanged += CurrentSlotOnPropertyChanged;
            }

            OnPropertyChanged();
            RaiseCurrentSlotProperties();
            _saveCurrentSlotCommand.RaiseCanExecuteChanged();
        }
    }

    public string CurrentSlotDateText => CurrentSlot is null
        ? "No active slot"
        : CurrentSlot.Date.ToString("dddd, MMM d");

    public string CurrentSlotRange => CurrentSlot?.TimeRange ?? "--:-- - --:--";

    /// <summary>
    /// Falls back to the placeholder both when there is no current slot and when its planned text
    /// is blank.
    /// </summary>
    public string CurrentSlotPlannedText =>
        string.IsNullOrWhiteSpace(CurrentSlot?.PlannedActivity) ? "No planned activity set." : CurrentSlot.PlannedActivity;

    public string NextSlotRange => NextSlot?.TimeRange ?? "--:-- - --:--";

    public string NextSlotPlannedText =>
        string.IsNullOrWhiteSpace(NextSlot?.PlannedActivity) ? "No planned activity set." : NextSlot.PlannedActivity;

    public bool HasNextSlotPlannedActivity => !string.IsNullOrWhiteSpace(NextSlot?.PlannedActivity);

    public string CurrentSlotMetaText
    {
        get
        {
            if (CurrentSlot is null)
            {
                return "Waiting for the current time.";
            }

            // Joins the non-blank fields in a fixed order; with Project "Alpha", a blank Category,
            // EnergyLevel "HP" and Status "Done" the result is "Alpha / HP / Done".
            var meta = string.Join(" / ", new[]
                {
                    CurrentSlot.Project,
                    CurrentSlot.Category,
                    CurrentSlot.EnergyLevel,
                    CurrentSlot.Status
                }.Where(part => !string.IsNullOrWhiteSpace(part)));

            return string.IsNullOrWhiteSpace(meta)
                ? "No category or status set."
                : meta;
        }
    }

    /// <summary>
    /// Red takes priority: an unlogged previous slot shows red even when the current slot is
    /// logged. Otherwise the brush is gold when the current slot is unlogged or missing, and green
    /// once an actual activity is entered.
    /// </summary>
    public Brush FloatingStatusBrush
    {
        get
        {
            if (PreviousSlotIsMissingActual())
            {
                return Brushes.Red;
            }

            return string.IsNullOrWhiteSpace(CurrentSlot?.ActualActivity)
                ? Brushes.Gold
                : Brushes.Green;
        }
    }

    public string FloatingStatusTooltip
    {
        get
        {
            if (PreviousSlotIsMissingActual())
            {
                return "Previous slot missing actual activity";
            }

            return string.IsNullOrWhiteSpace(CurrentSlot?.ActualActivity)
                ? "Current slot not logged yet"
                : "Actual activity logged";
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    /// <summary>
    /// Shows the message for three seconds, then resets it to Ready only if no other message
    /// replaced it in the meantime.
    /// </summary>
    public async void ShowTimesheetDragStatus(string message)
    {
        StatusMessage = message;
        await Task.Delay(TimeSpan.FromSeconds(3));
        if (string.Equals(StatusMessage, message, StringComparison.Ordinal))
        {
            StatusMessage = "Ready";
        }
    }

    /// <summary>
    /// Raising the command states only on a real change keeps repeated sets from requerying every
    /// command.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                RaiseCommandStates();
            }
        }
    }

    /// <summary>
    /// Always a date without a time, with today used as the fallback.
    /// </summary>
    private DateTime SelectedDay => (_selectedDate ?? DemoMode.Today).Date;

    /// <summary>
    /// Signed-in state is taken only from whether a stored email is non-blank.
    /// </summary>
    private bool IsMicrosoftSignedIn =>
        !string.IsNullOrWhiteSpace(_settingsService.Current.SignedInEmail);

    /// <summary>
    /// The slot on the same date whose start equals the current slot's end; for a current slot of
    /// 09:00–09:15 it is the slot that starts at 09:15. Null when there is no current slot or no
    /// slot starts there.
    /// </summary>
    private TimesheetSlot? NextSlot
    {
        get
        {
            if (CurrentSlot is null)
            {
                return null;
            }

            return _currentDaySlots.FirstOrDefault(slot =>
                slot.Date.Date == CurrentSlot.Date.Date &&
                slot.StartTime == CurrentSlot.EndTime);
        }
    }

    /// <summary>
    /// The mirror of NextSlot: the slot on the same date that ends where the current slot starts.
    /// </summary>
    private TimesheetSlot? PreviousSlot
    {
        get
        {
            if (CurrentSlot is null)
            {
                return null;
            }

            return _currentDaySlots.FirstOrDefault(slot =>
                slot.Date.Date == CurrentSlot.Date.Date &&
                slot.EndTime == CurrentSlot.StartTime);
        }
    }

    public async Task InitializeAsync()
    {
        // Repeated calls do nothing once startup has succeeded; after a failed startup the flag
        // can still be false, so a later call runs the whole sequence again.
        if (_isInitialized)
        {
            return;
        }

        try
        {
            IsBusy = true;
            await _repository.InitializeAsync();
            await LoadActivitySuggestionsAsync();
            // Set before loading, because LoadSelectedDayAsync and UpdateCurrentSlotAsync return
            // early while it is false.
            _isInitialized = true;
            await LoadSelectedDayAsync();
            await UpdateCurrentSlotAsync();
            // The refresh timer starts only after the first update, so the first active slot is
            // recorded without sound.
            _currentSlotTimer.Start();

            if (EnableAutomaticOutlookSync)
            {
                _outlookSyncTimer.Start();
                // The first sync is awaited while the UI is still busy, so the loaded day gets
                // calendar plans before the user can edit it.
                await RunAutomaticOutlookSyncAsync();
            }

            _weeklyReportTimer.Start();
            // An exception at any step shows one startup error and skips the remaining steps, so
            // timers after that point stay stopped.
            await TrySendWeeklyPerformanceReportAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "Startup failed.";
            _fileDialogService.ShowError("Startup failed", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    public void Dispose()
    {
        // The timers stop first so that no tick can start another save while the pending edits are
        // written below.
        _currentSlotTimer.Stop();
        _outlookSyncTimer.Stop();
        _weeklyReportTimer.Stop();
        _autosaveTimer.Stop();
        // Blocks until pending edits are written, so closing the window does not lose the last
        // changes made within the debounce interval.
        SavePendingChangesForShutdown();

        foreach (var slot in Slots)
        {
            slot.PropertyChanged -= SlotOnPropertyChanged;
        }

        if (_currentSlot is not null)
        {
            _currentSlot.PropertyChanged -= CurrentSlotOnPropertyChanged;
        }

        // Enumerates a copy, because CloseSoundPlayer removes each player from
        // _activeSoundPlayers.
        foreach (var player in _activeSoundPlayers.ToList())
        {
            CloseSoundPlayer(player);
        }
    }

    public void ReloadSettings()
    {
        RefreshCategoryOptions();
        RefreshProjectOptions();
        // Changing Interval on a running DispatcherTimer restarts its count from zero.
        ApplyOutlookSyncInterval();
        // Goes through the property setter, so sign-in is checked again and the timer is started
        // or stopped; an unchanged value does nothing there.
        EnableAutomaticOutlookSync = _settingsService.Current.OutlookSyncEnabled;
        OnPropertyChanged(nameof(TimesheetShowProject));
        OnPropertyChanged(nameof(TimesheetShowCategory));
        OnPropertyChanged(nameof(TimesheetShowEnergyLevel));
        OnPropertyChanged(nameof(TimesheetShowStatus));
        // Not awaited; refreshes the active slot and its texts against the new settings.
        _ = UpdateCurrentSlotAsync();
    }

    /// <summary>
    /// Supplied from outside; the stat cards are recalculated at once.
    /// </summary>
    public void SetStatsBig3Items(IReadOnlyList<DailyFocusBig3Item> items)
    {
        _statsBig3Items = items;
        _statsBig3Unavailable = false;
        RaiseStatsProperties();
    }

    /// <summary>
    /// Marks the Big 3 card as unavailable, which RaiseStatsProperties shows as a dash.
    /// </summary>
    public void SetStatsBig3Unavailable()
    {
        _statsBig3Items = Array.Empty<DailyFocusBig3Item>();
        _statsBig3Unavailable = true;
        RaiseStatsProperties();
    }

    public void RefreshStats()
    {
        RaiseStatsProperties();
    }

    /// <summary>
    /// Order matters: pending edits belong to the day shown before, and they must be written before
    /// Slots is replaced with the new day.
    /// </summary>
    private async Task ChangeSelectedDateAsync()
    {
        await FlushAutosaveAsync();
        await LoadSelectedDayAsync();

        if (EnableAutomaticOutlookSync)
        {
            await RunAutomaticOutlookSyncAsync();
        }
    }

    private async Task LoadSelectedDayAsync()
    {
        if (!_isInitialized)
        {
            return;
        }

        try
        {
            IsBusy = true;
            // The fetch happens before _isLoadingSlots is set, so if it throws, Slots still holds
            // the previous day.
            var slots = await _repository.GetDayAsync(SelectedDay);
            _isLoadingSlots = true;

            // Handlers come off the outgoing slots so that later changes to those instances no
            // longer schedule autosaves or add suggestions.
            foreach (var slot in Slots)
            {
                slot.PropertyChanged -= SlotOnPropertyChanged;
            }

            Slots.Clear();

            foreach (var slot in slots)
            {
                slot.PropertyChanged += SlotOnPropertyChanged;
                Slots.Add(slot);
            }

            _isLoadingSlots = false;
            // All-day events belonged to the previous day; the next calendar sync fills them
            // again.
            SetAllDayEvents(Array.Empty<OutlookCalendarEvent>());
            // Recurring rules run after the load flag is cleared; their own suspension keeps them
            // out of the pending set, and they save the day themselves.
            await ApplyRecurringPlanAutomaticallyAsync();
            await UpdateCurrentSlotAsync();
            RaiseStatsProperties();
            StatusMessage = $"Loaded {SelectedDay:yyyy-MM-dd}";
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not load the selected day.";
            _fileDialogService.ShowError("Load failed", ex.Message);
        }
        finally
        {
            // Cleared here as well because an exception can skip the reset above, and autosave
            // would otherwise stay switched off.
            _isLoadingSlots = false;
            IsBusy = false;
        }
    }

    private async Task SaveSelectedDayAsync()
    {
        try
        {
            IsBusy = true;
            // The timer stops so it cannot flush the same slots while the whole day is being
            // saved.
            _autosaveTimer.Stop();
            await _repository.SaveDayAsync(Slots);
            // Only the visible day's slots leave the pending set; pending edits to a current slot
            // from another day remain, and the timer restarts for them.
            ClearPendingAutosaves(Slots);
            if (_pendingAutosaveSlots.Count > 0)
            {
                _autosaveTimer.Start();
            }

            StatusMessage = $"Saved {Slots.Count} slots for {SelectedDay:yyyy-MM-dd}";
        }
        catch (Exception ex)
        {
            StatusMessage = "Save failed.";
            _fileDialogService.ShowError("Save failed", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ApplyRecurringPlanAutomaticallyAsync()
    {
        try
        {
            // Returns the number of slots filled; zero means there is nothing to save.
            var appliedSlots = ApplyRecurringPlans(Slots);
            if (appliedSlots == 0)
            {
                return;
            }

            StatusMessage = "Saving...";
            // Saves the whole day directly, because the changes were made with autosave suspended.
            await _repository.SaveDayAsync(Slots);
            ClearPendingAutosaves(Slots);
            RaiseCurrentSlotProperties();
            StatusMessage = $"Applied recurring planned activities to {appliedSlots} slots.";
        }
        catch
        {
            // Invalid recurring plan settings should not block the selected day from loading.
            StatusMessage = "Ignored invalid recurring planned activity settings.";
        }
    }

    private async Task ImportOutlookCalendarAsync()
    {
        // Unlike the timer-driven sync, a missing sign-in here shows a dialog.
        if (!EnsureMicrosoftSignedIn("Outlook calendar sync"))
        {
            return;
        }

        // true makes the sync block the UI and show its errors in dialogs.
        await SyncOutlookCalendarAsync(true);
    }

    private async Task SendWeeklyReportNowAsync()
    {
        if (!EnsureMicrosoftSignedIn("Weekly report email"))
        {
            return;
        }

        try
        {
            IsBusy = true;
            // Pending edits are written before the report service runs.
            await FlushAutosaveAsync();
            StatusMessage = "Sending weekly performance report...";
            // Errors are shown in a dialog here, while the automatic weekly send reports failures
            // only in the status text.
            await _weeklyPerformanceReportService.SendCurrentWeekReportNowAsync(DateTime.Now);
            StatusMessage = "Weekly performance report test sent.";
            _fileDialogService.ShowMessage(
                "Weekly report sent",
                "Weekly Performance Report email sent to " +
                $"{_settingsService.Current.EffectiveWeeklyReportRecipient}.");
        }
        catch (Exception ex)
        {
            StatusMessage = "Weekly performance report test failed.";
            _fileDialogService.ShowError("Weekly report failed", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ImportCsvAsync()
    {
        // A null or blank path returns without changing anything.
        var filePath = _fileDialogService.ShowOpenCsvDialog();
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return;
        }

        try
        {
            IsBusy = true;
            var importedSlots = await _csvService.ImportAsync(filePath);
            // The imported slots go to the repository before the view reloads, so the reload shows
            // them if they fall on the selected day.
            await _repository.SaveDayAsync(importedSlots);
            // Pending edits are discarded rather than flushed, so unsaved edits made before the
            // import are not written over the imported values.
            _pendingAutosaveSlots.Clear();
            _autosaveTimer.Stop();
            await LoadSelectedDayAsync();
            StatusMessage = $"Imported {importedSlots.Count} slots from {Path.GetFileName(filePath)}";
            _fileDialogService.ShowMessage("Import complete", $"Imported {importedSlots.Count} slots.");
        }
        catch (Exception ex)
        {
            StatusMessage = "Import failed.";
            _fileDialogService.ShowError("Import failed", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ExportCsvAsync()
    {
        // The selected day is passed to the dialog service along with the request.
        var filePath = _fileDialogService.ShowSaveCsvDialog(SelectedDay);
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return;
        }

        try
        {
            IsBusy = true;
            // Exports the visible slots as they stand, including edits still waiting for autosave.
            await _csvService.ExportDayAsync(filePath, Slots);
            StatusMessage = $"Exported {SelectedDay:yyyy-MM-dd} to {Path.GetFileName(filePath)}";
            _fileDialogService.ShowMessage("Export complete", $"Exported {Slots.Count} slots.");
        }
        catch (Exception ex)
        {
            StatusMessage = "Export failed.";
            _fileDialogService.ShowError("Export failed", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task SaveCurrentSlotAsync()
    {
        var slot = CurrentSlot;
        if (slot is null)
        {
            return;
        }

        try
        {
            IsBusy = true;
            // Saves just this slot, which may come from a day other than the one selected.
            await _repository.SaveSlotAsync(slot);
            ClearPendingAutosaves([slot]);
            // If a visible slot with the same date and start is a different instance, the saved
            // values are copied onto it so the grid shows what was saved.
            SyncVisibleSlot(slot);
            StatusMessage = $"Saved active slot {slot.TimeRange}";
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not save the active slot.";
            _fileDialogService.ShowError("Save active slot failed", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task RefreshCurrentSlotQuietlyAsync()
    {
        try
        {
            await UpdateCurrentSlotAsync();
        }
        catch
        {
            // Errors from timer ticks only change the status text, so a failing repository does
            // not raise a dialog every 15 seconds.
            StatusMessage = "Could not refresh the active slot.";
        }
    }

    private async Task UpdateCurrentSlotAsync()
    {
        if (!_isInitialized || _isUpdatingCurrentSlot)
        {
            return;
        }

        _isUpdatingCurrentSlot = true;

        try
        {
            // DemoMode.CurrentSlotTime is the moment used to choose the active slot.
            var now = DemoMode.CurrentSlotTime;
            var currentDate = now.Date;
            // For example, 10:37:20 floors to 10:30, so the slot starting at 10:30 becomes
            // current.
            var currentStart = SlotTime.FloorToQuarterHour(now.TimeOfDay);
            // Read before HandleActiveSlotChange updates _lastActiveSlotStart, so it can tell the
            // first detection (null) from a real change of slot.
            var previousActiveSlotStart = _lastActiveSlotStart;

            TimesheetSlot? current;
            IReadOnlyList<TimesheetSlot> daySlots;
            // When today is selected, the visible instances are reused, so the grid and
            // CurrentSlot edit the same object; otherwise today's slots are fetched as separate
            // instances.
            if (SelectedDay == currentDate)
            {
                daySlots = Slots.ToList();
                current = daySlots.FirstOrDefault(slot => slot.StartTime == currentStart);
            }
            else
            {
                daySlots = await _repository.GetDayAsync(currentDate);
                current = daySlots.FirstOrDefault(slot => slot.StartTime == currentStart);
            }

            _currentDaySlots = daySlots;
            CurrentSlot = current;
            RaiseCurrentSlotProperties();
            HandleActiveSlotChange(current, previousActiveSlotStart);
            HandleMissingActualReminder(now);

            // Flags only visible slots; when another day is shown none match the current date, so
            // every flag is cleared.
            foreach (var slot in Slots)
            {
                slot.IsCurrent = slot.Date.Date == currentDate && slot.StartTime == currentStart;
            }
        }
        finally
        {
            _isUpdatingCurrentSlot = false;
        }
    }

    private void SyncVisibleSlot(TimesheetSlot source)
    {
        var visibleSlot = Slots.FirstOrDefault(slot =>
            slot.Date.Date == source.Date.Date && slot.StartTime == source.StartTime);
        // Nothing to do when the slot is not shown or is already the same object.
        if (visibleSlot is null || ReferenceEquals(visibleSlot, source))
        {
            return;
        }

        // Suspension stops these copies from scheduling autosaves of the visible slot, which
        // already matches what was saved.
        _suspendAutosave = true;
        try
        {
            visibleSlot.PlannedActivity = source.PlannedActivity;
            visibleSlot.ActualActivity = source.ActualActivity;
            visibleSlot.Project = source.Project;
            visibleSlot.Category = source.Category;
            visibleSlot.EnergyLevel = source.EnergyLevel;
            visibleSlot.Status = source.Status;
            visibleSlot.OutlookEventId = source.OutlookEventId;
            visibleSlot.PlannedActivitySource = source.PlannedActivitySource;
        }
        finally
        {
            _suspendAutosave = false;
        }
    }

    /// <summary>
    /// Planned text and the id or ids of the events it came from.
    /// </summary>
    private sealed record OutlookSlotPlan(string Title, string EventIds);

    private IReadOnlyDictionary<TimesheetSlot, OutlookSlotPlan> BuildOutlookPlans(
        IReadOnlyList<OutlookCalendarEvent> events)
    {
        // All-day events are left out here; SetAllDayEvents lists them separately.
        var timedEvents = events.Where(calendarEvent => !calendarEvent.IsAllDay).ToList();
        var plans = new Dictionary<TimesheetSlot, OutlookSlotPlan>();

        foreach (var slot in Slots)
        {
            var slotStart = slot.Date.Date.Add(slot.StartTime);
            var slotEnd = slot.Date.Date.Add(slot.EndTime);
            // Half-open overlap test: an event from 09:00 to 09:30 matches the slots starting at
            // 09:00 and 09:15 but not the one at 09:30, because its end must be after the slot's
            // start.
            var matchingEvents = timedEvents
                .Where(calendarEvent => calendarEvent.Start < slotEnd && calendarEvent.End > slotStart)
                .ToList();

            if (matchingEvents.Count == 1)
            {
                plans[slot] = new OutlookSlotPlan(matchingEvents[0].Subject, matchingEvents[0].Id);
            }
            else if (matchingEvents.Count > 1)
            {
                // Two overlapping events "Standup" and "Review" give "Conflict: Standup / Review",
                // with their ids joined by '|'.
                var titles = matchingEvents.Select(calendarEvent => calendarEvent.Subject).ToList();
                var ids = matchingEvents.Select(calendarEvent => calendarEvent.Id);
                plans[slot] = new OutlookSlotPlan("Conflict: " + string.Join(" / ", titles), string.Join("|", ids));
            }
        }

        // Slots without an overlapping event get no entry, and ApplyOutlookPlans reads that as a
        // cue to clear calendar-managed text.
        return plans;
    }

    private async Task RunAutomaticOutlookSyncAsync()
    {
        // Timer ticks and date changes end here without a message when sync is off or no account
        // is signed in.
        if (!EnableAutomaticOutlookSync || !IsMicrosoftSignedIn)
        {
            return;
        }

        await SyncOutlookCalendarAsync(false);
    }

    private void ApplyOutlookSyncInterval()
    {
        // Applied on settings reload; the constructor sets the initial value.
        _outlookSyncTimer.Interval = _settingsService.Current.OutlookSyncIntervalValue;
    }

    private void HandleActiveSlotChange(TimesheetSlot? activeSlot, DateTime? previousActiveSlotStart)
    {
        // When no slot covers the current time, _lastActiveSlotStart keeps its last value.
        if (activeSlot is null)
        {
            return;
        }

        var activeSlotStart = activeSlot.Date.Date.Add(activeSlot.StartTime);
        if (_lastActiveSlotStart == activeSlotStart)
        {
            return;
        }

        _lastActiveSlotStart = activeSlotStart;

        // The first detection after startup only records the start, so launching the app plays no
        // sound and posts no message.
        if (previousActiveSlotStart is null)
        {
            return;
        }

        if (_settingsService.Current.NewSlotSoundEnabled)
        {
            PlayNewSlotSound();
        }

        StatusMessage = $"New 15-minute slot started: {activeSlot.TimeRange}";
    }

    private void PlayNewSlotSound()
    {
        // The volume setting is clamped to 0–100 and mapped to MediaPlayer's 0–1 scale, so 40
        // becomes 0.4; zero means silence.
        var volumePercent = Math.Clamp(_settingsService.Current.PopupSoundVolume, 0, 100);
        if (volumePercent <= 0)
        {
            return;
        }

        try
        {
            var soundPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                "Media",
                "Windows Notify System Generic.wav");

            // Falls back to the system asterisk sound, which ignores the volume setting.
            if (!File.Exists(soundPath))
            {
                SystemSounds.Asterisk.Play();
                return;
            }

            var player = new MediaPlayer
            {
                Volume = volumePercent / 100d
            };
            // Keeping a reference holds the player until its sound ends or fails; both handlers
            // then close it and remove it from the list.
            _activeSoundPlayers.Add(player);
            player.MediaEnded += (_, _) => CloseSoundPlayer(player);
            player.MediaFailed += (_, _) => CloseSoundPlayer(player);
            player.Open(new Uri(soundPath, UriKind.Absolute));
            player.Play();
        }
        catch
        {
            // Do not block slot updates if the sound is unavailable.
        }
    }

    private void CloseSoundPlayer(MediaPlayer player)
    {
        player.Close();
        _activeSoundPlayers.Remove(player);
    }

    private void HandleMissingActualReminder(DateTime now)
    {
        // A null delay turns reminders off.
        var reminderDelay = _settingsService.Current.MissingActualReminderDelay;
        if (reminderDelay is null)
        {
            return;
        }

        // Picks today's latest slot with a blank actual whose start plus the delay has passed.
        // With a 10-minute delay at 10:27, the 10:15 slot qualifies (10:25 ≤ 10:27) and is chosen
        // over any earlier blank slot.
        var slot = _currentDaySlots
            .Where(slot => slot.Date.Date == now.Date)
            .Where(slot => string.IsNullOrWhiteSpace(slot.ActualActivity))
            .Where(slot => slot.Date.Date.Add(slot.StartTime) + reminderDelay.Value <= now)
            .OrderByDescending(slot => slot.StartTime)
            .FirstOrDefault();

        if (slot is null)
        {
            return;
        }

        var slotStart = slot.Date.Date.Add(slot.StartTime);
        // The same slot is not reported twice in a row; once it is filled or a later slot
        // qualifies, the result changes and a new reminder follows.
        if (_lastMissingActualReminderSlotStart == slotStart)
        {
            return;
        }

        _lastMissingActualReminderSlotStart = slotStart;
        StatusMessage = $"Reminder: Actual Activity is missing for {slot.TimeRange}.";
    }

    private async Task TrySendWeeklyPerformanceReportAsync()
    {
        // The flag prevents a second send from starting while the first is still awaiting.
        if (_isWeeklyReportSending || !_isInitialized)
        {
            return;
        }

        var now = DateTime.Now;
        // The report service decides on which day and at what time an automatic send is due.
        if (!_weeklyPerformanceReportService.IsAutomaticSendDue(now))
        {
            return;
        }

        // Attempts are counted per week as defined by the report service.
        var weekStart = WeeklyPerformanceReportService.GetWeekStart(now.Date);
        if (_lastWeeklyReportAttemptWeekStart == weekStart)
        {
            return;
        }

        // Recorded before sending, so a failed send is not retried every minute; the next
        // automatic attempt comes with a new week start or a new run of the app.
        _lastWeeklyReportAttemptWeekStart = weekStart;
        _isWeeklyReportSending = true;

        try
        {
            await FlushAutosaveAsync();
            StatusMessage = "Sending weekly performance report...";
            // The service's result tells a new send apart from a report it had already sent.
            var sent = await _weeklyPerformanceReportService.SendCurrentWeekReportIfNeededAsync(now);
            StatusMessage = sent
                ? "Weekly performance report sent."
                : "Weekly performance report already sent.";
        }
        catch
        {
            StatusMessage = "Weekly performance report failed.";
        }
        finally
        {
            _isWeeklyReportSending = false;
        }
    }

    private async Task SyncOutlookCalendarAsync(bool showErrors)
    {
        // Skips when another sync is running, before initialization, or when no slots are loaded,
        // since there is nothing to plan into.
        if (_isOutlookSyncing || !_isInitialized || Slots.Count == 0)
        {
            return;
        }

        if (!IsMicrosoftSignedIn)
        {
            StatusMessage = "Microsoft sign-in required for Outlook sync.";
            if (showErrors)
            {
                _fileDialogService.ShowMessage(
                    "Microsoft sign-in required",
                    "Sign in with Microsoft from Settings before using Outlook sync.");
            }

            return;
        }

        try
        {
            _isOutlookSyncing = true;
            // Only the manual import blocks the UI and shows dialogs; timer-driven syncs run in
            // the background and report through the status text alone.
            if (showErrors)
            {
                IsBusy = true;
            }

            // Pending edits are written first, so the whole-day save below does not race the
            // autosave timer.
            await FlushAutosaveAsync();
            StatusMessage = "Syncing Outlook calendar...";
            // Events are fetched for the selected day, not for today.
            var events = await _outlookCalendarService.GetEventsForDateAsync(SelectedDay);
            SetAllDayEvents(events);
            var plannedBySlot = BuildOutlookPlans(events);
            var updatedSlots = ApplyOutlookPlans(plannedBySlot);
            RaiseCurrentSlotProperties();
            StatusMessage = "Saving...";
            // The whole day is saved, including slots the sync left unchanged.
            await _repository.SaveDayAsync(Slots);
            // Every visible slot was just saved, so none stays pending.
            ClearPendingAutosaves(Slots);
            _lastOutlookSync = DateTime.Now;
            OnPropertyChanged(nameof(LastOutlookSyncText));
            StatusMessage = updatedSlots == 0
                ? "Outlook calendar sync complete"
                : $"Outlook calendar sync updated {updatedSlots} slots";
        }
        catch (Exception ex)
        {
            StatusMessage = "Outlook calendar sync failed";
            if (showErrors)
            {
                _fileDialogService.ShowError("Outlook calendar sync failed", ex.Message);
            }
        }
        finally
        {
            _isOutlookSyncing = false;
            if (showErrors)
            {
                IsBusy = false;
            }
        }
    }

    private int ApplyOutlookPlans(IReadOnlyDictionary<TimesheetSlot, OutlookSlotPlan> plannedBySlot)
    {
        var updatedSlots = 0;
        // Suspension keeps calendar titles from being marked Manual and from being autosaved one
        // by one; the caller saves the day.
        _suspendAutosave = true;
        try
        {
            foreach (var slot in Slots)
            {
                if (plannedBySlot.TryGetValue(slot, out var plan))
                {
                    var changed = false;
                    // Title and tracking are checked separately, but a slot is counted once even
                    // when both change.
                    if (!string.Equals(slot.PlannedActivity, plan.Title, StringComparison.Ordinal))
                    {
                        slot.PlannedActivity = plan.Title;
                        changed = true;
                    }

                    // Tracking is rewritten when the event ids change or when the slot was not yet
                    // marked as coming from the calendar.
                    if (!string.Equals(slot.OutlookEventId, plan.EventIds, StringComparison.Ordinal) ||
                        !string.Equals(slot.PlannedActivitySource, OutlookPlannedActivitySource, StringComparison.Ordinal))
                    {
                        slot.OutlookEventId = plan.EventIds;
                        slot.PlannedActivitySource = OutlookPlannedActivitySource;
                        changed = true;
                    }

                    if (changed)
                    {
                        updatedSlots++;
                    }
                }
                else if (TimesheetDragService.IsOutlookManaged(slot))
                {
                    // A calendar-managed slot with no overlapping event loses its planned text and
                    // tracking, so a deleted or moved event does not leave its title behind.
                    slot.PlannedActivity = string.Empty;
                    ClearOutlookTracking(slot);
                    updatedSlots++;
                }
            }
        }
        finally
        {
            _suspendAutosave = false;
        }

        return updatedSlots;
    }

    private void SetAllDayEvents(IEnumerable<OutlookCalendarEvent> events)
    {
        AllDayEvents.Clear();

        // Keeps the distinct non-blank titles of all-day events, ignoring case, in sorted order.
        foreach (var title in events
                     .Where(calendarEvent => calendarEvent.IsAllDay)
                     .Select(calendarEvent => calendarEvent.Subject)
                     .Where(title => !string.IsNullOrWhiteSpace(title))
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .OrderBy(title => title))
        {
            AllDayEvents.Add(title);
        }

        OnPropertyChanged(nameof(HasAllDayEvents));
    }

    /// <summary>
    /// Recurring rules skip slots for which this returns true.
    /// </summary>
    private static bool IsManualPlannedSlot(TimesheetSlot slot) =>
        string.Equals(slot.PlannedActivitySource, ManualPlannedActivitySource, StringComparison.Ordinal);

    /// <summary>
    /// Clearing the event id drops the link to any calendar event along with the source change.
    /// </summary>
    private static void MarkManualPlannedActivity(TimesheetSlot slot)
    {
        slot.OutlookEventId = string.Empty;
        slot.PlannedActivitySource = ManualPlannedActivitySource;
    }

    /// <summary>
    /// Leaves the slot with no recorded source, so recurring rules may fill it again once its
    /// planned text is blank.
    /// </summary>
    private static void ClearOutlookTracking(TimesheetSlot slot)
    {
        slot.OutlookEventId = string.Empty;
        slot.PlannedActivitySource = string.Empty;
    }

    private int ApplyRecurringPlans(IEnumerable<TimesheetSlot> slots)
    {
        var rules = GetValidRecurringRules();
        if (rules.Count == 0)
        {
            return 0;
        }

        var updatedSlots = 0;
        _suspendAutosave = true;
        try
        {
            // Only slots with blank planned text that are not marked Manual are filled, so
            // calendar titles and user text stay; a Manual slot stays empty even after its text is
            // cleared.
            foreach (var slot in slots.OrderBy(slot => slot.StartTime))
            {
                if (!string.IsNullOrWhiteSpace(slot.PlannedActivity) || IsManualPlannedSlot(slot))
                {
                    continue;
                }

                // When several rules cover a slot, the first in settings order wins.
                var rule = FindMatchingRecurringRule(slot, rules);
                if (rule is null)
                {
                    continue;
                }

                slot.PlannedActivity = rule.ActivityTitle;
                slot.OutlookEventId = string.Empty;
                slot.PlannedActivitySource = RecurringPlannedActivitySource;
                // Category and energy from the rule fill only blank fields and never replace
                // values the slot already has.
                if (string.IsNullOrWhiteSpace(slot.Category))
                {
                    slot.Category = rule.Category;
                }

                if (string.IsNullOrWhiteSpace(slot.EnergyLevel))
                {
                    slot.EnergyLevel = rule.EnergyLevel;
                }

                updatedSlots++;
            }
        }
        finally
        {
            _suspendAutosave = false;
        }

        return updatedSlots;
    }

    private IReadOnlyList<RecurringPlannedActivity> GetValidRecurringRules()
    {
        try
        {
            // Drops null, disabled and untitled rules, rules with no days, and empty or reversed
            // time ranges; a rule from 09:00 to 09:00 is removed.
            return (_settingsService.Current.RecurringPlannedActivities ?? [])
                .Where(rule => rule is not null)
                .Where(rule => rule.IsEnabled)
                .Where(rule => !string.IsNullOrWhiteSpace(rule.ActivityTitle))
                .Where(rule => rule.DaysOfWeek is { Count: > 0 })
                .Where(rule => rule.EndTimeValue > rule.StartTimeValue)
                .ToList();
        }
        catch
        {
            // Any exception while reading the rules, for example from a time value, disables every
            // rule for this pass instead of stopping the day from loading.
            StatusMessage = "Ignored invalid recurring planned activity settings.";
            return Array.Empty<RecurringPlannedActivity>();
        }
    }

    /// <summary>
    /// Matches the day by its English DayOfWeek name (e.g. "Monday"), ignoring case, and the slot
    /// start within [start, end); a rule from 09:00 to 10:00 covers the slots starting at 09:00
    /// through 09:45.
    /// </summary>
    private static RecurringPlannedActivity? FindMatchingRecurringRule(
        TimesheetSlot slot,
        IReadOnlyList<RecurringPlannedActivity> enabledRules)
    {
        var slotDay = slot.Date.DayOfWeek.ToString();

        return enabledRules.FirstOrDefault(rule =>
            rule.DaysOfWeek.Contains(slotDay, StringComparer.OrdinalIgnoreCase) &&
            slot.StartTime >= rule.StartTimeValue &&
            slot.StartTime < rule.EndTimeValue);
    }

    public async Task<int> FillDownAsync(string propertyName, string value, IReadOnlyList<TimesheetSlot> targets, bool overwrite)
    {
        if (targets.Count == 0)
        {
            return 0;
        }

        // Pending edits are written first so they cannot later overwrite values set here.
        await FlushAutosaveAsync();

        var changedSlots = new List<TimesheetSlot>();
        // Suspension keeps the changed slots out of the debounce, since they are saved directly
        // below; PlannedActivity still becomes Manual because SetSlotValue marks it.
        _suspendAutosave = true;
        try
        {
            foreach (var target in targets)
            {
                var current = GetSlotValue(target, propertyName);
                // Without overwrite, targets that already have a value keep it.
                if (!overwrite && !string.IsNullOrWhiteSpace(current))
                {
                    continue;
                }

                // Slots that already hold the value are not counted or saved.
                if (string.Equals(current, value, StringComparison.Ordinal))
                {
                    continue;
                }

                SetSlotValue(target, propertyName, value);
                changedSlots.Add(target);
            }
        }
        finally
        {
            _suspendAutosave = false;
        }

        if (changedSlots.Count == 0)
        {
            StatusMessage = "Fill Down did not change any slots.";
            return 0;
        }

        StatusMessage = "Saving...";
        // Slots are saved one at a time; if one fails, the earlier ones stay saved and the
        // exception reaches the caller.
        foreach (var slot in changedSlots)
        {
            await _repository.SaveSlotAsync(slot);
        }

        ClearPendingAutosaves(changedSlots);
        RaiseCurrentSlotProperties();
        StatusMessage = $"Fill Down updated {changedSlots.Count} slots.";
        return changedSlots.Count;
    }

    public async Task SaveTimesheetDragAsync(
        Action apply,
        IReadOnlyList<TimesheetSlot> changedSlots,
        IReadOnlyList<TimesheetTodoScheduleChange> todoScheduleChanges)
    {
        // Pending edits are written first, so the drag's saved state is not later overwritten by
        // an older debounced save.
        await FlushAutosaveAsync();

        _suspendAutosave = true;
        try
        {
            // The caller's apply changes the slots while autosave is suspended, and the result is
            // then stored together with the to-do schedule changes in one repository call.
            apply();
            await _repository.SaveDragAsync(changedSlots, todoScheduleChanges);
        }
        finally
        {
            _suspendAutosave = false;
        }

        // Stats are raised here because the drag changed slots while the handlers' stats refresh
        // was suspended only for autosave.
        ClearPendingAutosaves(changedSlots);
        RaiseCurrentSlotProperties();
        RaiseStatsProperties();
        StatusMessage = "Timesheet updated.";
    }

    public async Task<bool> CopyPlannedToActualAsync(TimesheetSlot slot)
    {
        // Works only on visible slots that have planned text and a blank actual; an existing
        // actual is never overwritten.
        if (!Slots.Contains(slot) || string.IsNullOrWhiteSpace(slot.PlannedActivity) || !string.IsNullOrWhiteSpace(slot.ActualActivity))
        {
            return false;
        }

        await FlushAutosaveAsync();

        // The copy is saved directly below instead of through the debounce.
        _suspendAutosave = true;
        try
        {
            slot.ActualActivity = slot.PlannedActivity;
        }
        finally
        {
            _suspendAutosave = false;
        }
        StatusMessage = "Saving...";
        await _repository.SaveSlotAsync(slot);
        ClearPendingAutosaves([slot]);
        RaiseCurrentSlotProperties();
        StatusMessage = "Planned activity copied to actual.";
        return true;
    }

    /// <summary>
    /// Unknown property names read as an empty string.
    /// </summary>
    public static string GetSlotValue(TimesheetSlot slot, string propertyName) => propertyName switch
    {
        nameof(TimesheetSlot.PlannedActivity) => slot.PlannedActivity,
        nameof(TimesheetSlot.ActualActivity) => slot.ActualActivity,
        nameof(TimesheetSlot.Project) => slot.Project,
        nameof(TimesheetSlot.Category) => slot.Category,
        nameof(TimesheetSlot.EnergyLevel) => slot.EnergyLevel,
        nameof(TimesheetSlot.Status) => slot.Status,
        _ => string.Empty
    };

    private static void SetSlotValue(TimesheetSlot slot, string propertyName, string value)
    {
        switch (propertyName)
        {
            case nameof(TimesheetSlot.PlannedActivity):
                slot.PlannedActivity = value;
                // Filling down planned text counts as a manual plan and clears calendar tracking.
                MarkManualPlannedActivity(slot);
                break;
            case nameof(TimesheetSlot.ActualActivity):
                slot.ActualActivity = value;
                break;
            case nameof(TimesheetSlot.Project):
                slot.Project = value;
                break;
            case nameof(TimesheetSlot.Category):
                slot.Category = value;
                break;
            case nameof(TimesheetSlot.EnergyLevel):
                slot.EnergyLevel = value;
                break;
            case nameof(TimesheetSlot.Status):
                slot.Status = value;
                break;
        }
    }

    /// <summary>
    /// The current slot can come from the repository when another day is selected, so it is not
    /// among Slots. Its edits are autosaved through this separate handler, and a PlannedActivity
    /// edit is marked Manual as in SlotOnPropertyChanged.
    /// </summary>
    private void CurrentSlotOnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // When the current slot is also in Slots, both handlers run, and the pending set absorbs
        // the duplicate ScheduleAutosave.
        if (!_suspendAutosave &&
            e.PropertyName == nameof(TimesheetSlot.PlannedActivity) &&
            sender is TimesheetSlot manuallyPlannedSlot)
        {
            MarkManualPlannedActivity(manuallyPlannedSlot);
        }

        // Start and end times are included because they change the range text even though they are
        // not autosaved.
        if (e.PropertyName is nameof(TimesheetSlot.PlannedActivity)
            or nameof(TimesheetSlot.ActualActivity)
            or nameof(TimesheetSlot.Project)
            or nameof(TimesheetSlot.StartTime)
            or nameof(TimesheetSlot.EndTime)
            or nameof(TimesheetSlot.Category)
            or nameof(TimesheetSlot.EnergyLevel)
            or nameof(TimesheetSlot.Status))
        {
            RaiseCurrentSlotProperties();
        }

        if (sender is TimesheetSlot currentSlot && IsAutosaveProperty(e.PropertyName))
        {
            ScheduleAutosave(currentSlot);
        }
    }

    private void SlotOnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A user edit to planned text marks the slot Manual; programmatic writers suspend this so
        // calendar and recurring sources are kept.
        if (!_suspendAutosave &&
            e.PropertyName == nameof(TimesheetSlot.PlannedActivity) &&
            sender is TimesheetSlot manuallyPlannedSlot)
        {
            MarkManualPlannedActivity(manuallyPlannedSlot);
        }

        if (sender is TimesheetSlot slot && IsAutosaveProperty(e.PropertyName))
        {
            ScheduleAutosave(slot);
        }

        // Each edited activity is offered as a suggestion, with a count of 1 if it is new.
        if (sender is TimesheetSlot suggestionSlot &&
            e.PropertyName is nameof(TimesheetSlot.PlannedActivity) or nameof(TimesheetSlot.ActualActivity))
        {
            AddActivitySuggestion(
                e.PropertyName == nameof(TimesheetSlot.PlannedActivity)
                    ? suggestionSlot.PlannedActivity
                    : suggestionSlot.ActualActivity);
        }

        // Editing the next slot's plan refreshes the next-slot text in the current-slot panel.
        if (e.PropertyName == nameof(TimesheetSlot.PlannedActivity) &&
            sender is TimesheetSlot plannedSlot &&
            ReferenceEquals(plannedSlot, NextSlot))
        {
            RaiseCurrentSlotProperties();
        }

        // The floating status depends on the actual text of the current and previous slots.
        if (e.PropertyName == nameof(TimesheetSlot.ActualActivity))
        {
            RaiseFloatingStatusProperties();
        }

        if (IsStatsProperty(e.PropertyName))
        {
            RaiseStatsProperties();
        }
    }

    private async Task LoadActivitySuggestionsAsync()
    {
        ActivitySuggestions.Clear();
        _activitySuggestionUsageCounts.Clear();

        // Stored counts are loaded before any edit can add suggestions.
        var suggestions = await _repository.GetActivitySuggestionsAsync();
        foreach (var (activity, usageCount) in suggestions)
        {
            AddActivitySuggestion(activity, usageCount);
        }
    }

    private void AddActivitySuggestion(string? activity, int usageCount = 1)
    {
        var value = activity?.Trim();
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        // For an existing key the larger count is kept, so new edits never raise a stored count.
        if (_activitySuggestionUsageCounts.TryGetValue(value, out var existingCount))
        {
            _activitySuggestionUsageCounts[value] = Math.Max(existingCount, usageCount);
            return;
        }

        _activitySuggestionUsageCounts[value] = Math.Max(usageCount, 1);

        // Linear insertion keeps ActivitySuggestions sorted by ordinal comparison ignoring case;
        // inserting "beta" into ["Alpha", "Gamma"] stops at index 1.
        var index = 0;
        while (index < ActivitySuggestions.Count &&
               string.Compare(ActivitySuggestions[index], value, StringComparison.OrdinalIgnoreCase) < 0)
        {
            index++;
        }

        ActivitySuggestions.Insert(index, value);
    }

    private void ScheduleAutosave(TimesheetSlot slot)
    {
        // Changes made during startup, a load or a programmatic bulk update are not queued.
        if (!_isInitialized || _isLoadingSlots || _suspendAutosave)
        {
            return;
        }

        _pendingAutosaveSlots.Add(slot);
        StatusMessage = "Saving...";
        // Stopping and starting restarts the interval, so the save runs 1.5 seconds after the last
        // edit.
        _autosaveTimer.Stop();
        _autosaveTimer.Start();
    }

    private async Task RunAutosaveAsync()
    {
        // Stops first so the timer cannot fire again while the flush is still awaiting.
        _autosaveTimer.Stop();
        await FlushAutosaveAsync();
    }

    private async Task FlushAutosaveAsync()
    {
        // Waits for an in-flight flush, polling every 50 ms, so a second flush does not start
        // writing while the first is still saving.
        while (_isAutosaving)
        {
            await Task.Delay(50);
        }

        if (_isAutosaving)
        {
            return;
        }

        // The set is taken and emptied before saving, so edits made during the save collect again
        // and restart the timer afterwards.
        var slotsToSave = TakePendingAutosaveSlots();
        if (slotsToSave.Count == 0)
        {
            return;
        }

        var failed = false;
        try
        {
            _isAutosaving = true;
            StatusMessage = "Saving...";
            foreach (var slot in slotsToSave)
            {
                await _repository.SaveSlotAsync(slot);
            }

            StatusMessage = "Saved automatically";
        }
        catch
        {
            failed = true;
            // On failure the slots go back into the pending set but the timer does not restart;
            // the next edit or flush retries them.
            foreach (var slot in slotsToSave)
            {
                _pendingAutosaveSlots.Add(slot);
            }

            StatusMessage = "Autosave failed";
        }
        finally
        {
            _isAutosaving = false;
            RaiseFloatingStatusProperties();
            // Restarts the timer for edits that arrived during a successful save.
            if (!failed && _pendingAutosaveSlots.Count > 0)
            {
                _autosaveTimer.Start();
            }
        }
    }

    private void SavePendingChangesForShutdown()
    {
        var slotsToSave = TakePendingAutosaveSlots();
        if (slotsToSave.Count == 0)
        {
            return;
        }

        try
        {
            StatusMessage = "Saving...";
            // Runs the saves on a thread-pool task and blocks until they finish, so Dispose
            // returns only after the pending edits are written or have failed.
            Task.Run(async () =>
            {
                foreach (var slot in slotsToSave)
                {
                    await _repository.SaveSlotAsync(slot);
                }
            }).GetAwaiter().GetResult();
            StatusMessage = "Saved automatically";
        }
        catch
        {
            StatusMessage = "Autosave failed";
        }
    }

    private List<TimesheetSlot> TakePendingAutosaveSlots()
    {
        // Copies the set before clearing it, so the caller owns the list it saves.
        var slotsToSave = _pendingAutosaveSlots.ToList();
        _pendingAutosaveSlots.Clear();
        return slotsToSave;
    }

    private void ClearPendingAutosaves(IEnumerable<TimesheetSlot> savedSlots)
    {
        // Called after direct saves so the debounced save does not write the same slots again.
        foreach (var slot in savedSlots)
        {
            _pendingAutosaveSlots.Remove(slot);
        }
    }

    /// <summary>
    /// Only these content fields are queued; start and end times are not.
    /// </summary>
    private static bool IsAutosaveProperty(string? propertyName) =>
        propertyName is nameof(TimesheetSlot.PlannedActivity)
            or nameof(TimesheetSlot.ActualActivity)
            or nameof(TimesheetSlot.Project)
            or nameof(TimesheetSlot.Category)
            or nameof(TimesheetSlot.EnergyLevel)
            or nameof(TimesheetSlot.Status);

    /// <summary>
    /// Changes to these four fields recompute the stat cards.
    /// </summary>
    private static bool IsStatsProperty(string? propertyName) =>
        propertyName is nameof(TimesheetSlot.PlannedActivity)
            or nameof(TimesheetSlot.ActualActivity)
            or nameof(TimesheetSlot.Category)
            or nameof(TimesheetSlot.EnergyLevel);

    private bool PreviousSlotIsMissingActual()
    {
        var previousSlot = PreviousSlot;
        // False when there is no previous slot, so the first slot of a day never shows red.
        return previousSlot is not null && string.IsNullOrWhiteSpace(previousSlot.ActualActivity);
    }

    private bool EnsureMicrosoftSignedIn(string featureName)
    {
        if (IsMicrosoftSignedIn)
        {
            return true;
        }

        StatusMessage = featureName + " requires Microsoft sign-in.";
        // Shows a dialog and a status message naming the feature that needs sign-in.
        _fileDialogService.ShowMessage(
            "Microsoft sign-in required",
            "Sign in with Microsoft from Settings before using Outlook sync or weekly report email.");
        return false;
    }

    private void RefreshCategoryOptions()
    {
        CategoryOptions.Clear();
        // The empty first option lets a slot's category be left unset.
        CategoryOptions.Add(string.Empty);
        foreach (var category in _settingsService.Current.Categories)
        {
            CategoryOptions.Add(category);
        }

        CategoryBrushes = BuildCategoryBrushes();
        OnPropertyChanged(nameof(CategoryBrushes));
    }

    private void RefreshProjectOptions()
    {
        ProjectOptions.Clear();
        // The empty first option lets a slot's project be left unset.
        ProjectOptions.Add(string.Empty);
        foreach (var project in _settingsService.Current.Projects)
        {
            ProjectOptions.Add(project);
        }
    }

    private IReadOnlyDictionary<string, Brush> BuildCategoryBrushes()
    {
        var brushes = new Dictionary<string, Brush>(StringComparer.OrdinalIgnoreCase);
        foreach (var (category, colorHex) in _settingsService.Current.CategoryColors)
        {
            // Blank category names are skipped, so they get no brush.
            if (string.IsNullOrWhiteSpace(category))
            {
                continue;
            }

            try
            {
                // Colour strings are parsed by ColorConverter, so "#FF8800" or a named colour
                // work; a value that cannot be parsed gives a transparent brush instead of an
                // error.
                var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorHex));
                // A frozen brush is read-only and can be shared between threads.
                brush.Freeze();
                brushes[category] = brush;
            }
            catch
            {
                brushes[category] = Brushes.Transparent;
            }
        }

        return brushes;
    }

    /// <summary>
    /// One call refreshes every derived text of the current-slot panel plus the floating status.
    /// </summary>
    private void RaiseCurrentSlotProperties()
    {
        OnPropertyChanged(nameof(CurrentSlotDateText));
        OnPropertyChanged(nameof(CurrentSlotRange));
        OnPropertyChanged(nameof(CurrentSlotPlannedText));
        OnPropertyChanged(nameof(NextSlotRange));
        OnPropertyChanged(nameof(NextSlotPlannedText));
        OnPropertyChanged(nameof(HasNextSlotPlannedActivity));
        OnPropertyChanged(nameof(CurrentSlotMetaText));
        RaiseFloatingStatusProperties();
    }

    private void RaiseStatsProperties()
    {
        var stats = StatsService.Calculate(Slots, _statsBig3Items);
        var settings = _settingsService.Current;
        // View mode "Simple", in any case, picks the simple card list; any other value picks the
        // advanced one.
        var cardIds = string.Equals(settings.TimesheetViewMode, "Simple", StringComparison.OrdinalIgnoreCase)
            ? settings.TimesheetStatsSimple
            : settings.TimesheetStatsAdvanced;

        TimesheetStats.Clear();
        foreach (var card in StatsService.Cards(cardIds, stats))
        {
            // When Big 3 data could not be loaded, that card shows a dash instead of a computed
            // value.
            TimesheetStats.Add(_statsBig3Unavailable && card.Id == StatsService.Big3Completion
                ? card with { Value = "—", Detail = "Big 3 unavailable" }
                : card);
        }
    }

    private void RaiseFloatingStatusProperties()
    {
        OnPropertyChanged(nameof(FloatingStatusBrush));
        OnPropertyChanged(nameof(FloatingStatusTooltip));
    }

    private static string FormatHours(double hours)
    {
        return $"{hours:0.##}h";
    }

    private void RaiseCommandStates()
    {
        // Requeries every command's CanExecute, since each one depends on IsBusy.
        _previousDayCommand.RaiseCanExecuteChanged();
        _nextDayCommand.RaiseCanExecuteChanged();
        _todayCommand.RaiseCanExecuteChanged();
        _saveDayCommand.RaiseCanExecuteChanged();
        _importOutlookCalendarCommand.RaiseCanExecuteChanged();
        _sendWeeklyReportNowCommand.RaiseCanExecuteChanged();
        _importCsvCommand.RaiseCanExecuteChanged();
        _exportCsvCommand.RaiseCanExecuteChanged();
        _saveCurrentSlotCommand.RaiseCanExecuteChanged();
    }
}
