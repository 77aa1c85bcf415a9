using System.Collections.ObjectModel;
using ProductivityTimesheetApp.Data;
using ProductivityTimesheetApp.Infrastructure;
using ProductivityTimesheetApp.Models;
using ProductivityTimesheetApp.Services;

namespace ProductivityTimesheetApp.ViewModels;

public sealed class TodoViewModel : ObservableObject
{
    public const string DragFormat = "ProductivityTimesheet.TodoItem";
    private readonly TodoRepository _repository;
    private readonly AppSettingsService _settings;
    private readonly TweekSyncService? _tweekSync;
    private DateTime _weekStart;
    private DateTime _splitReferenceDate = DemoMode.Today;
    /// <summary>
    /// The split panel starts on the "Today" filter, relative to _splitReferenceDate.
    /// </summary>
    private string _splitFilter = "Today";
    private DateTime? _customDate;
    /// <summary>
    /// Incremented at the start of each LoadAsync; a load whose number is no longer current after
    /// its repository awaits discards what it fetched.
    /// </summary>
    private int _loadVersion;
    private int _splitLoadVersion;
    private int _yesterdayUnfinishedCount;
    private bool _hasUndo;
    private string _undoMessage = string.Empty;
    /// <summary>
    /// The single pending undo. ShowUndo replaces it, and ClearUndo drops it when undo runs or the
    /// timer expires.
    /// </summary>
    private Func<Task>? _undoAction;
    /// <summary>
    /// Cancels the pending eight-second expiry when a newer undo replaces it or the undo is run.
    /// </summary>
    private CancellationTokenSource? _undoExpiry;
    private bool _isTweekSyncRunning;
    private string _tweekSyncStatus = string.Empty;
    public event Action<TodoItem>? AddToBig3Requested;

    public ObservableCollection<TodoDay> Days { get; } = [];
    public ObservableCollection<TodoProjectList> ProjectLists { get; } = [];
    /// <summary>
    /// Days runs Monday first, so the first five entries are Monday to Friday and the rest are the
    /// weekend. Both views are computed on read, so LoadAsync raises them after rebuilding Days.
    /// </summary>
    public IEnumerable<TodoDay> Weekdays => Days.Take(5);
    public IEnumerable<TodoDay> WeekendDays => Days.Skip(5);
    /// <summary>
    /// Always 1 to 3 columns: zero lists still gives 1, and five lists gives 3.
    /// </summary>
    public int ProjectListColumnCount => Math.Clamp(ProjectLists.Count, 1, 3);
    public int YesterdayUnfinishedCount
    {
        get => _yesterdayUnfinishedCount;
        // SetProperty returns true only on a real change, so HasYesterdayUnfinished is raised only
        // then. YesterdayUnfinishedText is raised separately in RefreshCarryOverAsync.
        private set { if (SetProperty(ref _yesterdayUnfinishedCount, value)) OnPropertyChanged(nameof(HasYesterdayUnfinished)); }
    }
    public bool HasYesterdayUnfinished => YesterdayUnfinishedCount > 0;
    /// <summary>
    /// For example, 1 gives "1 unfinished task from yesterday" and 3 gives "3 unfinished tasks from
    /// yesterday".
    /// </summary>
    public string YesterdayUnfinishedText => $"{YesterdayUnfinishedCount} unfinished task{(YesterdayUnfinishedCount == 1 ? string.Empty : "s")} from yesterday";
    public string UndoMessage { get => _undoMessage; private set => SetProperty(ref _undoMessage, value); }
    public bool HasUndo { get => _hasUndo; private set => SetProperty(ref _hasUndo, value); }
    public ObservableCollection<TodoItem> SplitItems { get; } = [];
    public bool IsTweekConfigured => _tweekSync?.IsConfigured == true;
    public bool IsTweekSyncRunning { get => _isTweekSyncRunning; private set => SetProperty(ref _isTweekSyncRunning, value); }
    public string TweekSyncStatus { get => _tweekSyncStatus; private set => SetProperty(ref _tweekSyncStatus, value); }
    public string WeekLabel => DateFormats.Week(_weekStart);
    public string WeekMonthYear => DateFormats.Month(_weekStart);
    public string WeekNumberText => DateFormats.WeekNumber(_weekStart);
    public DateTime WeekStart => _weekStart;
    public string SplitFilter => _splitFilter;
    /// <summary>
    /// "Date" with no custom date, "Someday" and any unrecognised filter all fall through to
    /// "Someday / Later". Dates use the invariant culture, so month names do not follow the user's
    /// locale.
    /// </summary>
    public string ActiveSplitLabel => _splitFilter switch
    {
        "Date" when _customDate is not null => _customDate.Value.ToString("dd MMM yyyy", System.Globalization.CultureInfo.InvariantCulture),
        "Tomorrow" => _splitReferenceDate.AddDays(1).ToString("dd MMM yyyy", System.Globalization.CultureInfo.InvariantCulture),
        "Today" => _splitReferenceDate.ToString("dd MMM yyyy", System.Globalization.CultureInfo.InvariantCulture),
        "This Week" => "Week of " + StartOfWeek(_splitReferenceDate).ToString("dd MMM yyyy", System.Globalization.CultureInfo.InvariantCulture),
        _ => "Someday / Later"
    };
    /// <summary>
    /// The date that a to-do added from the split panel receives. "This Week" and unrecognised
    /// filters use the reference date itself, while "Someday" gives an undated item.
    /// </summary>
    public DateTime? SplitAddDate => _splitFilter switch
    {
        "Someday" => null,
        "Tomorrow" => _splitReferenceDate.AddDays(1),
        "Date" => _customDate,
        _ => _splitReferenceDate
    };

