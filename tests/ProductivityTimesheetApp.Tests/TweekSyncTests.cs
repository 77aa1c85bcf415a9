/*
 * Runs the to-do view model, the repository and TweekSyncService against the Tweek service from
 * the StandInsCollection fixture. InitializeAsync sets the API key in the environment, turns the
 * integration on for a calendar id unique to each test instance, and builds the repository, sync
 * service and view model in the same chain as the program. DisposeAsync then disposes the sync
 * service, resets the settings and clears the key. Tests push and pull with SyncNowAsync, check
 * local rows through the repository and remote tasks through _remote, and use ExecuteAsync and
 * GetOutboxRetryAsync to rewind sync timestamps or read retry state in the SQLite file directly.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using ProductivityTimesheetApp.Data;
using ProductivityTimesheetApp.Infrastructure;
using ProductivityTimesheetApp.Models;
using ProductivityTimesheetApp.Services;
using ProductivityTimesheetApp.ViewModels;
using StandIns;

namespace ProductivityTimesheetApp.Tests;

/// <summary>
/// The to-dos and their Tweek sync against the stand-in; _remote plays another device.
/// </summary>
[Collection(StandInsCollection.Name)]
public sealed class TweekSyncTests : IAsyncLifetime
{
    private const string Key = StandInsFixture.TweekKey;
    private readonly string _path = TestEnvironment.NewDatabasePath();
    /// <summary>
    /// A new calendar id for each test instance keeps remote tasks from different tests apart on
    /// the shared service.
    /// </summary>
    private readonly string _calendar = "calendar-" + Guid.NewGuid().ToString("N");
    private readonly DateTime _today = DemoMode.Today;
    private readonly TweekApiClient _remote = new();
    private readonly AppSettingsService _settings = new();
    private TodoRepository _repository = null!;
    private TweekSyncService _sync = null!;
    private TodoViewModel _model = null!;

    public async Task InitializeAsync()
    {
        // The key is passed through this environment variable, set before the sync service is
        // built, and DisposeAsync clears it again.
        Environment.SetEnvironmentVariable("TIMESHEET_TWEEK_API_KEY", Key);
        _settings.Current.TweekIntegrationEnabled = true;
        _settings.Current.TweekCalendarId = _calendar;
        await new TimesheetRepository(_path).InitializeAsync();
        _repository = new TodoRepository(_path);
        _sync = new TweekSyncService(_repository, _settings);
        _model = new TodoViewModel(_repository, _settings, _sync);
        await _model.InitializeAsync();
    }

    public Task DisposeAsync()
    {
        // Disposing the sync service first, then resetting the settings and the key, leaves
        // nothing enabled for the next test in the collection.
        _sync.Dispose();
        TestEnvironment.WriteSettings(null);
        Environment.SetEnvironmentVariable("TIMESHEET_TWEEK_API_KEY", null);
        return Task.CompletedTask;
    }

    [Fact]
    public async Task ChangesTravelBothWays()
    {
        await _model.AddAsync("Send quote", _today);
        await _sync.SyncNowAsync();
        var local = Assert.Single(await _repository.GetDayAsync(_today));
        var remote = await _remote.GetTaskAsync(Key, local.TweekTaskId!, default);
        Assert.Equal("Send quote", remote?.Text);

        await _remote.UpdateTaskAsync(Key, remote!.Id, new TweekTaskWrite(_calendar, "Send final quote", true, _today, null, null, null, null, null), default);
        await _sync.SyncNowAsync();
        local = Assert.Single(await _repository.GetDayAsync(_today));
        // The pull copies both the new text and the done flag onto the local to-do.
        Assert.Equal(("Send final quote", true), (local.Title, local.IsCompleted));

        await _remote.DeleteTaskAsync(Key, remote.Id, default);
        // A task synced in the last two minutes is not yet taken as deleted.
        await ExecuteAsync("UPDATE TodoItems SET LastSyncedAtUtc='2000-01-01T00:00:00.0000000Z'");
        await _sync.SyncNowAsync();
        Assert.Empty(await _repository.GetDayAsync(_today));
    }

    [Fact]
    public async Task TheSyncButtonFollowsTheSettingsAtTheReloadAfterASave()
    {
        var raised = new List<string?>();
        _model.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        await _model.LoadAsync();
        // A reload alone raises the change notification for IsTweekConfigured, so the sync button
        // can follow the current settings.
        Assert.Contains(nameof(TodoViewModel.IsTweekConfigured), raised);
    }

    [Fact]
    public async Task AFailedWriteWaitsAndIsThenRetried()
    {
        var item = new TodoItem { Title = "Renew insurance", AssignedDate = _today };
        await _repository.SaveAsync(item);
        // Only the first write fails, so the one Create pushed by this sync fails and a later
        // retry can succeed.
        TweekStandIn.FailNextWrites(1);
        await _sync.SyncNowAsync();

        Assert.Null((await _repository.GetByIdAsync(item.Id))?.TweekTaskId);
        Assert.Empty(await _repository.GetReadyOutboxAsync());
        var (retries, nextAttempt) = await GetOutboxRetryAsync();
        Assert.Equal(1, retries);
        // After one failure the retry count is 1 and the next attempt is set 1.5 to 2 minutes
        // ahead, which is why the ready list above is empty.
        Assert.InRange(nextAttempt, DateTime.UtcNow.AddMinutes(1.5), DateTime.UtcNow.AddMinutes(2));

        // Rewinding NextAttemptAtUtc makes the entry ready at once, so the next sync retries it
        // without waiting.
        await ExecuteAsync("UPDATE TodoSyncOutbox SET NextAttemptAtUtc='2000-01-01T00:00:00.0000000Z'");
        await _sync.SyncNowAsync();
        Assert.NotNull((await _repository.GetByIdAsync(item.Id))?.TweekTaskId);
        Assert.Equal(0, await _repository.GetPendingOutboxCountAsync());
    }

    [Fact]
    public async Task ARecurrenceSetBeforeTheFirstSyncBecomesATweekSeries()
    {
        await _model.AddAsync("Team review", _today);
        var item = _model.Days.Single(day => day.IsToday).Items.Single();
        await _model.SetRecurrenceAsync(item, "Weekly");
        await _sync.SyncNowAsync();
        // The first sync turns the local recurrence into a Tweek series.
        Assert.Equal("Tweek", (await _repository.GetByIdAsync(item.Id))?.RecurrenceAuthority);

        await _sync.SyncNowAsync();
        var next = Assert.Single(await _repository.GetDayAsync(_today.AddDays(7)));
        // The second sync pulls the series occurrence 7 days on, marked as a Tweek occurrence
        // rather than a local copy.
        Assert.Equal(("Team review", true), (next.Title, next.IsTweekOccurrence));
    }

    [Fact]
    public async Task ARefusedRecurrenceStaysLocal()
    {
        // The service refuses recurrence on this calendar, so pushing the monthly series fails.
        TweekStandIn.RefuseRecurrence(_calendar);
        await _model.AddAsync("Pay rent", _today);
        var item = _model.Days.Single(day => day.IsToday).Items.Single();
        await _model.SetRecurrenceAsync(item, "Monthly");
        await _sync.SyncNowAsync();

        var saved = await _repository.GetByIdAsync(item.Id);
        Assert.Equal(("Local", null), (saved?.RecurrenceAuthority, saved?.TweekTaskId));
        Assert.Contains("recurrence", saved?.LastSyncError);
        // The to-do keeps its local recurrence and no Tweek id, its error text mentions
        // recurrence, and nothing is left in the outbox to retry.
        Assert.Equal(0, await _repository.GetPendingOutboxCountAsync());
    }

    [Fact]
    public async Task PulledOccurrencesDoNotCountAsLocalEdits()
    {
        await _remote.CreateTaskAsync(Key, new TweekTaskWrite(_calendar, "Gym", false, _today, null, null, null, 2,
            _today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)), default);
        await _sync.SyncNowAsync();
        Assert.Single(await _repository.GetDayAsync(_today.AddDays(7)));

        // Pulling the same range again must not queue any outbox entry for the occurrences it
        // updates.
        await _sync.PullRemoteAsync(Key, _calendar, TweekSyncRangeService.Resolve(_settings.Current, _today), default);

        Assert.Equal(0, await _repository.GetPendingOutboxCountAsync());
    }

    [Fact]
    public async Task ADeletedSeriesIsGoneOnBothSidesAfterOneSync()
    {
        var series = await _remote.CreateTaskAsync(Key, new TweekTaskWrite(_calendar, "Gym", false, _today, null, null, null, 2,
            _today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)), default);
        await _model.SyncWithTweekAsync();
        await _model.DeleteSeriesAsync(_model.Days.Single(day => day.IsToday).Items.Single());
        await _sync.SyncNowAsync();

        // One sync after DeleteSeriesAsync empties the local sync items for the calendar and
        // removes the series task remotely.
        Assert.Empty(await _repository.GetSyncItemsAsync(_calendar, false));
        Assert.Null(await _remote.GetTaskAsync(Key, series.Id, default));
    }

    private async Task ExecuteAsync(string sql)
    {
        await using var connection = new SqliteConnection($"Data Source={_path}");
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync();
    }

    private async Task<(int Retries, DateTime NextAttemptUtc)> GetOutboxRetryAsync()
    {
        await using var connection = new SqliteConnection($"Data Source={_path}");
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT RetryCount, NextAttemptAtUtc FROM TodoSyncOutbox";
        await using var reader = await command.ExecuteReaderAsync();
        await reader.ReadAsync();
        // RoundtripKind keeps the kind stored in the text, and ToUniversalTime makes the result
        // UTC, so it can be compared with DateTime.UtcNow in the range check.
        return (reader.GetInt32(0), DateTime.Parse(reader.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime());
    }
}
