/*
 * Keeps two Daily Focus days in memory, the current day and the day shown in the journal, and
 * writes edits back to the repository. Edits raise PropertyChanged on a day or its Big 3 items,
 * and the attached handlers mark that date dirty and start a per-date save timer. Text edits wait
 * 450 ms and completion toggles save at once. FlushAsync, FlushDayAsync and the prompt methods
 * cancel the timers and save dirty days directly. Every repository write passes through one
 * semaphore, and journal date changes start loads only after InitializeAsync has run.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using ProductivityTimesheetApp.Data;
using ProductivityTimesheetApp.Infrastructure;
using ProductivityTimesheetApp.Models;

namespace ProductivityTimesheetApp.ViewModels;

public sealed class DailyFocusViewModel : ObservableObject, IDisposable
{
    private readonly IDailyFocusRepository _repository;
    /// <summary>
    /// Debounce for text and day edits: each new edit for the same date restarts it, so steady
    /// typing saves once, after 450 ms without changes.
    /// </summary>
    private static readonly TimeSpan TextSaveDelay = TimeSpan.FromMilliseconds(450);

    private DailyFocusDay? _today;
    private DailyFocusDay? _journalDay;
    private DateTime _journalDate = DemoMode.Today;
    private bool _isInitialized;
    private bool _isLoadingJournal;
    /// <summary>
    /// Set while this class itself rewrites IsCompleted or CompletedAtUtc, so those writes do not
    /// re-enter Big3ItemOnPropertyChanged and schedule extra saves.
    /// </summary>
    private bool _suppressItemChanges;
    /// <summary>
    /// Bumped by each journal load; a load whose number is no longer the latest discards its
    /// result, so a slow earlier load cannot overwrite a later one.
    /// </summary>
    private int _journalLoadVersion;
    private readonly SemaphoreSlim _saveGate = new(1, 1);
    /// <summary>
    /// At most one cancellation source per date, for the save timer currently running; cancelling
    /// it stops that save before it reaches the repository.
    /// </summary>
    private readonly Dictionary<DateTime, CancellationTokenSource> _pendingSaves = [];
    /// <summary>
    /// Dates edited since their last successful save; FlushAsync and FlushDayAsync write only days
    /// whose date is in this set.
    /// </summary>
    private readonly HashSet<DateTime> _dirtyDates = [];

    public DailyFocusViewModel(IDailyFocusRepository repository)
    {
        _repository = repository;
        // Each command reads JournalDate when it runs, so repeated presses step one day at a time
        // from the date now shown.
        PreviousJournalDayCommand = new AsyncRelayCommand(() => ChangeJournalDateAsync(JournalDate.AddDays(-1)));
        NextJournalDayCommand = new AsyncRelayCommand(() => ChangeJournalDateAsync(JournalDate.AddDays(1)));
        TodayJournalCommand = new AsyncRelayCommand(() => ChangeJournalDateAsync(DemoMode.Today));
    }

    public DailyFocusDay? Today
    {
        get => _today;
        private set
        {
            if (SetProperty(ref _today, value))
            {
                // These values are computed from Today, so bindings must be told they changed as
                // well.
                OnPropertyChanged(nameof(TodayBig3Items));
                OnPropertyChanged(nameof(TodayProgressText));
                RaiseTodayBig3SummaryProperties();
            }
        }
    }

    public ObservableCollection<DailyFocusBig3Item>? TodayBig3Items => Today?.Big3Items;

    /// <summary>
    /// Builds a new list on every read: non-blank items ordered by Position, or an empty list when
    /// Today is null.
    /// </summary>
    public IReadOnlyList<DailyFocusBig3Item> TodayPopulatedBig3Items =>
        Today?.Big3Items
            .Where(item => !string.IsNullOrWhiteSpace(item.Text))
            .OrderBy(item => item.Position)
            .ToList()
        ?? [];

    public bool HasTodayBig3Items => TodayPopulatedBig3Items.Count > 0;

    public string TodayPopupProgressText
    {
        get
        {
            var populatedItems = TodayPopulatedBig3Items;
            if (populatedItems.Count == 0)
            {
                return string.Empty;
            }

            var completedCount = populatedItems.Count(item => item.IsCompleted);
            // For example, three filled items with one completed gives "TODAY'S BIG 3 · 1/3 DONE".
            return $"TODAY'S BIG 3 · {completedCount}/{populatedItems.Count} DONE";
        }
    }

    public string TodayProgressText
    {
        get
        {
            // Same filter as TodayPopulatedBig3Items without ordering; with two filled items and
            // none done this gives "0 / 2 DONE".
            var populatedItems = Today?.Big3Items.Where(item => !string.IsNullOrWhiteSpace(item.Text)).ToList() ?? [];
            if (populatedItems.Count == 0)
            {
                return string.Empty;
            }

            var completedCount = populatedItems.Count(item => item.IsCompleted);
            return $"{completedCount} / {populatedItems.Count} DONE";
        }
    }

    public DateTime JournalDate
    {
        get => _journalDate;
        set
        {
            // The time of day is dropped so comparisons with FocusDate match; before
            // initialization only the field changes and no load starts.
            var normalizedValue = value.Date;
            if (SetProperty(ref _journalDate, normalizedValue) && _isInitialized)
            {
                _ = LoadJournalDateAsync(normalizedValue);
            }
        }
    }

    public DailyFocusDay? JournalDay
    {
        get => _journalDay;
        private set => SetProperty(ref _journalDay, value);
    }

    public bool IsLoadingJournal
    {
        get => _isLoadingJournal;
        private set => SetProperty(ref _isLoadingJournal, value);
    }

    public ICommand PreviousJournalDayCommand { get; }
    public ICommand NextJournalDayCommand { get; }
    public ICommand TodayJournalCommand { get; }

    public async Task InitializeAsync()
    {
        if (_isInitialized)
        {
            return;
        }

        // Today and JournalDay start as the same instance, so its handlers are attached once.
        await _repository.InitializeAsync();
        var day = await _repository.GetDayAsync(DemoMode.Today);
        AttachDay(day);
        Today = day;
        JournalDay = day;
        // The field is set directly instead of through the setter, so no journal load starts; the
        // change notification is raised by hand.
        _journalDate = DemoMode.Today;
        OnPropertyChanged(nameof(JournalDate));
        _isInitialized = true;
    }

    /// <summary>
    /// Switches Today to another date after flushing pending edits. If the journal shows that date,
    /// it moves to the new instance, and old instances are detached only when neither slot still
    /// holds them.
    /// </summary>
    public async Task EnsureTodayAsync(DateTime date)
    {
        var normalizedDate = date.Date;
        if (_isInitialized && Today?.FocusDate == normalizedDate)
        {
            return;
        }

        await FlushAsync();
        var previousToday = Today;
        var previousJournalDay = JournalDay;

        var day = await _repository.GetDayAsync(normalizedDate);
        AttachDay(day);
        Today = day;
        if (JournalDate == normalizedDate)
        {
            // When the journal shared the old Today instance, the check below handles it, so it is
            // not detached twice.
            if (previousJournalDay is not null && !ReferenceEquals(previousJournalDay, previousToday))
            {
                DetachDay(previousJournalDay);
            }

            JournalDay = day;
        }
        // The old Today keeps its handlers while the journal still displays it.
        if (previousToday is not null && !ReferenceEquals(previousToday, JournalDay))
        {
            DetachDay(previousToday);
        }
    }

    public async Task CompleteMorningPromptAsync(string? gratitude, IReadOnlyList<string> big3Texts)
    {
        if (Today is null)
        {
            throw new InvalidOperationException("Daily Focus has not been initialized.");
        }

        Today.Gratitude = gratitude ?? string.Empty;
        foreach (var item in Today.Big3Items)
        {
            // Positions are 1-based: position 1 takes big3Texts[0], and a position past the end of
            // the list gets empty text.
            var text = item.Position <= big3Texts.Count ? big3Texts[item.Position - 1] ?? string.Empty : string.Empty;
            if (!string.Equals(item.Text, text, StringComparison.Ordinal))
            {
                item.Text = text;
                // A goal whose text changed starts uncompleted; the item handler then clears
                // CompletedAtUtc.
                if (item.IsCompleted)
                {
                    item.IsCompleted = false;
                }
            }
        }
        Today.MorningPromptStatus = DailyFocusPromptStatus.Completed;
        // The setters above scheduled timed saves; flushing cancels those and writes the day now.
        await FlushAsync();
    }

    public async Task SkipMorningPromptAsync()
    {
        if (Today is null)
        {
            throw new InvalidOperationException("Daily Focus has not been initialized.");
        }

        Today.MorningPromptStatus = DailyFocusPromptStatus.Skipped;
        await FlushAsync();
    }

    public async Task CompleteEveningPromptAsync(string? reflection)
    {
        if (Today is null)
        {
            throw new InvalidOperationException("Daily Focus has not been initialized.");
        }

        Today.EveningReflection = reflection ?? string.Empty;
        Today.EveningPromptStatus = DailyFocusPromptStatus.Completed;
        await FlushAsync();
    }

    public async Task SkipEveningPromptAsync()
    {
        if (Today is null)
        {
            throw new InvalidOperationException("Daily Focus has not been initialized.");
        }

        Today.EveningPromptStatus = DailyFocusPromptStatus.Skipped;
        await FlushAsync();
    }

    /// <summary>
    /// Cancels every timer, then saves Today and JournalDay if their dates are dirty; Distinct
    /// keeps a shared instance from being saved twice. A failing save throws here and leaves its
    /// date dirty.
    /// </summary>
    public async Task FlushAsync()
    {
        foreach (var pendingSave in _pendingSaves.Values)
        {
            pendingSave.Cancel();
            pendingSave.Dispose();
        }
        _pendingSaves.Clear();

        var daysToSave = new[] { Today, JournalDay }
            .Where(day => day is not null)
            .Cast<DailyFocusDay>()
            .Distinct()
            .Where(day => _dirtyDates.Contains(day.FocusDate.Date))
            .ToList();

        foreach (var day in daysToSave)
        {
            await SaveDayAsync(day);
            _dirtyDates.Remove(day.FocusDate.Date);
        }
    }

    public void Dispose()
    {
        // Pending saves are dropped without being written, and the dirty set is cleared with them.
        foreach (var pendingSave in _pendingSaves.Values)
        {
            pendingSave.Cancel();
            pendingSave.Dispose();
        }

        _pendingSaves.Clear();
        _dirtyDates.Clear();

        foreach (var day in new[] { Today, JournalDay }
                     .Where(day => day is not null)
                     .Cast<DailyFocusDay>()
                     .Distinct()
                     .ToList())
        {
            DetachDay(day);
        }

        _saveGate.Dispose();
    }

    /// <summary>
    /// A different date goes through the JournalDate setter, which starts the load; the same date,
    /// for example Today pressed while already on today, is reloaded directly.
    /// </summary>
    private async Task ChangeJournalDateAsync(DateTime date)
    {
        var normalizedDate = date.Date;
        if (JournalDate != normalizedDate)
        {
            JournalDate = normalizedDate;
            return;
        }

        await LoadJournalDateAsync(normalizedDate);
    }

    private async Task LoadJournalDateAsync(DateTime date)
    {
        var loadVersion = ++_journalLoadVersion;
        IsLoadingJournal = true;
        try
        {
            var previousDay = JournalDay;
            if (previousDay is not null)
            {
                // Unsaved edits to the outgoing day are written before switching.
                await FlushDayAsync(previousDay);
            }

            DailyFocusDay day;
            // The Today instance is reused, so both slots edit one object and it is not attached
            // twice.
            if (Today is not null && date.Date == Today.FocusDate)
            {
                day = Today;
            }
            else
            {
                day = await _repository.GetDayAsync(date);
                AttachDay(day);
            }

            // A newer load began during the awaits and its result wins, so this day is released
            // unless Today still uses it.
            if (loadVersion != _journalLoadVersion)
            {
                if (!ReferenceEquals(day, Today))
                {
                    DetachDay(day);
                }
                return;
            }

            // The previous day is detached only if neither Today nor the new journal day refers to
            // it.
            if (previousDay is not null && !ReferenceEquals(previousDay, Today) && !ReferenceEquals(previousDay, day))
            {
                DetachDay(previousDay);
            }

            JournalDay = day;
        }
        catch (Exception ex)
        {
            // The date setter does not await this load, so its error is logged here, as a failed
            // save is.
            App.LogStartupException("Daily Focus journal load failed", ex);
        }
        finally
        {
            // Only the latest load clears the flag, so the indicator stays on while a newer load
            // is still running.
            if (loadVersion == _journalLoadVersion)
            {
                IsLoadingJournal = false;
            }
        }
    }

    /// <summary>
    /// Completion on blank items is cleared before subscribing, so this cleanup schedules no save.
    /// </summary>
    private void AttachDay(DailyFocusDay day)
    {
        day.PropertyChanged += DayOnPropertyChanged;
        foreach (var item in day.Big3Items)
        {
            NormalizeItemCompletion(item);
            item.PropertyChanged += Big3ItemOnPropertyChanged;
        }
    }

    private void DetachDay(DailyFocusDay day)
    {
        day.PropertyChanged -= DayOnPropertyChanged;
        foreach (var item in day.Big3Items)
        {
            item.PropertyChanged -= Big3ItemOnPropertyChanged;
        }
    }

    private void DayOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Timestamp changes are ignored so that they schedule no further save.
        if (sender is not DailyFocusDay day || e.PropertyName is nameof(DailyFocusDay.CreatedAtUtc) or nameof(DailyFocusDay.UpdatedAtUtc))
        {
            return;
        }

        ScheduleSave(day, immediate: false);
    }

    private void Big3ItemOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Changes to Id and the timestamps are ignored, and so are the handler's own suppressed
        // writes.
        if (_suppressItemChanges
            || sender is not DailyFocusBig3Item item
            || e.PropertyName is nameof(DailyFocusBig3Item.Id) or nameof(DailyFocusBig3Item.CompletedAtUtc) or nameof(DailyFocusBig3Item.UpdatedAtUtc))
        {
            return;
        }

        // Items of a day held in neither slot are ignored.
        var day = FindDay(item.FocusDate);
        if (day is null)
        {
            return;
        }

        if (e.PropertyName == nameof(DailyFocusBig3Item.Text))
        {
            // Blank text cannot stay completed; the reset is suppressed so it schedules no second
            // save.
            if (string.IsNullOrWhiteSpace(item.Text) && item.IsCompleted)
            {
                _suppressItemChanges = true;
                item.IsCompleted = false;
                item.CompletedAtUtc = null;
                _suppressItemChanges = false;
            }

            OnPropertyChanged(nameof(TodayProgressText));
            RaiseTodayBig3SummaryProperties();
            ScheduleSave(day, immediate: false);
            return;
        }

        if (e.PropertyName == nameof(DailyFocusBig3Item.IsCompleted))
        {
            _suppressItemChanges = true;
            // Checking a blank item is reverted; otherwise the completion time is set to now or
            // cleared.
            if (item.IsCompleted && string.IsNullOrWhiteSpace(item.Text))
            {
                item.IsCompleted = false;
                item.CompletedAtUtc = null;
            }
            else
            {
                item.CompletedAtUtc = item.IsCompleted ? DateTime.UtcNow : null;
            }
            _suppressItemChanges = false;

            OnPropertyChanged(nameof(TodayProgressText));
            RaiseTodayBig3SummaryProperties();
            // Toggles save without delay.
            ScheduleSave(day, immediate: true);
        }
    }

    private void RaiseTodayBig3SummaryProperties()
    {
        OnPropertyChanged(nameof(TodayPopulatedBig3Items));
        OnPropertyChanged(nameof(HasTodayBig3Items));
        OnPropertyChanged(nameof(TodayPopupProgressText));
    }

    private DailyFocusDay? FindDay(DateTime date)
    {
        // Today is checked first, so when both slots hold the same date its instance is returned.
        if (Today?.FocusDate == date.Date)
        {
            return Today;
        }

        return JournalDay?.FocusDate == date.Date ? JournalDay : null;
    }

    private void NormalizeItemCompletion(DailyFocusBig3Item item)
    {
        if (!string.IsNullOrWhiteSpace(item.Text) || !item.IsCompleted)
        {
            return;
        }

        _suppressItemChanges = true;
        item.IsCompleted = false;
        item.CompletedAtUtc = null;
        _suppressItemChanges = false;
    }

    /// <summary>
    /// Marks the date dirty, cancels any earlier timer for that date and starts a new one; the save
    /// task is not awaited.
    /// </summary>
    private void ScheduleSave(DailyFocusDay day, bool immediate)
    {
        var date = day.FocusDate.Date;
        _dirtyDates.Add(date);

        if (_pendingSaves.Remove(date, out var previousSave))
        {
            previousSave.Cancel();
            previousSave.Dispose();
        }

        var cancellation = new CancellationTokenSource();
        _pendingSaves[date] = cancellation;
        _ = SaveAfterDelayAsync(day, immediate ? TimeSpan.Zero : TextSaveDelay, cancellation);
    }

    private async Task SaveAfterDelayAsync(DailyFocusDay day, TimeSpan delay, CancellationTokenSource cancellation)
    {
        var saved = false;
        try
        {
            await Task.Delay(delay, cancellation.Token);
            await SaveDayAsync(day);
            saved = true;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            App.LogStartupException("Daily Focus save failed", ex);
        }
        finally
        {
            // Only the timer still registered for its date clears the entry, and it clears the
            // dirty flag only if it saved; a replaced or flushed timer leaves newer state alone,
            // and a failed save keeps the date dirty for the next flush.
            if (_pendingSaves.TryGetValue(day.FocusDate.Date, out var activeSave) && ReferenceEquals(activeSave, cancellation))
            {
                _pendingSaves.Remove(day.FocusDate.Date);
                if (saved)
                {
                    _dirtyDates.Remove(day.FocusDate.Date);
                }
            }

            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Does for one day what FlushAsync does for both slots: it cancels that date's timer and saves
    /// the day only if its date is dirty.
    /// </summary>
    private async Task FlushDayAsync(DailyFocusDay day)
    {
        if (_pendingSaves.Remove(day.FocusDate.Date, out var pendingSave))
        {
            pendingSave.Cancel();
            pendingSave.Dispose();
        }

        if (_dirtyDates.Contains(day.FocusDate.Date))
        {
            await SaveDayAsync(day);
            _dirtyDates.Remove(day.FocusDate.Date);
        }
    }

    private async Task SaveDayAsync(DailyFocusDay day)
    {
        // Timer saves and flush saves can run at the same time, so repository writes go through
        // this gate one at a time.
        await _saveGate.WaitAsync();
        try
        {
            await _repository.SaveDayAsync(day);
        }
        finally
        {
            _saveGate.Release();
        }
    }
}
