using System.Globalization;
using System.Linq;
using ProductivityTimesheetApp.Data;
using ProductivityTimesheetApp.Infrastructure;
using ProductivityTimesheetApp.Models;

namespace ProductivityTimesheetApp.Services;

public sealed partial class TweekSyncService : IDisposable
{
    private readonly TodoRepository _repository;
    private readonly AppSettingsService _settings;
    private readonly TweekCredentialStore _credentials;
    private readonly TweekApiClient _api;
    /// <summary>
    /// Created stopped (infinite due time and period), so no timer sync runs until StartAsync arms
    /// it; the callback discards the task because TrySyncNowAsync handles its own errors.
    /// </summary>
    private readonly System.Threading.Timer _timer;
    /// <summary>
    /// A 0/1 flag changed only through Interlocked; while it is 1, a delayed sync is pending or
    /// running, and further RequestSyncSoon calls are absorbed.
    /// </summary>
    private int _soonScheduled;
    /// <summary>
    /// Limits the service to one sync run; concurrent callers wait on it rather than skip.
    /// </summary>
    private readonly SemaphoreSlim _syncGate = new(1, 1);
    /// <summary>
    /// Cancelled in Dispose, which ends pending delays and stops timer-driven and debounced syncs.
    /// </summary>
    private CancellationTokenSource _lifetime = new();
    private DateTime _lastTodoViewSyncUtc = DateTime.MinValue;

    /// <summary>
    /// Replaced on each run that reaches the color fetch; empty until then.
    /// </summary>
    public IReadOnlyList<TweekColor> Colors { get; private set; } = Array.Empty<TweekColor>();
    public TweekSyncService(TodoRepository repository, AppSettingsService settings,
        TweekCredentialStore? credentials = null, TweekApiClient? api = null)
    {
        _repository = repository;
        _settings = settings;
        _credentials = credentials ?? new TweekCredentialStore();
        _api = api ?? new TweekApiClient();
        _timer = new System.Threading.Timer(state => _ = SyncSafelyAsync(), null,
            Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    public event Action? SyncStateChanged;
    public string LastError => _settings.Current.TweekLastSyncError;
    public string LastSynced => _settings.Current.TweekLastSyncedUtc;

    public async Task StartAsync()
    {
        // Demo mode returns before the timer is armed, so no periodic sync runs at all.
        if (DemoMode.IsActive)
        {
            DemoMode.LogOfflineEvent("Skipped Tweek startup sync.");
            return;
        }
        if (!IsConfigured) return;
        // The first run is fired without awaiting, so this method completes before that sync
        // finishes.
        _timer.Change(TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(15));
        _ = SyncSafelyAsync();
        await Task.CompletedTask;
    }

    public void RequestSyncSoon()
    {
        // Exchange returns the previous flag value; for example, three edits within two seconds
        // give one sync, because the second and third calls see 1 and return.
        if (!IsConfigured || Interlocked.Exchange(ref _soonScheduled, 1) != 0) return;
        _ = Task.Run(async () =>
        {
            // The flag is cleared in finally only after the sync finishes or the delay is
            // cancelled, so requests made during the run are also absorbed.
            try { await Task.Delay(TimeSpan.FromSeconds(2), _lifetime.Token); await SyncSafelyAsync(); }
            catch (OperationCanceledException) { }
            finally { Interlocked.Exchange(ref _soonScheduled, 0); }
        });
    }

    public void RequestTodoViewSync()
    {
        if (DateTime.UtcNow - _lastTodoViewSyncUtc < TimeSpan.FromMinutes(2)) return;
        _lastTodoViewSyncUtc = DateTime.UtcNow;
        RequestSyncSoon();
    }

    public async Task SyncNowAsync(CancellationToken cancellationToken = default)
    {
        DemoMode.EnsureNoExternalAccess();
        if (!IsConfigured) return;
        // If waiting is cancelled, the exception leaves before the try, so Release is correctly
        // not called for a gate never acquired.
        await _syncGate.WaitAsync(cancellationToken);
        try
        {
            // A blank key ends the run quietly; finally still raises SyncStateChanged, but
            // last-synced time and error stay unchanged.
            var key = _credentials.Load(); if (string.IsNullOrWhiteSpace(key)) return;
            var calendar = _settings.Current.TweekCalendarId;
            var range = TweekSyncRangeService.Resolve(_settings.Current, DateTime.Today);
            // This error is not a TweekApiException, so RecordSyncErrorAsync stores the generic
            // message rather than this text.
            if (range.From > range.To)
                throw new InvalidOperationException("The Tweek sync start date must be on or before the end date.");
            await _repository.InitializeAsync();
            var lists = await _api.GetListsAsync(key, calendar, cancellationToken);
            await _repository.UpsertTweekListsAsync(lists);
            Colors = await _api.GetColorsAsync(key, cancellationToken);
            // Local changes are queued before the pull, and the pull skips tombstoned and locally
            // edited tasks. Tombstones are cleaned only after the outbox has been sent, so a pull
            // never recreates a task whose delete is still queued.
            await QueueDirtyLocalItemsAsync(calendar, range);
            await PullRemoteAsync(key, calendar, range, cancellationToken);
            await ProcessOutboxAsync(key, calendar, range, cancellationToken);
            await _repository.CleanupTombstonesAsync();
            // Stored as a local-time string with minute precision.
            _settings.Current.TweekLastSyncedUtc = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm");
            _settings.Current.TweekLastSyncError = "";
            await _settings.SaveAsync();
        }
        finally { _syncGate.Release(); SyncStateChanged?.Invoke(); }
    }

    public async Task<bool> TrySyncNowAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await SyncNowAsync(cancellationToken);
            return true;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return false;
        }
        catch (Exception ex)
        {
            await RecordSyncErrorAsync(ex);
            return false;
        }
    }