    /// <summary>
    /// Fills Days with seven empty days of the current week, so the columns exist before
    /// InitializeAsync loads any items.
    /// </summary>
    public TodoViewModel(TodoRepository repository, AppSettingsService settings, TweekSyncService? tweekSync = null)
    {
        _repository = repository;
        _settings = settings;
        _tweekSync = tweekSync;
        _weekStart = StartOfWeek(DemoMode.Today);
        for (var day = 0; day < 7; day++)
            Days.Add(new TodoDay { Date = _weekStart.AddDays(day) });
    }

    /// <summary>
    /// Returns the Monday on or before the date, with the time dropped. For a Sunday, current is 0
    /// and (7 + 0 - 1) % 7 = 6, so it steps back six days; for a Wednesday, (7 + 3 - 1) % 7 = 2.
    /// </summary>
    public static DateTime StartOfWeek(DateTime date)
    {
        var monday = (int)DayOfWeek.Monday;
        var current = (int)date.Date.DayOfWeek;
        return date.Date.AddDays(-(((7 + current - monday) % 7)));
    }

    public async Task InitializeAsync()
    {
        await _repository.InitializeAsync();
        await _repository.ReconcileAllScheduledLinksAsync();
        await _repository.ApplyLegacyListNamesAsync([
            _settings.Current.TodoProjectList1Title,
            _settings.Current.TodoProjectList2Title,
            _settings.Current.TodoProjectList3Title
        ]);
        await LoadAsync();
    }

    /// <summary>
    /// Does nothing when there is no sync service, it is not configured, or a sync is already
    /// running. The board reloads whether the sync succeeded or failed.
    /// </summary>
    public async Task SyncWithTweekAsync()
    {
        if (_tweekSync is null || !_tweekSync.IsConfigured || IsTweekSyncRunning)
            return;

        IsTweekSyncRunning = true;
        TweekSyncStatus = "Syncing...";
        try
        {
            var succeeded = await _tweekSync.TrySyncNowAsync();
            TweekSyncStatus = succeeded ? "Synced just now" : "Sync failed - changes remain queued";
            await LoadAsync();
        }
        finally
        {
            // The finally block clears the running flag even if the sync or the reload throws; the
            // exception still reaches the caller.
            IsTweekSyncRunning = false;
        }
    }

    public async Task ChangeWeekAsync(int weeks)
    {
        // A negative value moves back in time, so -1 shows the previous week.
        _weekStart = _weekStart.AddDays(weeks * 7);
        RaiseWeekHeaderProperties();
        await LoadAsync();
    }

    public async Task GoToCurrentWeekAsync()
    {
        _weekStart = StartOfWeek(DemoMode.Today);
        RaiseWeekHeaderProperties();
        await LoadAsync();
    }

    public async Task GoToWeekAsync(DateTime date)
    {
        _weekStart = StartOfWeek(date);
        RaiseWeekHeaderProperties();
        await LoadAsync();
    }

    private void RaiseWeekHeaderProperties()
    {
        OnPropertyChanged(nameof(WeekLabel));
        OnPropertyChanged(nameof(WeekMonthYear));
        OnPropertyChanged(nameof(WeekNumberText));
        OnPropertyChanged(nameof(WeekStart));
    }

    public async Task LoadAsync()
    {
        var version = ++_loadVersion;
        var weekStart = _weekStart;
        var items = await _repository.GetWeekAsync(weekStart);
        var lists = await _repository.GetListsAsync();
        if (version != _loadVersion)
            return;
        Days.Clear();
        for (var day = 0; day < 7; day++)
            Days.Add(new TodoDay { Date = weekStart.AddDays(day) });
        OnPropertyChanged(nameof(Weekdays));
        OnPropertyChanged(nameof(WeekendDays));

        ProjectLists.Clear();
        foreach (var list in lists)
            ProjectLists.Add(new TodoProjectList { Id = list.Id, Title = list.Name, TweekListId = list.TweekListId });
        OnPropertyChanged(nameof(ProjectListColumnCount));
        OnPropertyChanged(nameof(IsTweekConfigured));

        foreach (var item in items)
        {
            // The colour is resolved before the completed-items filter, so even skipped items get
            // their colour set.
            item.TweekColorHex = ResolveTweekColor(item.TweekColorId);
            if (!_settings.Current.TodoShowCompleted && item.IsCompleted)
                continue;
            if (item.AssignedDate is null)
            {
                if (item.TodoListId is null)
                    continue;
                var projectList = ProjectLists.FirstOrDefault(candidate => candidate.Id == item.TodoListId);
                projectList?.Items.Add(item);
            }
            else
            {
                // Matching uses the date part only, so a time on AssignedDate does not matter.
                Days.First(day => day.Date == item.AssignedDate.Value.Date).Items.Add(item);
            }
        }
        // The split panel and the carry-over count are refreshed on every load, after the board
        // has been rebuilt.
        await RefreshSplitAsync();
        await RefreshCarryOverAsync();
    }

    public async Task SetSplitReferenceDateAsync(DateTime date)
    {
        // The time of day is dropped, so every filter compares whole dates.
        _splitReferenceDate = date.Date;
        OnPropertyChanged(nameof(ActiveSplitLabel));
        await RefreshSplitAsync();
    }

    public async Task SetSplitFilterAsync(string filter, DateTime? customDate = null)
    {
        // The "Date" filter needs a date; without one the call is ignored and the current filter
        // stays. A date passed with any other filter is still stored.
        if (filter == "Date" && customDate is null) return;
        _splitFilter = filter;
        if (customDate is not null) _customDate = customDate.Value.Date;
        OnPropertyChanged(nameof(SplitFilter));
        OnPropertyChanged(nameof(ActiveSplitLabel));
        await RefreshSplitAsync();
    }

    private async Task RefreshSplitAsync()
    {
        // Filter, reference date and custom date are copied up front, so the query and the label
        // stay consistent even if they change during the awaits.
        var version = ++_splitLoadVersion;
        var filter = _splitFilter;
        var reference = _splitReferenceDate;
        var customDate = _customDate;
        // "Someday" and "This Week" both fetch the week that contains the reference date and split
        // it by whether items are dated. The other filters fetch a single day.
        IEnumerable<TodoItem> items = filter switch
        {
            "Someday" => (await _repository.GetWeekAsync(StartOfWeek(reference))).Where(item => item.AssignedDate is null),
            "This Week" => (await _repository.GetWeekAsync(StartOfWeek(reference))).Where(item => item.AssignedDate is not null),
            "Tomorrow" => await _repository.GetDayAsync(reference.AddDays(1)),
            "Date" when customDate is not null => await _repository.GetDayAsync(customDate.Value),
            _ => await _repository.GetDayAsync(reference)
        };
        // The version is checked after each await, so a newer refresh that starts meanwhile wins.
        if (version != _splitLoadVersion) return;
        var lists = await _repository.GetListsAsync();
        if (version != _splitLoadVersion) return;
        var visibleListIds = lists.Select(list => list.Id).ToHashSet();
        SplitItems.Clear();
        foreach (var item in items.Where(item =>
        {
            if (!_settings.Current.TodoShowCompleted && item.IsCompleted) return false;
            return item.AssignedDate is not null || item.TodoListId is null || visibleListIds.Contains(item.TodoListId.Value);
        }))
            SplitItems.Add(item);
    }

    /// <summary>
    /// Only raises the event; whatever subscribes decides what adding to the Big 3 means.
    /// </summary>
    public void RequestAddToBig3(TodoItem item) => AddToBig3Requested?.Invoke(item);