    public async Task DeleteLocalAsync(TodoItem item)
    {
        await _repository.SoftDeleteForSyncAsync(item);
        RequestSyncSoon();
        // A second sync nine seconds later runs outside the soon flag, so it fires even when
        // RequestSyncSoon was absorbed by a pending request.
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(TimeSpan.FromSeconds(9), _lifetime.Token); await SyncSafelyAsync(); }
            catch (OperationCanceledException) { }
        });
    }

    public async Task RestoreLocalAsync(TodoItem item)
    {
        await _repository.RestoreAfterSyncDeleteAsync(item);
        RequestSyncSoon();
    }

    public async Task DeleteSeriesAsync(TodoItem item)
    {
        await _repository.MarkSeriesDeletedAsync(item);
        RequestSyncSoon();
    }

    public async Task QueueOccurrenceUpdateAsync(TodoItem item)
    {
        await _repository.QueueOperationAsync(item.Id, item.TweekTaskId, "UpdateOccurrence");
        RequestSyncSoon();
    }

    public async Task QueueSeriesUpdateAsync(TodoItem item)
    {
        // For an occurrence, the series update targets its base task id; otherwise it targets the
        // item's own task id.
        await _repository.QueueOperationAsync(item.Id, item.TweekBaseTaskId ?? item.TweekTaskId, "UpdateSeries");
        RequestSyncSoon();
    }

    public async Task<int> GetPendingCountAsync() => await _repository.GetPendingOutboxCountAsync();
    /// <summary>
    /// Loads the credential on every read, and StartAsync, RequestSyncSoon and SyncNowAsync all
    /// read it.
    /// </summary>
    public bool IsConfigured =>
        _settings.Current.TweekIntegrationEnabled &&
        !string.IsNullOrWhiteSpace(_settings.Current.TweekCalendarId) &&
        _credentials.Load() != null;

    private async Task QueueDirtyLocalItemsAsync(string calendarId, TweekSyncRange range)
    {
        var lists = await _repository.GetListsAsync(true);
        var listMap = lists.ToDictionary(list => list.Id);
        var items = await _repository.GetSyncItemsAsync(calendarId, false);
        foreach (var item in items)
        {
            // Recurring items owned by the local recurrence engine are skipped unless they are in
            // the RecurrencePending state.
            if (item.IsRecurring && string.Equals(item.RecurrenceAuthority, "Local", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(item.SyncState, "RecurrencePending", StringComparison.Ordinal))
                continue;
            var remoteListId = item.TodoListId != null && listMap.TryGetValue(item.TodoListId.Value, out var list)
                ? list.TweekListId : null;
            // An undated item needs a list linked to Tweek, and an undated recurring item is never
            // queued.
            if (item.AssignedDate == null && (item.IsRecurring || string.IsNullOrWhiteSpace(remoteListId))) continue;
            if (string.IsNullOrWhiteSpace(item.TweekTaskId) && !IsNewTaskInSyncScope(item, remoteListId, range)) continue;
            // Frequency and start date are included only for recurring items; for example,
            // "Weekly" maps to 2 and the assigned date becomes the start.
            var fingerprint = Fingerprint(item.Title, item.AssignedDate, item.IsCompleted, item.AdditionalInfo, item.TweekColorId,
                remoteListId, item.IsRecurring ? RecurrenceToFrequency(item.RecurrenceType) : null,
                item.IsRecurring ? item.AssignedDate : null);
            // A new item is queued as Create. A changed item is queued as UpdateOccurrence for an
            // occurrence, UpdateSeries for a recurring item or one with a base id, and otherwise
            // Update.
            if (string.IsNullOrWhiteSpace(item.TweekTaskId))
                await _repository.QueueOperationAsync(item.Id, null, "Create");
            else if (!string.Equals(fingerprint, item.RemoteFingerprint, StringComparison.Ordinal))
                await _repository.QueueOperationAsync(item.Id, item.TweekTaskId, item.IsTweekOccurrence ? "UpdateOccurrence" : item.IsRecurring || !string.IsNullOrWhiteSpace(item.TweekBaseTaskId) ? "UpdateSeries" : "Update");
        }
    }

    internal async Task PullRemoteAsync(string apiKey, string calendarId, TweekSyncRange range, CancellationToken cancellationToken)
    {
        // The cutoff is taken before fetching, so items synced in the two minutes before this pull
        // cannot be judged missing.
        var missingCutoffUtc = DateTime.UtcNow.Subtract(TimeSpan.FromMinutes(2));
        var initial = await _api.GetTasksForRangeAsync(apiKey, calendarId, range.From, range.To, cancellationToken);
        var allRemote = new List<TweekTask>(initial.Tasks);
        var pullComplete = initial.IsComplete;
        var newest = await _api.GetTasksPageAsync(apiKey, calendarId, true, cancellationToken: cancellationToken);
        allRemote.AddRange(newest.Tasks);
        // Both fetches must be complete for deletion detection to run later.
        pullComplete &= newest.IsComplete;
        // A date range and create-time descending fallback can both see the same task.
        // Keep the first remote snapshot and ignore the duplicate without failing the whole pull.
        allRemote = allRemote
            .GroupBy(task => task.Id, StringComparer.Ordinal)
            .Select(group => group.First())
            .ToList();
        var lists = await _repository.GetListsAsync(true);
        var byRemoteList = lists
            .Where(list => !string.IsNullOrWhiteSpace(list.TweekListId))
            .ToDictionary(list => list.TweekListId!, StringComparer.Ordinal);
        var localItems = await _repository.GetSyncItemsAsync(calendarId, true);
        var local = localItems
            .Where(item => !string.IsNullOrWhiteSpace(item.TweekTaskId))
            .ToDictionary(item => item.TweekTaskId!, StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var remote in allRemote)
        {
            try
            {
                // The id is recorded before the tombstone check, so tombstoned tasks never count
                // as missing.
                seen.Add(remote.Id);
                // Preserve an explicit local deletion until Tweek's outbox delete is
                // acknowledged or confirmed gone. Recreating the remote task here
                // would cause sync ping-pong and ambiguous deletion policy.
                if (await _repository.HasActiveTombstoneAsync(remote.Id))
                    continue;
                // A recurring task's own date stands for its start, as on the local side: an
                // occurrence's DtStart is the series start, which its local row does not keep.
                var fingerprint = Fingerprint(remote.Text, remote.Date, remote.Done, remote.Note, remote.ColorId,
                    remote.ListId, remote.Frequency, remote.Frequency > 0 ? remote.Date : null);
                if (local.TryGetValue(remote.Id, out var existing))
                {
                    var listId = existing.TodoListId is null
                        ? null
                        : lists.FirstOrDefault(x => x.Id == existing.TodoListId.Value)?.TweekListId;
                    var localFingerprint = Fingerprint(existing.Title, existing.AssignedDate,
                        existing.IsCompleted, existing.AdditionalInfo, existing.TweekColorId, listId,
                        existing.IsRecurring ? RecurrenceToFrequency(existing.RecurrenceType) : null,
                        existing.IsRecurring ? existing.AssignedDate : null);
                    // The stored RemoteFingerprint is the last agreed state. If the local
                    // fingerprint differs from it, a local edit is pending; if the remote
                    // fingerprint differs from it, Tweek changed.
                    bool remoteChanged = !string.Equals(fingerprint, existing.RemoteFingerprint, StringComparison.Ordinal);
                    // With a local edit pending, an Update is queued and the remote copy is not
                    // imported. If both sides changed, the old fingerprint is kept and the
                    // conflict note is recorded.
                    if (!string.Equals(localFingerprint, existing.RemoteFingerprint, StringComparison.Ordinal))
                    {
                        // Preserve the local edit, but keep the last known remote fallback.
                        await _repository.QueueOperationAsync(existing.Id, existing.TweekTaskId, "Update");
                        if (remoteChanged)
                            await _repository.SetSyncedAsync(existing.Id, existing.TweekTaskId, calendarId,
                                existing.RemoteFingerprint ?? string.Empty,
                                "Conflict detected; local version was kept.");
                        continue;
                    }
                }

                // Only undated remote tasks get a local list id; dated tasks are imported with
                // none.
                long? mappedListId = remote.Date is null && remote.ListId is not null && byRemoteList.TryGetValue(remote.ListId, out var list)
                    ? list.Id : null;
                await _repository.UpsertRemoteAsync(remote, mappedListId, fingerprint);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failure on one task marks the pull incomplete, which later blocks deletion
                // detection, while the remaining tasks still import.
                pullComplete = false;
                App.LogStartupCheckpoint($"Tweek task import skipped task id '{remote.Id}': {ex.GetType().Name}.");
            }
        }
        if (!pullComplete)
        {
            App.LogStartupCheckpoint("Tweek pull was incomplete; remote delete detection was skipped.");
            return;
        }

        // Only execute stale-delete detection inside the exact remote date window
        // that was queried for this pull. Records outside that window must never
        // be deleted merely because this range pull did not return them.
        var syncedListIds = lists
            .Where(list => !string.IsNullOrWhiteSpace(list.TweekListId))
            .Select(list => list.Id)
            .ToHashSet();
        // An item counts as missing when it is not deleted, was not returned, was last synced
        // before the cutoff or never synced, and lies within the queried date range or a
        // Tweek-linked list.
        var missing = local.Values.Where(item => !item.IsDeleted &&
            !seen.Contains(item.TweekTaskId!) &&
            // A task created or updated just before this pull may be committed
            // remotely but not yet visible to the paginated list response.
            // Keep the local copy for one normal sync window before treating
            // absence as a confirmed remote deletion.
            (item.LastSyncedAtUtc is null || item.LastSyncedAtUtc.Value < missingCutoffUtc) &&
            IsTaskInQueriedRemoteScope(item, range, item.TodoListId is not null && syncedListIds.Contains(item.TodoListId.Value)));
        foreach (var item in missing)
        {
            // Confirm the exact task ID before treating absence as a remote deletion.
            var confirmed = await _api.GetTaskAsync(apiKey, item.TweekTaskId!, cancellationToken);
            // Only a null lookup confirms the deletion; a task that still exists is reimported
            // with a fresh fingerprint.
            if (confirmed is null)
            {
                await _repository.ConfirmRemoteDeleteAsync(item.Id, item.TweekTaskId!);
                continue;
            }
            var listId = confirmed.Date is null && confirmed.ListId is not null && byRemoteList.TryGetValue(confirmed.ListId, out var confirmedList)
                ? (long?)confirmedList.Id : null;
            var fingerprint = Fingerprint(confirmed.Text, confirmed.Date, confirmed.Done, confirmed.Note,
                confirmed.ColorId, confirmed.ListId, confirmed.Frequency, confirmed.Frequency > 0 ? confirmed.Date : null);
            await _repository.UpsertRemoteAsync(confirmed, listId, fingerprint);
        }
    }

    /// <summary>
    /// Returns null when an undated item has no Tweek list, or when a new dated item falls outside
    /// the sync range.
    /// </summary>
    private async Task<TweekTaskWrite?> ToWriteAsync(TodoItem item, string calendarId, TweekSyncRange range)
    {
        string? listId = null;
        if (item.AssignedDate is null && item.TodoListId is not null)
        {
            var lists = await _repository.GetListsAsync(true);
            listId = lists.FirstOrDefault(x => x.Id == item.TodoListId.Value)?.TweekListId;
        }
        if (item.AssignedDate is null && string.IsNullOrWhiteSpace(listId)) return null;
        if (string.IsNullOrWhiteSpace(item.TweekTaskId) && item.AssignedDate is not null && !range.Contains(item.AssignedDate.Value)) return null;
        int? frequency = null;
        // A recurring dated item sends its mapped frequency. An occurrence with a base id sends 0.
        // The start date is sent only when frequency is above 0, since a null frequency compares
        // false.
        if (item.IsRecurring && item.AssignedDate is not null)
            frequency = RecurrenceToFrequency(item.RecurrenceType);
        else if (!string.IsNullOrWhiteSpace(item.TweekBaseTaskId))
            frequency = 0;
        return new TweekTaskWrite(calendarId, item.Title, item.IsCompleted, item.AssignedDate, listId, item.AdditionalInfo, item.TweekColorId, frequency,
            frequency > 0 ? item.AssignedDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null);
    }

    /// <summary>
    /// The fields are joined with newlines, text and note are trimmed, and dates are reduced to
    /// yyyy-MM-dd, so time-of-day changes do not alter the hash. For example, " Call " with nothing
    /// else set hashes "Call\n\n0\n\n\n\n\n" to 64 uppercase hex characters.
    /// </summary>
    public static string Fingerprint(string text, DateTime? date, bool done, string? note, string? color,
        string? listId, int? frequency = null, DateTime? dtStart = null)
    {
        var source = string.Join('\n', text.Trim(), date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "",
            done ? "1" : "0", note?.Trim() ?? "", color ?? "", listId ?? "", frequency?.ToString(CultureInfo.InvariantCulture) ?? "", dtStart?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "");
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(source)));
    }

    private async Task SyncSafelyAsync() => await TrySyncNowAsync(_lifetime.Token);

    private async Task RecordSyncErrorAsync(Exception ex)
    {
        // Only TweekApiException messages are kept; any other exception stores a generic message.
        _settings.Current.TweekLastSyncError = SafeError(ex);
        App.LogStartupCheckpoint("Tweek sync failed: " + ex.GetType().Name + ": " + _settings.Current.TweekLastSyncError);

        try { await _settings.SaveAsync(); } catch { /* Preserve and expose the original sync failure. */ }
        SyncStateChanged?.Invoke();
    }

    /// <summary>
    /// Unknown or null types map to null, which puts an empty frequency into the fingerprint and
    /// sends no frequency.
    /// </summary>
    private static int? RecurrenceToFrequency(string? recurrenceType) => recurrenceType switch
    {
        "Daily" => 1,
        "Weekly" => 2,
        "Monthly" => 3,
        "Weekdays" => 5,
        _ => null
    };

    /// <summary>
    /// A new undated task is in scope only if its list is linked to Tweek; a new dated task is in
    /// scope only inside the range.
    /// </summary>
    internal static bool IsNewTaskInSyncScope(TodoItem item, string? remoteListId, TweekSyncRange range) =>
        item.AssignedDate is null ? !string.IsNullOrWhiteSpace(remoteListId) : range.Contains(item.AssignedDate.Value);

    /// <summary>
    /// Uses the same scope as the pull's queries, so absence is only ever judged where the task
    /// could have been returned.
    /// </summary>
    internal static bool IsTaskInQueriedRemoteScope(TodoItem item, TweekSyncRange range, bool belongsToSyncedList) =>
        item.AssignedDate is null ? belongsToSyncedList : range.Contains(item.AssignedDate.Value);

    private static string SafeError(Exception ex) => ex is TweekApiException ? ex.Message : "Tweek sync could not be completed.";

    public void Dispose()
    {
        // Cancelling first ends pending delays before the timer and token source are disposed.
        _lifetime.Cancel();
        _timer.Dispose();
        _lifetime.Dispose();
        _syncGate.Dispose();
    }
}