    public async Task AddAsync(string title, DateTime? date) => await AddAsync(
        title,
        date,
        date is null ? ProjectLists.FirstOrDefault()?.Key : null);

    public async Task AddAsync(string title, DateTime? date, string? listKey)
    {
        // A title that is empty or only whitespace after trimming is ignored.
        title = title.Trim();
        if (title.Length == 0)
        {
            return;
        }

        var item = new TodoItem
        {
            Title = title,
            AssignedDate = date,
            ListKey = date is null ? NormalizeListKey(listKey) : null,
            TodoListId = date is null ? ParseListId(listKey) : null,
            SortOrder = int.MaxValue
        };
        await _repository.SaveAsync(item);
        _tweekSync?.RequestSyncSoon();
        await LoadAsync();
    }

    public async Task MoveAsync(TodoItem item, DateTime? date)
    {
        await MoveAsync(
            item,
            date,
            date is null ? ProjectLists.FirstOrDefault()?.Key : null);
    }

    /// <summary>
    /// ValidateRecurringMove throws before anything changes. The snapshot's SortOrder is replaced
    /// by the item's current index in its group, so undo can put it back in the same slot.
    /// </summary>
    public async Task MoveAsync(TodoItem item, DateTime? date, string? listKey)
    {
        ValidateRecurringMove(item, date);
        var before = Clone(item);
        before.SortOrder = await _repository.GetIndexAsync(item);
        item.TodoListId = date is null ? ParseListId(listKey) : null;
        await _repository.MoveAsync(
            item,
            date,
            date is null ? NormalizeListKey(listKey) : null);
        _tweekSync?.RequestSyncSoon();
        await LoadAsync();
        ShowUndo("To-do moved", () => RestorePositionAsync(item, before));
    }

    /// <summary>
    /// When the target is undated, the item keeps its current ListKey, which reorders it within its
    /// own list; a dated target clears the key.
    /// </summary>
    public async Task MoveAsync(TodoItem item, DateTime? date, long targetItemId, bool insertAfter)
    {
        await MoveAsync(item, date, date is null ? item.ListKey : null, targetItemId, insertAfter);
    }

    public async Task MoveAsync(TodoItem item, DateTime? date, string? listKey, long targetItemId, bool insertAfter)
    {
        ValidateRecurringMove(item, date);
        var before = Clone(item);
        before.SortOrder = await _repository.GetIndexAsync(item);
        item.TodoListId = date is null ? ParseListId(listKey) : null;
        await _repository.MoveAsync(
            item,
            date,
            date is null ? NormalizeListKey(listKey) : null,
            targetItemId,
            insertAfter);
        _tweekSync?.RequestSyncSoon();
        await LoadAsync();
        ShowUndo("To-do reordered", () => RestorePositionAsync(item, before));
    }

    public async Task RenameAsync(TodoItem item, string title)
    {
        title = title.Trim();
        // Titles are compared ordinally after trimming, so a change in letter case still counts as
        // a rename.
        if (title.Length == 0 || string.Equals(item.Title, title, StringComparison.Ordinal))
        {
            return;
        }
        item.Title = title;
        await _repository.SaveAsync(item);
        // A Tweek-recurring item has the whole series update queued; anything else just asks for a
        // sync soon.
        if (item.IsTweekRecurring && _tweekSync is not null)
            await _tweekSync.QueueSeriesUpdateAsync(item);
        else
            _tweekSync?.RequestSyncSoon();
        await LoadAsync();
    }

    public async Task SetCompletedAsync(TodoItem item, bool value)
    {
        // Completing may create the next local recurrence, but un-completing does not remove one
        // already created.
        item.IsCompleted = value;
        await _repository.SaveAsync(item);
        if (item.IsTweekOccurrence && _tweekSync is not null)
            await _tweekSync.QueueOccurrenceUpdateAsync(item);
        else
            _tweekSync?.RequestSyncSoon();
        if (value)
            await EnsureNextRecurrenceAsync(item);
        await LoadAsync();
    }

    public async Task SetCategoryAsync(TodoItem item, string category)
    {
        item.Category = category;
        await _repository.SaveAsync(item);
        await LoadAsync();
    }

    public async Task SetAdditionalInfoAsync(TodoItem item, string? info)
    {
        // Blank or whitespace information is stored as null rather than as an empty string.
        item.AdditionalInfo = string.IsNullOrWhiteSpace(info) ? null : info.Trim();
        await _repository.SaveAsync(item);
        if (item.IsTweekRecurring && _tweekSync is not null)
            await _tweekSync.QueueSeriesUpdateAsync(item);
        else
            _tweekSync?.RequestSyncSoon();
        await LoadAsync();
    }

    /// <summary>
    /// Only acts for a dated, recurring item with a series id whose recurrence is not owned by
    /// "Tweek" and is not awaiting "RecurrencePending". Otherwise the remote side, or nothing,
    /// produces the next instance.
    /// </summary>
    async Task EnsureNextRecurrenceAsync(TodoItem item)
    {
        if (!item.IsRecurring
            || string.Equals(item.RecurrenceAuthority, "Tweek", StringComparison.OrdinalIgnoreCase)
            || string.Equals(item.SyncState, "RecurrencePending", StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(item.RecurrenceSeriesId)
            || item.AssignedDate is null)
        {
            return;
        }

        var current = item.AssignedDate.Value;
        // Daily adds 1 day, Weekdays jumps to the next Monday to Friday, and Weekly adds 7 days.
        // Monthly uses AddMonths, which clamps, so 31 Jan becomes 28 or 29 Feb. Any other type
        // produces nothing.
        DateTime? next = item.RecurrenceType switch
        {
            "Daily" => current.AddDays(1),
            "Weekdays" => NextWeekday(current),
            "Weekly" => current.AddDays(7),
            "Monthly" => current.AddMonths(1),
            _ => null
        };
        // Checking for an existing instance on the next date stops repeated completion from
        // creating duplicates.
        if (next is null || await _repository.RecurrenceInstanceExistsAsync(
            item.RecurrenceSeriesId,
            next.Value))
        {
            return;
        }

        // Identity, completion, order, schedule and timestamps are reset. Every other field,
        // including the series id, Tweek ids and SyncState, carries over from the completed item.
        var nextItem = Clone(item);
        nextItem.Id = 0;
        nextItem.AssignedDate = next;
        nextItem.IsCompleted = false;
        nextItem.SortOrder = int.MaxValue;
        nextItem.ScheduledDate = null;
        nextItem.ScheduledTime = null;
        nextItem.ScheduledTitle = null;
        nextItem.CreatedAtUtc = default;
        nextItem.UpdatedAtUtc = default;
        await _repository.SaveAsync(nextItem);
    }

    static DateTime NextWeekday(DateTime date)
    {
        // Friday and Saturday both lead to Monday, and Sunday leads to Monday too.
        var next = date.AddDays(1);
        while (next.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday)
            next = next.AddDays(1);
        return next;
    }
    public async Task DeleteAsync(TodoItem item)
    {
        // The full snapshot keeps every field so undo can restore the row and then its original
        // position, taken as its index in the group (a new to-do's SortOrder is int.MaxValue).
        var snapshot = Clone(item);
        snapshot.SortOrder = await _repository.GetIndexAsync(item);
        // With a sync service, deletion and its undo go through the service, so the remote side
        // can follow; otherwise the repository is used directly.
        if (_tweekSync is not null)
            await _tweekSync.DeleteLocalAsync(item);
        else
            await _repository.DeleteAsync(item.Id);
        await LoadAsync();
        ShowUndo("To-do deleted", async () =>
        {
            if (_tweekSync is not null)
                await _tweekSync.RestoreLocalAsync(snapshot);
            else
                await _repository.RestoreAsync(snapshot);
            await _repository.MoveToIndexAsync(snapshot, snapshot.AssignedDate, snapshot.ListKey, snapshot.SortOrder);
        });
    }

    public async Task DeleteSeriesAsync(TodoItem item)
    {
        // A no-op unless the item is Tweek-recurring and a sync service exists.
        if (!item.IsTweekRecurring || _tweekSync is null) return;
        await _tweekSync.DeleteSeriesAsync(item);
        await LoadAsync();
    }

    public async Task MoveToTomorrowAsync(TodoItem item)
    {
        // Tomorrow is counted from DemoMode.Today, not from the week shown. This repository
        // overload takes no list key.
        ValidateRecurringMove(item, DemoMode.Today.AddDays(1));
        var before = Clone(item);
        before.SortOrder = await _repository.GetIndexAsync(item);
        await _repository.MoveAsync(item, DemoMode.Today.AddDays(1));
        _tweekSync?.RequestSyncSoon();
        await LoadAsync();
        ShowUndo("To-do moved to tomorrow", () => RestorePositionAsync(item, before));
    }

    public async Task MoveYesterdayUnfinishedToTodayAsync()
    {
        var yesterday = await _repository.GetDayAsync(DemoMode.Today.AddDays(-1));
        // Items are moved in SortOrder order, so they arrive today in the same order they had
        // yesterday.
        var items = yesterday.Where(CanCarryOver).OrderBy(item => item.SortOrder).ToList();
        if (items.Count == 0)
        {
            return;
        }
        // Snapshots are taken before the moves and keep the stored SortOrder, not a group index as
        // the other undo paths do.
        var snapshots = items.Select(Clone).ToList();
        foreach (var item in items)
        {
            await _repository.MoveAsync(item, DemoMode.Today);
        }
        _tweekSync?.RequestSyncSoon();
        await LoadAsync();
        ShowUndo($"{items.Count} to-dos moved to today", async () =>
        {
            // Undo looks up each live item by Id and sends it back to its old date at its old
            // SortOrder, lowest first.
            foreach (var snapshot in snapshots.OrderBy(item => item.SortOrder))
            {
                var current = items.First(item => item.Id == snapshot.Id);
                await _repository.MoveToIndexAsync(current, snapshot.AssignedDate, snapshot.SortOrder);
            }
        });
    }

    public async Task SetRecurrenceAsync(TodoItem item, string recurrenceType)
    {
        item.RecurrenceType = recurrenceType;
        // "Never", in any letter case, clears the series id. Any other type keeps the existing id
        // or creates a new GUID in 32-digit form.
        item.RecurrenceSeriesId = string.Equals(recurrenceType, "Never", StringComparison.OrdinalIgnoreCase)
            ? null
            : item.RecurrenceSeriesId ?? Guid.NewGuid().ToString("N");
        // Undated items become local-authority recurrences with no base task and no sync state.
        if (item.AssignedDate is null)
        {
            item.RecurrenceAuthority = "Local";
            item.TweekBaseTaskId = null;
            item.SyncState = null;
        }
        else if (!string.Equals(recurrenceType, "Never", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(item.RecurrenceAuthority, "Tweek", StringComparison.OrdinalIgnoreCase)
            && _tweekSync?.IsConfigured == true)
        {
            item.SyncState = "RecurrencePending";
        }
        await _repository.SaveAsync(item);
        // SaveAsync leaves the sync columns alone, so the state is written on its own.
        await _repository.SetSyncStateAsync(item.Id, item.SyncState);
        // Items already linked to a remote task (TweekTaskId set) queue a series update.
        if (!string.IsNullOrWhiteSpace(item.TweekTaskId) && _tweekSync is not null)
            await _tweekSync.QueueSeriesUpdateAsync(item);
        else
            _tweekSync?.RequestSyncSoon();
        await LoadAsync();
    }

    public async Task RenameProjectListAsync(TodoProjectList list, string title)
    {
        // Tweek lists cannot be renamed here, and a blank title keeps the current one.
        if (list.IsTweekList) return;
        title = title.Trim();
        if (title.Length == 0)
        {
            title = list.Title;
        }
        list.Title = title;
        // Archived lists are included in the lookup so the stored row is found however it is
        // filtered.
        var lists = await _repository.GetListsAsync(includeArchived: true);
        var local = lists.First(candidate => candidate.Id == list.Id);
        local.Name = title;
        await _repository.SaveListAsync(local);
        var index = ProjectLists.IndexOf(list);
        // The first three positions are mirrored into the settings titles that InitializeAsync
        // passes to ApplyLegacyListNamesAsync. The board is updated in place with no reload.
        if (index is >= 0 and < 3)
        {
            if (index == 0) _settings.Current.TodoProjectList1Title = title;
            else if (index == 1) _settings.Current.TodoProjectList2Title = title;
            else _settings.Current.TodoProjectList3Title = title;
            await _settings.SaveAsync();
        }
    }

    public async Task AddProjectListAsync()
    {
        // The default name counts existing lists, so with two lists the new one is "List 3". It is
        // added to the board directly, without TweekListId and without a reload.
        var list = await _repository.AddListAsync($"List {ProjectLists.Count + 1}");
        ProjectLists.Add(new TodoProjectList { Id = list.Id, Title = list.Name });
        OnPropertyChanged(nameof(ProjectListColumnCount));
    }

    public async Task RemoveProjectListAsync(TodoProjectList list)
    {
        // Tweek lists are archived, while local lists are deleted.
        if (list.IsTweekList)
            await _repository.ArchiveListAsync(list.Id);
        else
            await _repository.DeleteLocalListAsync(list.Id);
        await LoadAsync();
    }

    public Task<int> GetProjectListTaskCountAsync(TodoProjectList list) =>
        _repository.GetListTaskCountAsync(list.Id);

    public async Task UndoAsync()
    {
        var action = _undoAction;
        if (action is null)
        {
            return;
        }
        // Clearing before running makes a second UndoAsync a no-op and cancels the expiry timer.
        ClearUndo();
        await action();
        await LoadAsync();
    }

    public async Task SetScheduledAsync(TodoItem item, DateTime date, TimeSpan time)
    {
        item.ScheduledDate = date;
        item.ScheduledTime = time;
        // ScheduledTitle takes a copy of the title at the moment of scheduling.
        item.ScheduledTitle = item.Title;
        await _repository.SaveAsync(item);
        await LoadAsync();
    }

    public async Task ReconcileScheduledSlotAsync(DateTime date, TimeSpan time, string? plannedActivity)
    {
        // Reloads only when the repository reports that it changed something.
        if (await _repository.ReconcileScheduledSlotAsync(date, time, plannedActivity))
            await LoadAsync();
    }

    private async Task RefreshCarryOverAsync()
    {
        // Yesterday is counted from DemoMode.Today, not from the week on screen. The text is
        // raised here because it is computed and the setter raises only HasYesterdayUnfinished.
        var yesterday = await _repository.GetDayAsync(DemoMode.Today.AddDays(-1));
        YesterdayUnfinishedCount = yesterday.Count(CanCarryOver);
        OnPropertyChanged(nameof(YesterdayUnfinishedText));
    }

    /// <summary>
    /// Unfinished and free to change its date: an occurrence of a Tweek series keeps its day, as
    /// ValidateRecurringMove requires.
    /// </summary>
    private static bool CanCarryOver(TodoItem item) => !item.IsCompleted && !(item.IsTweekRecurring && item.IsTweekOccurrence);

    private async Task RestorePositionAsync(TodoItem current, TodoItem before)
    {
        // Sends the item back to the date, list key and index captured before the change.
        await _repository.MoveToIndexAsync(current, before.AssignedDate, before.ListKey, before.SortOrder);
        _tweekSync?.RequestSyncSoon();
    }

    private void ShowUndo(string message, Func<Task> action)
    {
        // The previous timer is cancelled and disposed first, so an older expiry cannot clear the
        // new undo. The expiry task is started and not awaited.
        _undoExpiry?.Cancel();
        _undoExpiry?.Dispose();
        _undoExpiry = new CancellationTokenSource();
        _undoAction = action;
        UndoMessage = message;
        HasUndo = true;
        _ = ExpireUndoAsync(_undoExpiry.Token);
    }

    private async Task ExpireUndoAsync(CancellationToken token)
    {
        try
        {
            // Cancelling during the delay throws OperationCanceledException, which is swallowed.
            // Otherwise the undo clears after eight seconds.
            await Task.Delay(TimeSpan.FromSeconds(8), token);
            if (!token.IsCancellationRequested)
            {
                ClearUndo();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void ClearUndo()
    {
        // Also runs from the expiry task itself, which cancels and disposes its own token source
        // after the delay has completed.
        _undoExpiry?.Cancel();
        _undoExpiry?.Dispose();
        _undoExpiry = null;
        _undoAction = null;
        HasUndo = false;
        UndoMessage = string.Empty;
    }

    /// <summary>
    /// A field-by-field copy used for undo snapshots and new recurrences. TweekColorHex is not
    /// copied; LoadAsync and SetTweekColorAsync recompute it from TweekColorId.
    /// </summary>
    private static TodoItem Clone(TodoItem item) => new()
    {
        Id = item.Id,
        Title = item.Title,
        AssignedDate = item.AssignedDate,
        IsCompleted = item.IsCompleted,
        Category = item.Category,
        SortOrder = item.SortOrder,
        ScheduledDate = item.ScheduledDate,
        ScheduledTime = item.ScheduledTime,
        ScheduledTitle = item.ScheduledTitle,
        AdditionalInfo = item.AdditionalInfo,
        RecurrenceType = item.RecurrenceType,
        RecurrenceSeriesId = item.RecurrenceSeriesId,
        ListKey = item.ListKey,
        TodoListId = item.TodoListId,
        TweekTaskId = item.TweekTaskId,
        TweekCalendarId = item.TweekCalendarId,
        TweekColorId = item.TweekColorId,
        LastSyncedAtUtc = item.LastSyncedAtUtc,
        RemoteFingerprint = item.RemoteFingerprint,
        SyncState = item.SyncState,
        LastSyncError = item.LastSyncError,
        IsDeleted = item.IsDeleted,
        DeletedAtUtc = item.DeletedAtUtc,
        RecurrenceAuthority = item.RecurrenceAuthority,
        TweekBaseTaskId = item.TweekBaseTaskId,
        IsTweekOccurrence = item.IsTweekOccurrence,
        IsTweekVirtual = item.IsTweekVirtual,
        CreatedAtUtc = item.CreatedAtUtc,
        UpdatedAtUtc = item.UpdatedAtUtc
    };

    private static void ValidateRecurringMove(TodoItem item, DateTime? targetDate)
    {
        // Items that are not Tweek-recurring may move anywhere. A Tweek-recurring item must keep a
        // date, and an occurrence may only be reordered within its own day, while the series item
        // may change day.
        if (!item.IsTweekRecurring) return;
        if (targetDate is null)
            throw new InvalidOperationException("Recurring Tweek tasks must have a date.");
        if (item.IsTweekOccurrence
            && item.AssignedDate?.Date != targetDate.Value.Date)
        {
            throw new InvalidOperationException(
                "Moving an individual recurring Tweek occurrence is not supported yet.");
        }
    }

    private static string NormalizeListKey(string? listKey)
    {
        // "Project2", "Project3" and any "List:" key pass through unchanged. Anything else, null
        // included, becomes "Project1".
        return listKey switch
        {
            "Project2" => "Project2",
            "Project3" => "Project3",
            { } value when value.StartsWith("List:", StringComparison.Ordinal) => value,
            _ => "Project1"
        };
    }

    /// <summary>
    /// "List:42" gives 42; "Project2", null, or "List:x" gives null. AsSpan(5) skips the
    /// five-character "List:" prefix.
    /// </summary>
    private static long? ParseListId(string? listKey) =>
        listKey?.StartsWith("List:", StringComparison.Ordinal) == true &&
        long.TryParse(listKey.AsSpan(5), out var id)
            ? id
            : null;

    public string[] Categories => _settings.Current.Categories.ToArray();

    /// <summary>
    /// The built-in palette offered before any colours the sync service supplies.
    /// </summary>
    private static readonly IReadOnlyList<TweekColor> StandardTweekColors =
    [
        new("blank", "#747B84", "#F4F5F7"),
        new("pink", "#CD2C54", "#FFFFFF"),
        new("yellowish", "#FDEF5D", "#111111"),
        new("black", "#000000", "#FFFFFF"),
        new("grey", "#C2C2C2", "#111111"),
        new("cornflower", "#5167F4", "#FFFFFF"),
        new("mango", "#FFAF23", "#111111"),
        new("greenish", "#21FFA1", "#111111"),
        new("lilac", "#D95CFE", "#FFFFFF")
    ];

    /// <summary>
    /// Standard colours come first, so if the service repeats an id, ResolveTweekColor uses the
    /// standard entry.
    /// </summary>
    public IEnumerable<TweekColor> TweekColors =>
        StandardTweekColors.Concat(_tweekSync?.Colors ?? []);

    public async Task SetTweekColorAsync(TodoItem item, string? colorId)
    {
        // A blank id is stored as null, which resolves to the default colour.
        item.TweekColorId = string.IsNullOrWhiteSpace(colorId) ? null : colorId;
        item.TweekColorHex = ResolveTweekColor(item.TweekColorId);
        await _repository.SaveAsync(item);
        if (item.IsTweekRecurring && _tweekSync is not null)
            await _tweekSync.QueueSeriesUpdateAsync(item);
        else
            _tweekSync?.RequestSyncSoon();
        await LoadAsync();
    }

    /// <summary>
    /// Ids match ordinally and case-sensitively; a null or unknown id falls back to the fixed
    /// default hex value.
    /// </summary>
    private string ResolveTweekColor(string? id) =>
        TweekColors.FirstOrDefault(color => string.Equals(color.Id, id, StringComparison.Ordinal))?.BackgroundColor
            ?? "#747B84";
}
