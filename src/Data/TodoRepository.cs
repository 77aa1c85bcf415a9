using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using ProductivityTimesheetApp.Models;

namespace ProductivityTimesheetApp.Data;

/// <summary>
/// The schema check is remembered per instance, so two instances on the same file each run it once.
/// That is harmless because every CREATE uses IF NOT EXISTS, every ALTER is guarded by a column
/// check, and the list migration is guarded by a marker row.
/// </summary>
public sealed class TodoRepository
{
    private readonly string _databasePath;
    /// <summary>
    /// Built once in the constructor; every method opens a fresh SqliteConnection from it and
    /// disposes it before returning.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// The column order here must match the ordinals ReadItem reads (0 = Id … 28 = IsTweekVirtual);
    /// the queries that spell the list out inline use the same order.
    /// </summary>
    private const string SelectColumns = "SELECT Id, Title, AssignedDate, IsCompleted, Category, SortOrder, ScheduledDate, ScheduledTime, ScheduledTitle, CreatedAtUtc, UpdatedAtUtc, AdditionalInfo, RecurrenceType, RecurrenceSeriesId, ListKey, TodoListId, TweekTaskId, TweekCalendarId, TweekColorId, LastSyncedAtUtc, RemoteFingerprint, SyncState, LastSyncError, IsDeleted, DeletedAtUtc, RecurrenceAuthority, TweekBaseTaskId, IsTweekOccurrence, IsTweekVirtual FROM TodoItems";
    /// <summary>
    /// Set only after the whole schema step succeeds. A failed initialization leaves it false, so
    /// the next call retries from the start.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Admits one initializer at a time; the flag is checked again inside so callers that waited
    /// behind the first run return without repeating it.
    /// </summary>
    private readonly SemaphoreSlim _initializeGate = new(1, 1);

    public TodoRepository(string databasePath)
    {
        _databasePath = databasePath;
        // SQLite creates a missing database file but not missing folders, so the folder has to
        // exist before the first OpenAsync.
        Directory.CreateDirectory(Path.GetDirectoryName(databasePath)!);
        // Only DataSource is set, so the default open mode applies and the first open creates the
        // file.
        _connectionString = new SqliteConnectionStringBuilder { DataSource = databasePath }.ToString();
    }

    /// <summary>
    /// Brings any older or empty database up to the current schema in a fixed order: base tables,
    /// missing item columns, the list migration, then the indexes that need the new columns.
    /// </summary>
    public async Task InitializeAsync()
    {
        // Fast path without taking the semaphore once setup has finished.
        if (_initialized)
        {
            return;
        }
        await _initializeGate.WaitAsync();
        try
        {
            // Another caller may have finished initialization while this one waited on the gate.
            if (_initialized)
            {
                return;
            }
            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();
            var todoListsAlreadyExisted = await TableExistsAsync(connection, "TodoLists");
            await using var command = connection.CreateCommand();
            command.CommandText = @"CREATE TABLE IF NOT EXISTS TodoItems (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Title TEXT NOT NULL,
    AssignedDate TEXT NULL,
    IsCompleted INTEGER NOT NULL DEFAULT 0,
    Category TEXT NULL,
    SortOrder INTEGER NOT NULL DEFAULT 0,
    ScheduledDate TEXT NULL,
    ScheduledTime TEXT NULL,
    ScheduledTitle TEXT NULL,
    CreatedAtUtc TEXT NOT NULL,
    UpdatedAtUtc TEXT NOT NULL,
    AdditionalInfo TEXT NULL,
    RecurrenceType TEXT NOT NULL DEFAULT 'Never',
    RecurrenceSeriesId TEXT NULL,
    ListKey TEXT NULL
);
CREATE TABLE IF NOT EXISTS TodoLists (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL,
    SortOrder INTEGER NOT NULL DEFAULT 0,
    TweekListId TEXT NULL,
    IsArchived INTEGER NOT NULL DEFAULT 0,
    CreatedAtUtc TEXT NOT NULL,
    UpdatedAtUtc TEXT NOT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS UX_TodoLists_TweekListId ON TodoLists (TweekListId) WHERE TweekListId IS NOT NULL;
CREATE TABLE IF NOT EXISTS TodoSyncOutbox (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    EntityType TEXT NOT NULL,
    EntityId TEXT NOT NULL,
    TweekTaskId TEXT NULL,
    Operation TEXT NOT NULL,
    Payload TEXT NULL,
    CreatedAtUtc TEXT NOT NULL,
    NextAttemptAtUtc TEXT NULL,
    RetryCount INTEGER NOT NULL DEFAULT 0,
    LastError TEXT NULL
);
CREATE TABLE IF NOT EXISTS TodoSyncTombstones (
    TweekTaskId TEXT PRIMARY KEY,
    DeletedLocallyAtUtc TEXT NOT NULL,
    RemoteDeleteConfirmedAtUtc TEXT NULL,
    ExpiresAtUtc TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS TodoMigrations (
    Name TEXT PRIMARY KEY,
    CompletedAtUtc TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS IX_TodoItems_AssignedDate ON TodoItems (AssignedDate, SortOrder);";
            await command.ExecuteNonQueryAsync();
            await using var columns = connection.CreateCommand();
            // In table_info output, column 1 holds the column name; the set is case-insensitive
            // because SQLite column names are.
            columns.CommandText = "PRAGMA table_info(TodoItems)";
            var existingColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            await using (var reader = await columns.ExecuteReaderAsync()) while (await reader.ReadAsync()) existingColumns.Add(reader.GetString(1));
            // Each missing column is added separately. SQLite accepts a NOT NULL column in ADD
            // COLUMN only when it has a non-null default, which is why RecurrenceType carries
            // DEFAULT 'Never'.
            if (!existingColumns.Contains("AdditionalInfo")) { await using var migration = connection.CreateCommand(); migration.CommandText = "ALTER TABLE TodoItems ADD COLUMN AdditionalInfo TEXT NULL"; await migration.ExecuteNonQueryAsync(); }
            if (!existingColumns.Contains("RecurrenceType")) { await using var migration = connection.CreateCommand(); migration.CommandText = "ALTER TABLE TodoItems ADD COLUMN RecurrenceType TEXT NOT NULL DEFAULT 'Never'"; await migration.ExecuteNonQueryAsync(); }
            if (!existingColumns.Contains("RecurrenceSeriesId")) { await using var migration = connection.CreateCommand(); migration.CommandText = "ALTER TABLE TodoItems ADD COLUMN RecurrenceSeriesId TEXT NULL"; await migration.ExecuteNonQueryAsync(); }
            if (!existingColumns.Contains("ListKey")) { await using var migration = connection.CreateCommand(); migration.CommandText = "ALTER TABLE TodoItems ADD COLUMN ListKey TEXT NULL"; await migration.ExecuteNonQueryAsync(); }
            // Same guarded ADD COLUMN for the sync-era columns. The NOT NULL ones carry defaults
            // (0 or 'Local') so existing rows get a value when the column appears.
            foreach (var (name, type) in new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){["TodoListId"]="INTEGER NULL",["TweekTaskId"]="TEXT NULL",["TweekCalendarId"]="TEXT NULL",["TweekColorId"]="TEXT NULL",["LastSyncedAtUtc"]="TEXT NULL",["RemoteFingerprint"]="TEXT NULL",["SyncState"]="TEXT NULL",["LastSyncError"]="TEXT NULL",["IsDeleted"]="INTEGER NOT NULL DEFAULT 0",["DeletedAtUtc"]="TEXT NULL",["RecurrenceAuthority"]="TEXT NOT NULL DEFAULT 'Local'",["TweekBaseTaskId"]="TEXT NULL",["IsTweekOccurrence"]="INTEGER NOT NULL DEFAULT 0",["IsTweekVirtual"]="INTEGER NOT NULL DEFAULT 0"}) if (!existingColumns.Contains(name)) { await using var migration = connection.CreateCommand(); migration.CommandText = $"ALTER TABLE TodoItems ADD COLUMN {name} {type}"; await migration.ExecuteNonQueryAsync(); }
            await MigrateLegacyListsAsync(connection, todoListsAlreadyExisted);
            await using var createIndexes = connection.CreateCommand();
            createIndexes.CommandText = @"CREATE INDEX IF NOT EXISTS IX_TodoItems_TodoListId ON TodoItems (TodoListId, SortOrder);
CREATE UNIQUE INDEX IF NOT EXISTS UX_TodoItems_TweekTask ON TodoItems (TweekCalendarId, TweekTaskId) WHERE TweekTaskId IS NOT NULL;
CREATE UNIQUE INDEX IF NOT EXISTS UX_TodoItems_TweekTaskFull ON TodoItems (TweekCalendarId, TweekTaskId);";
            await createIndexes.ExecuteNonQueryAsync();
            _initialized = true;
        }
        finally
        {
            // Released in finally so a failed initialization does not leave later callers blocked
            // on the gate.
            _initializeGate.Release();
        }
    }
    /// <summary>
    /// Counts sqlite_master rows of type 'table' with the given name; any count above zero means
    /// the table exists.
    /// </summary>
    private static async Task<bool> TableExistsAsync(SqliteConnection connection, string tableName)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(1) FROM sqlite_master WHERE type='table' AND name=@name";
        command.Parameters.AddWithValue("@name", tableName);
        return Convert.ToInt64(await command.ExecuteScalarAsync(), CultureInfo.InvariantCulture) > 0;
    }
    private static async Task MigrateLegacyListsAsync(SqliteConnection connection, bool todoListsAlreadyExisted)
    {
        await using var transaction = await connection.BeginTransactionAsync();
        try
        {
            var now = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            // The 'DynamicTodoListsV1' marker makes this a no-op on every later start; the empty
            // transaction is committed and the method returns.
            await using var check = connection.CreateCommand(); check.Transaction=(SqliteTransaction)transaction; check.CommandText="SELECT COUNT(1) FROM TodoMigrations WHERE Name='DynamicTodoListsV1'"; if(Convert.ToInt64(await check.ExecuteScalarAsync(),CultureInfo.InvariantCulture)>0) { await transaction.CommitAsync(); return; }
            if (!todoListsAlreadyExisted)
            {
                // Creates "Project 1".."Project 3" at SortOrder 0..2 and maps the matching items,
                // e.g. i = 2 gives key "Project2", name "Project 2" and order 1.
                for (var i=1;i<=3;i++) {
                    var key=$"Project{i}";
                    // The NOT EXISTS guard skips the insert when a local list (TweekListId NULL)
                    // already holds that SortOrder.
                    await using (var cmd=connection.CreateCommand()){ cmd.Transaction=(SqliteTransaction)transaction; cmd.CommandText="INSERT INTO TodoLists (Name, SortOrder, IsArchived, CreatedAtUtc, UpdatedAtUtc) SELECT @name,@order,0,@now,@now WHERE NOT EXISTS (SELECT 1 FROM TodoLists WHERE SortOrder=@order AND TweekListId IS NULL)"; cmd.Parameters.AddWithValue("@name",$"Project {i}"); cmd.Parameters.AddWithValue("@order",i-1); cmd.Parameters.AddWithValue("@now",now); await cmd.ExecuteNonQueryAsync(); }
                    // The first list also takes items whose ListKey is NULL, because the old
                    // default bucket was Project1. Only rows that are undated and not yet mapped
                    // are touched.
                    await using var map=connection.CreateCommand(); map.Transaction=(SqliteTransaction)transaction; map.CommandText=i==1
                        ? "UPDATE TodoItems SET TodoListId=(SELECT Id FROM TodoLists WHERE SortOrder=0 AND TweekListId IS NULL LIMIT 1) WHERE AssignedDate IS NULL AND TodoListId IS NULL AND (ListKey IS NULL OR ListKey='Project1')"
                        : "UPDATE TodoItems SET TodoListId=(SELECT Id FROM TodoLists WHERE SortOrder=@order AND TweekListId IS NULL LIMIT 1) WHERE AssignedDate IS NULL AND TodoListId IS NULL AND ListKey=@key";
                    map.Parameters.AddWithValue("@order",i-1); map.Parameters.AddWithValue("@key",key); await map.ExecuteNonQueryAsync();
                }
                // Any undated item still without a list (for example, one whose ListKey is some
                // other value) stops the migration. The throw reaches the catch, which rolls back
                // everything above.
                await using var leftover=connection.CreateCommand(); leftover.Transaction=(SqliteTransaction)transaction; leftover.CommandText="SELECT COUNT(1) FROM TodoItems WHERE AssignedDate IS NULL AND TodoListId IS NULL"; if(Convert.ToInt64(await leftover.ExecuteScalarAsync(),CultureInfo.InvariantCulture)!=0) throw new InvalidDataException("The To-Do list migration could not map every undated task.");
            }
            // Written in the same transaction as the mapping, so the marker exists only if the
            // mapping committed.
            await using var mark=connection.CreateCommand(); mark.Transaction=(SqliteTransaction)transaction; mark.CommandText="INSERT INTO TodoMigrations (Name,CompletedAtUtc) VALUES ('DynamicTodoListsV1',@now)"; mark.Parameters.AddWithValue("@now",now); await mark.ExecuteNonQueryAsync();
            await transaction.CommitAsync();
        }
        catch { await transaction.RollbackAsync(); throw; }
    }
    
    /// <summary>
    /// Returns every undated item plus the dated items from the given day through six days later.
    /// It is not checked that the argument is really a Monday.
    /// </summary>
    public async Task<IReadOnlyList<TodoItem>> GetWeekAsync(DateTime monday)
    {
        await InitializeAsync();
        var items = new List<TodoItem>();
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        // Dates are stored as yyyy-MM-dd text, so the range test compares strings, which sorts the
        // same as the dates. NULL AssignedDate sorts first in SQLite, so undated items lead the
        // result. Soft-deleted rows are skipped.
        command.CommandText = "SELECT Id, Title, AssignedDate, IsCompleted, Category, SortOrder, ScheduledDate, ScheduledTime, ScheduledTitle, CreatedAtUtc, UpdatedAtUtc, AdditionalInfo, RecurrenceType, RecurrenceSeriesId, ListKey, TodoListId, TweekTaskId, TweekCalendarId, TweekColorId, LastSyncedAtUtc, RemoteFingerprint, SyncState, LastSyncError, IsDeleted, DeletedAtUtc, RecurrenceAuthority, TweekBaseTaskId, IsTweekOccurrence, IsTweekVirtual FROM TodoItems WHERE IsDeleted=0 AND (AssignedDate IS NULL OR (AssignedDate >= @start AND AssignedDate <= @end)) ORDER BY AssignedDate, SortOrder, Id";
        // Only the date part is formatted, so a time of day on the argument does not shift the
        // range.
        command.Parameters.AddWithValue("@start", monday.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("@end", monday.AddDays(6).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync()) items.Add(ReadItem(reader));
        return items;
    }

    /// <summary>
    /// Non-deleted items assigned to exactly that day, in their stored SortOrder and then Id.
    /// </summary>
    public async Task<IReadOnlyList<TodoItem>> GetDayAsync(DateTime date)
    {
        await InitializeAsync();
        var items = new List<TodoItem>();
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT Id, Title, AssignedDate, IsCompleted, Category, SortOrder, ScheduledDate, ScheduledTime, ScheduledTitle, CreatedAtUtc, UpdatedAtUtc, AdditionalInfo, RecurrenceType, RecurrenceSeriesId, ListKey, TodoListId, TweekTaskId, TweekCalendarId, TweekColorId, LastSyncedAtUtc, RemoteFingerprint, SyncState, LastSyncError, IsDeleted, DeletedAtUtc, RecurrenceAuthority, TweekBaseTaskId, IsTweekOccurrence, IsTweekVirtual FROM TodoItems WHERE IsDeleted=0 AND AssignedDate=@date ORDER BY SortOrder, Id";
        command.Parameters.AddWithValue("@date", date.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync()) items.Add(ReadItem(reader));
        return items;
    }

    private static TodoItem ReadItem(SqliteDataReader reader)
    {
        // Nullable text columns become null. A NULL RecurrenceType reads as "Never", a NULL
        // RecurrenceAuthority as "Local", and the integer flags read NULL as false. Timestamps
        // parse with RoundtripKind so the stored "O" form keeps its UTC kind.
        var item = new TodoItem { Id = reader.GetInt64(0), Title = reader.GetString(1), AssignedDate = reader.IsDBNull(2) ? null : DateTime.ParseExact(reader.GetString(2), "yyyy-MM-dd", CultureInfo.InvariantCulture), IsCompleted = reader.GetInt64(3) != 0, Category = reader.IsDBNull(4) ? null : reader.GetString(4), SortOrder = reader.GetInt32(5), ScheduledDate = reader.IsDBNull(6) ? null : DateTime.ParseExact(reader.GetString(6), "yyyy-MM-dd", CultureInfo.InvariantCulture), ScheduledTime = reader.IsDBNull(7) ? null : TimeSpan.Parse(reader.GetString(7), CultureInfo.InvariantCulture), ScheduledTitle = reader.IsDBNull(8) ? null : reader.GetString(8), CreatedAtUtc = DateTime.Parse(reader.GetString(9), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind), UpdatedAtUtc = DateTime.Parse(reader.GetString(10), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind), AdditionalInfo = reader.IsDBNull(11) ? null : reader.GetString(11), RecurrenceType = reader.IsDBNull(12) ? "Never" : reader.GetString(12), RecurrenceSeriesId = reader.IsDBNull(13) ? null : reader.GetString(13), ListKey = reader.IsDBNull(14) ? null : reader.GetString(14), TodoListId = reader.IsDBNull(15) ? null : reader.GetInt64(15), TweekTaskId = reader.IsDBNull(16) ? null : reader.GetString(16), TweekCalendarId = reader.IsDBNull(17) ? null : reader.GetString(17), TweekColorId = reader.IsDBNull(18) ? null : reader.GetString(18), LastSyncedAtUtc = reader.IsDBNull(19) ? null : DateTime.Parse(reader.GetString(19), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind), RemoteFingerprint = reader.IsDBNull(20) ? null : reader.GetString(20), SyncState = reader.IsDBNull(21) ? null : reader.GetString(21), LastSyncError = reader.IsDBNull(22) ? null : reader.GetString(22), IsDeleted = !reader.IsDBNull(23) && reader.GetInt64(23) != 0, DeletedAtUtc = reader.IsDBNull(24) ? null : DateTime.Parse(reader.GetString(24), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind), RecurrenceAuthority = reader.IsDBNull(25) ? "Local" : reader.GetString(25), TweekBaseTaskId = reader.IsDBNull(26) ? null : reader.GetString(26), IsTweekOccurrence = !reader.IsDBNull(27) && reader.GetInt64(27) != 0, IsTweekVirtual = !reader.IsDBNull(28) && reader.GetInt64(28) != 0 };
        // Rows the list migration mapped keep their old ListKey; the key follows TodoListId.
        NormalizePlacement(item);
        return item;
    }

    /// <summary>
    /// Inserts when Id is 0 and writes the new row id back to the item; otherwise updates the row
    /// with that Id. An unknown Id updates nothing and raises no error.
    /// </summary>
    public async Task SaveAsync(TodoItem item)
    {
        await InitializeAsync();
        NormalizePlacement(item);
        item.UpdatedAtUtc = DateTime.UtcNow;
        // A CreatedAtUtc still at default takes the same instant as UpdatedAtUtc. On update the
        // stored CreatedAtUtc is not rewritten.
        if (item.CreatedAtUtc == default) item.CreatedAtUtc = item.UpdatedAtUtc;
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = item.Id == 0
            ? "INSERT INTO TodoItems (Title, AssignedDate, IsCompleted, Category, SortOrder, ScheduledDate, ScheduledTime, ScheduledTitle, CreatedAtUtc, UpdatedAtUtc, AdditionalInfo, RecurrenceType, RecurrenceSeriesId, ListKey, TodoListId, TweekColorId, RecurrenceAuthority, TweekBaseTaskId, IsTweekOccurrence, IsTweekVirtual) VALUES (@title,@date,@completed,@category,@order,@scheduledDate,@scheduledTime,@scheduledTitle,@created,@updated,@info,@recurrenceType,@seriesId,@listKey,@todoListId,@tweekColorId,@authority,@baseTask,@occurrence,@virtual); SELECT last_insert_rowid();"
            : "UPDATE TodoItems SET Title=@title, AssignedDate=@date, IsCompleted=@completed, Category=@category, SortOrder=@order, ScheduledDate=@scheduledDate, ScheduledTime=@scheduledTime, ScheduledTitle=@scheduledTitle, AdditionalInfo=@info, RecurrenceType=@recurrenceType, RecurrenceSeriesId=@seriesId, ListKey=@listKey, TodoListId=@todoListId, TweekColorId=@tweekColorId, RecurrenceAuthority=@authority,TweekBaseTaskId=@baseTask,IsTweekOccurrence=@occurrence,IsTweekVirtual=@virtual,UpdatedAtUtc=@updated WHERE Id=@id;";
        command.Parameters.AddWithValue("@title", item.Title);
        command.Parameters.AddWithValue("@date", (object?)item.AssignedDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? DBNull.Value);
        command.Parameters.AddWithValue("@completed", item.IsCompleted ? 1 : 0);
        command.Parameters.AddWithValue("@category", (object?)item.Category ?? DBNull.Value);
        command.Parameters.AddWithValue("@order", item.SortOrder);
        command.Parameters.AddWithValue("@scheduledDate", (object?)item.ScheduledDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? DBNull.Value);
        // The "c" format gives hh:mm:ss (9:30 becomes "09:30:00"). The scheduled-slot queries
        // compare against this exact text.
        command.Parameters.AddWithValue("@scheduledTime", (object?)item.ScheduledTime?.ToString("c", CultureInfo.InvariantCulture) ?? DBNull.Value);
        command.Parameters.AddWithValue("@scheduledTitle", (object?)item.ScheduledTitle ?? DBNull.Value);
        command.Parameters.AddWithValue("@info", (object?)item.AdditionalInfo ?? DBNull.Value);
        command.Parameters.AddWithValue("@recurrenceType", item.RecurrenceType);
        command.Parameters.AddWithValue("@seriesId", (object?)item.RecurrenceSeriesId ?? DBNull.Value);
        command.Parameters.AddWithValue("@listKey", (object?)item.ListKey ?? DBNull.Value);
        command.Parameters.AddWithValue("@todoListId", item.TodoListId is null ? DBNull.Value : item.TodoListId.Value);
        command.Parameters.AddWithValue("@tweekColorId", (object?)item.TweekColorId ?? DBNull.Value);
        command.Parameters.AddWithValue("@authority", item.RecurrenceAuthority); command.Parameters.AddWithValue("@baseTask", (object?)item.TweekBaseTaskId ?? DBNull.Value); command.Parameters.AddWithValue("@occurrence", item.IsTweekOccurrence ? 1 : 0); command.Parameters.AddWithValue("@virtual", item.IsTweekVirtual ? 1 : 0);
        command.Parameters.AddWithValue("@created", item.CreatedAtUtc.ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("@updated", item.UpdatedAtUtc.ToString("O", CultureInfo.InvariantCulture));
        // SQLite returns last_insert_rowid() as Int64, which the cast unboxes into the new Id.
        if (item.Id == 0) item.Id = (long)(await command.ExecuteScalarAsync() ?? 0L);
        else { command.Parameters.AddWithValue("@id", item.Id); await command.ExecuteNonQueryAsync(); }
    }

    /// <summary>
    /// Writes the item back under its existing Id. INSERT OR REPLACE deletes any row with that Id
    /// first, so the columns not listed here (sync fields, IsDeleted, recurrence authority) fall
    /// back to their defaults.
    /// </summary>
    public async Task RestoreAsync(TodoItem item)
    {
        await InitializeAsync();
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        // No NormalizePlacement and no timestamp refresh here, so the row gets back exactly the
        // placement and times the item carries.
        command.CommandText = @"INSERT OR REPLACE INTO TodoItems
(Id, Title, AssignedDate, IsCompleted, Category, SortOrder, ScheduledDate, ScheduledTime,
 ScheduledTitle, CreatedAtUtc, UpdatedAtUtc, AdditionalInfo, RecurrenceType, RecurrenceSeriesId, ListKey, TodoListId)
VALUES
(@id,@title,@date,@completed,@category,@order,@scheduledDate,@scheduledTime,
 @scheduledTitle,@created,@updated,@info,@recurrenceType,@seriesId,@listKey,@todoListId)";
        AddItemParameters(command, item, true);
        await command.ExecuteNonQueryAsync();
    }

    private static void AddItemParameters(SqliteCommand command, TodoItem item, bool includeId)
    {
        if (includeId) command.Parameters.AddWithValue("@id", item.Id);
        command.Parameters.AddWithValue("@title", item.Title);
        command.Parameters.AddWithValue("@date", (object?)item.AssignedDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? DBNull.Value);
        command.Parameters.AddWithValue("@completed", item.IsCompleted ? 1 : 0);
        command.Parameters.AddWithValue("@category", (object?)item.Category ?? DBNull.Value);
        command.Parameters.AddWithValue("@order", item.SortOrder);
        command.Parameters.AddWithValue("@scheduledDate", (object?)item.ScheduledDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? DBNull.Value);
        command.Parameters.AddWithValue("@scheduledTime", (object?)item.ScheduledTime?.ToString("c", CultureInfo.InvariantCulture) ?? DBNull.Value);
        command.Parameters.AddWithValue("@scheduledTitle", (object?)item.ScheduledTitle ?? DBNull.Value);
        command.Parameters.AddWithValue("@created", item.CreatedAtUtc.ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("@updated", item.UpdatedAtUtc.ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("@info", (object?)item.AdditionalInfo ?? DBNull.Value);
        command.Parameters.AddWithValue("@recurrenceType", item.RecurrenceType);
        command.Parameters.AddWithValue("@seriesId", (object?)item.RecurrenceSeriesId ?? DBNull.Value);
        command.Parameters.AddWithValue("@listKey", (object?)item.ListKey ?? DBNull.Value);
        command.Parameters.AddWithValue("@todoListId", item.TodoListId is null ? DBNull.Value : item.TodoListId.Value);
    }

    /// <summary>
    /// Keeps the item's current list key when the target is undated; a dated target clears the key.
    /// </summary>
    public Task MoveToIndexAsync(TodoItem item, DateTime? targetDate, int targetIndex)
        => MoveCoreAsync(item, targetDate?.Date, targetDate is null ? item.ListKey : null, targetIndex);

    /// <summary>
    /// Same as the overload above, but an undated target goes to the given list key.
    /// </summary>
    public Task MoveToIndexAsync(TodoItem item, DateTime? targetDate, string targetListKey, int targetIndex)
        => MoveCoreAsync(item, targetDate?.Date, targetDate is null ? targetListKey : null, targetIndex);

    /// <summary>
    /// The item's place in its day or list, counted as MoveToIndexAsync counts it.
    /// </summary>
    public async Task<int> GetIndexAsync(TodoItem item)
    {
        await InitializeAsync();
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        // The transaction is only read through and is never committed; disposing it rolls back
        // nothing.
        await using var transaction = await connection.BeginTransactionAsync();
        var date = item.AssignedDate?.Date;
        // Passing 0 as the excluded id keeps the item itself in its group, so its position here is
        // the slot MoveToIndexAsync would reinsert it at, after removing it, to leave it in place.
        var items = await GetItemsForGroupAsync(connection, transaction, date, date is null ? NormalizeListKey(item.ListKey) : null, 0);
        // Returns -1 when the item is not in that stored group, for example when it is
        // soft-deleted or its stored placement differs from the in-memory one.
        return items.FindIndex(candidate => candidate.Id == item.Id);
    }

    /// <summary>
    /// True when any row of the series, deleted or not, is assigned to that day, so a soft-deleted
    /// instance still counts as existing.
    /// </summary>
    public async Task<bool> RecurrenceInstanceExistsAsync(string seriesId, DateTime date)
    {
        await InitializeAsync();
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(1) FROM TodoItems WHERE RecurrenceSeriesId=@series AND AssignedDate=@date";
        command.Parameters.AddWithValue("@series", seriesId);
        command.Parameters.AddWithValue("@date", date.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        return Convert.ToInt64(await command.ExecuteScalarAsync()) > 0;
    }

    /// <summary>
    /// Appends the item at the end of the target group.
    /// </summary>
    public Task MoveAsync(TodoItem item, DateTime? targetDate)
        => MoveAsync(item, targetDate, null, false);

    /// <summary>
    /// Appends the item to the end of the given undated list, or of the target day when a date is
    /// given.
    /// </summary>
    public Task MoveAsync(TodoItem item, DateTime? targetDate, string? targetListKey)
        => MoveAsync(item, targetDate, targetListKey, null, false);

    /// <summary>
    /// Places the item just before or after the item with targetItemId in the target group. The
    /// two-argument MoveAsync also lands here, with no target id, so it appends. An undated target
    /// keeps the item's current list key.
    /// </summary>
    public Task MoveAsync(TodoItem item, DateTime? targetDate, long? targetItemId, bool insertAfter)
        => MoveAsync(item, targetDate, targetDate is null ? item.ListKey : null, targetItemId, insertAfter);

    /// <summary>
    /// Removes the item from its old group, inserts it in the new one, and renumbers both groups
    /// from 0 in one transaction. The passed item and the re-read group items are updated in memory
    /// to match.
    /// </summary>
    public async Task MoveAsync(TodoItem item, DateTime? targetDate, string? targetListKey, long? targetItemId, bool insertAfter)
    {
        await InitializeAsync();
        targetDate = targetDate?.Date;
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();
        // A dated target has no list key, and an undated target key goes through NormalizeListKey,
        // so a null or unknown key means Project1.
        targetListKey = targetDate is null ? NormalizeListKey(targetListKey) : null;
        // The source group is read from the item as passed, not from the database.
        var sourceDate = item.AssignedDate?.Date; var sourceListKey = sourceDate is null ? NormalizeListKey(item.ListKey) : null;
        // The moving item is excluded so it is not counted twice when it stays in the same group.
        var targetItems = await GetItemsForGroupAsync(connection, transaction, targetDate, targetListKey, item.Id);
        var targetIndex = targetItems.Count;
        // If the target id is not in the group (including the moving item's own id, which was
        // excluded), the index stays at Count and the item is appended.
        if (targetItemId is not null)
        {
            var targetPosition = targetItems.FindIndex(candidate => candidate.Id == targetItemId.Value);
            // With [A,B,C] and target B, insertAfter gives index 2 and the order [A,B,X,C];
            // without insertAfter it gives index 1 and [A,X,B,C].
            if (targetPosition >= 0) targetIndex = targetPosition + (insertAfter ? 1 : 0);
        }
        // Set before SaveOrderAsync so the moved item is written with its new placement along with
        // the rest of the group.
        item.AssignedDate = targetDate; item.ListKey = targetListKey;
        targetItems.Insert(Math.Clamp(targetIndex, 0, targetItems.Count), item);
        await SaveOrderAsync(connection, transaction, targetItems, targetDate, targetListKey);
        // Only when the group changed is the old group renumbered to close the gap. A move within
        // one group was already fully renumbered above.
        if (sourceDate != targetDate || !string.Equals(sourceListKey, targetListKey, StringComparison.Ordinal))
        {
            var sourceItems = await GetItemsForGroupAsync(connection, transaction, sourceDate, sourceListKey, item.Id);
            await SaveOrderAsync(connection, transaction, sourceItems, sourceDate, sourceListKey);
        }
        await transaction.CommitAsync();
    }

    /// <summary>
    /// Index-based form of MoveAsync: the same removal, insertion and renumbering, but the position
    /// comes straight from targetIndex.
    /// </summary>
    private async Task MoveCoreAsync(TodoItem item, DateTime? targetDate, string? targetListKey, int targetIndex)
    {
        await InitializeAsync();
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();
        targetListKey = targetDate is null ? NormalizeListKey(targetListKey) : null;
        var sourceDate = item.AssignedDate?.Date; var sourceListKey = sourceDate is null ? NormalizeListKey(item.ListKey) : null;
        var targetItems = await GetItemsForGroupAsync(connection, transaction, targetDate, targetListKey, item.Id);
        item.AssignedDate = targetDate; item.ListKey = targetListKey;
        // Out-of-range indexes are clamped: -5 becomes 0, and 99 in a three-item group becomes 3,
        // which appends.
        targetItems.Insert(Math.Clamp(targetIndex, 0, targetItems.Count), item);
        await SaveOrderAsync(connection, transaction, targetItems, targetDate, targetListKey);
        if (sourceDate != targetDate || !string.Equals(sourceListKey, targetListKey, StringComparison.Ordinal))
        {
            var sourceItems = await GetItemsForGroupAsync(connection, transaction, sourceDate, sourceListKey, item.Id);
            await SaveOrderAsync(connection, transaction, sourceItems, sourceDate, sourceListKey);
        }
        await transaction.CommitAsync();
    }

    /// <summary>
    /// Reads one group in display order (SortOrder, then Id). Non-deleted rows only, minus
    /// excludedId.
    /// </summary>
    private static async Task<List<TodoItem>> GetItemsForGroupAsync(SqliteConnection connection, DbTransaction transaction, DateTime? date, string? listKey, long excludedId)
    {
        var items = new List<TodoItem>();
        await using var command = connection.CreateCommand();
        command.Transaction = (SqliteTransaction)transaction;
        command.CommandText = SelectColumns + (date is null ? TryParseListId(listKey, out var groupedListId) ? " WHERE AssignedDate IS NULL AND TodoListId=@todoListId" : string.Equals(NormalizeListKey(listKey), "Project1", StringComparison.Ordinal) ? " WHERE AssignedDate IS NULL AND (ListKey IS NULL OR ListKey='Project1')" : " WHERE AssignedDate IS NULL AND ListKey=@listKey" : " WHERE AssignedDate=@date") + " AND IsDeleted=0 AND Id<>@excludedId ORDER BY SortOrder, Id";
        if (date is not null) command.Parameters.AddWithValue("@date", date.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        else if (TryParseListId(listKey, out var id)) command.Parameters.AddWithValue("@todoListId", id);
        else if (!string.Equals(NormalizeListKey(listKey), "Project1", StringComparison.Ordinal)) command.Parameters.AddWithValue("@listKey", NormalizeListKey(listKey));
        // Always bound; GetIndexAsync passes 0 so the item itself stays in the result.
        command.Parameters.AddWithValue("@excludedId", excludedId);
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync()) items.Add(ReadItem(reader));
        return items;
    }

    /// <summary>
    /// Writes each item's position as its SortOrder (0, 1, 2 …) along with the group's placement,
    /// so after a move the group's orders are dense. One UPDATE per row runs inside the caller's
    /// transaction, so a failure partway rolls back with the move.
    /// </summary>
    private static async Task SaveOrderAsync(
        SqliteConnection connection,
        DbTransaction transaction,
        IReadOnlyList<TodoItem> items,
        DateTime? date,
        string? listKey)
    {
        for (var index = 0; index < items.Count; index++)
        {
            var candidate = items[index];
            await using var command = connection.CreateCommand();
            command.Transaction = (SqliteTransaction)transaction;
            // Every row in the group gets a fresh UpdatedAtUtc, not only the moved one.
            command.CommandText = "UPDATE TodoItems SET AssignedDate=@date, ListKey=@listKey, TodoListId=@todoListId, SortOrder=@order, UpdatedAtUtc=@updated WHERE Id=@id";
            command.Parameters.AddWithValue("@date", (object?)date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? DBNull.Value);
            command.Parameters.AddWithValue("@listKey", date is null ? NormalizeListKey(listKey) : DBNull.Value);
            command.Parameters.AddWithValue("@todoListId", date is null && TryParseListId(listKey, out var listId) ? listId : DBNull.Value);
            command.Parameters.AddWithValue("@order", index);
            command.Parameters.AddWithValue("@updated", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("@id", candidate.Id);
            await command.ExecuteNonQueryAsync();
            // Mirrors the write onto the in-memory items so the caller's objects agree with the
            // table without reloading.
            candidate.AssignedDate = date;
            candidate.ListKey = date is null ? NormalizeListKey(listKey) : null;
            candidate.TodoListId = date is null && TryParseListId(listKey, out var id) ? id : null;
            candidate.SortOrder = index;
        }
    }

    /// <summary>
    /// Matching is case-sensitive. "Project2", "Project3" and any "List:" value pass through; null,
    /// empty and anything else, such as "project2", become "Project1".
    /// </summary>
    private static string NormalizeListKey(string? listKey) => listKey switch { "Project2" => "Project2", "Project3" => "Project3", { } value when value.StartsWith("List:", StringComparison.Ordinal) => value, _ => "Project1" };
    /// <summary>
    /// "List:42" yields true and 42. A missing prefix or non-numeric digits yield false with id 0.
    /// </summary>
    private static bool TryParseListId(string? listKey, out long id) { id = 0; return listKey is not null && listKey.StartsWith("List:", StringComparison.Ordinal) && long.TryParse(listKey.AsSpan(5), out id); }
    /// <summary>
    /// Lists ordered by SortOrder then Id; archived lists appear only when requested.
    /// </summary>
    public async Task<IReadOnlyList<TodoList>> GetListsAsync(bool includeArchived = false)
    {
        await InitializeAsync(); var result = new List<TodoList>(); await using var connection = new SqliteConnection(_connectionString); await connection.OpenAsync();
        await using var command = connection.CreateCommand(); command.CommandText = "SELECT Id,Name,SortOrder,TweekListId,IsArchived,CreatedAtUtc,UpdatedAtUtc FROM TodoLists"+(includeArchived?string.Empty:" WHERE IsArchived=0")+" ORDER BY SortOrder,Id";
        await using var reader = await command.ExecuteReaderAsync(); while(await reader.ReadAsync()) result.Add(new TodoList{Id=reader.GetInt64(0),Name=reader.GetString(1),SortOrder=reader.GetInt32(2),TweekListId=reader.IsDBNull(3)?null:reader.GetString(3),IsArchived=reader.GetInt64(4)!=0,CreatedAtUtc=DateTime.Parse(reader.GetString(5),CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind),UpdatedAtUtc=DateTime.Parse(reader.GetString(6),CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind)} ); return result;
    }
    /// <summary>
    /// Inserts when Id is 0 and writes the new id back; otherwise updates every column except
    /// CreatedAtUtc. Both timestamps are set on the object before the write.
    /// </summary>
    public async Task SaveListAsync(TodoList list)
    {
        await InitializeAsync(); var now=DateTime.UtcNow; if(list.CreatedAtUtc==default) list.CreatedAtUtc=now; list.UpdatedAtUtc=now;
        await using var connection=new SqliteConnection(_connectionString); await connection.OpenAsync(); await using var command=connection.CreateCommand();
        command.CommandText=list.Id==0? "INSERT INTO TodoLists (Name,SortOrder,TweekListId,IsArchived,CreatedAtUtc,UpdatedAtUtc) VALUES (@name,@order,@tweek,@archived,@created,@updated); SELECT last_insert_rowid();":"UPDATE TodoLists SET Name=@name,SortOrder=@order,TweekListId=@tweek,IsArchived=@archived,UpdatedAtUtc=@updated WHERE Id=@id";
        // A TweekListId already used by another list breaks the unique index
        // UX_TodoLists_TweekListId, and the command throws.
        command.Parameters.AddWithValue("@name",list.Name.Trim()); command.Parameters.AddWithValue("@order",list.SortOrder); command.Parameters.AddWithValue("@tweek",(object?)list.TweekListId??DBNull.Value); command.Parameters.AddWithValue("@archived",list.IsArchived?1:0); command.Parameters.AddWithValue("@created",list.CreatedAtUtc.ToString("O",CultureInfo.InvariantCulture)); command.Parameters.AddWithValue("@updated",list.UpdatedAtUtc.ToString("O",CultureInfo.InvariantCulture));
        if(list.Id==0) list.Id=(long)(await command.ExecuteScalarAsync()??0L); else { command.Parameters.AddWithValue("@id",list.Id); await command.ExecuteNonQueryAsync(); }
    }
    /// <summary>
    /// The new list goes after every existing list, archived ones included. With orders 0, 1 and 4
    /// it gets 5; with no lists at all it gets 0.
    /// </summary>
    public async Task<TodoList> AddListAsync(string name) { var current=await GetListsAsync(true); var list=new TodoList{Name=name.Trim(),SortOrder=current.Count==0?0:current.Max(x=>x.SortOrder)+1}; await SaveListAsync(list); return list; }
    /// <summary>
    /// Matches remote lists to local rows by TweekListId, using ordinal comparison. A known list
    /// only takes the remote name, and its archive flag and order stay. An unknown one is added at
    /// the end, and local lists missing from the input are left as they are.
    /// </summary>
    public async Task UpsertTweekListsAsync(IReadOnlyList<TweekListInfo> remoteLists)
    {
        var local=await GetListsAsync(true);
        foreach(var remote in remoteLists)
        {
            var existing=local.FirstOrDefault(candidate=>string.Equals(candidate.TweekListId,remote.Id,StringComparison.Ordinal));
            // The new list is added to the local snapshot so the next unknown remote list gets the
            // following order, e.g. 3 and then 4 when the highest order was 2.
            if(existing==null) { existing=new TodoList{Name=remote.Name,TweekListId=remote.Id,SortOrder=local.Count==0?0:local.Max(x=>x.SortOrder)+1}; local=local.Append(existing).ToList(); }
            else existing.Name=remote.Name;
            await SaveListAsync(existing);
        }
    }
    /// <summary>
    /// Looks through archived lists too; an unknown id makes First throw InvalidOperationException.
    /// The list's items are not changed.
    /// </summary>
    public async Task ArchiveListAsync(long listId) { var list=(await GetListsAsync(true)).First(candidate=>candidate.Id==listId); list.IsArchived=true; await SaveListAsync(list); }

    /// <summary>
    /// Removes a local list and every item in it for good, then renumbers the remaining lists, all
    /// in one transaction.
    /// </summary>
    public async Task DeleteLocalListAsync(long listId)
    {
        await InitializeAsync();
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();
        // Lists linked to a remote list are refused; the throw leaves the transaction uncommitted,
        // so nothing is removed.
        await using (var verify = connection.CreateCommand())
        {
            verify.Transaction = (SqliteTransaction)transaction;
            verify.CommandText = "SELECT COUNT(1) FROM TodoLists WHERE Id=@id AND TweekListId IS NULL";
            verify.Parameters.AddWithValue("@id", listId);
            if (Convert.ToInt64(await verify.ExecuteScalarAsync(),CultureInfo.InvariantCulture)==0) throw new InvalidOperationException("Only local To-Do lists can be deleted.");
        }
        await using (var delete = connection.CreateCommand())
        {
            delete.Transaction = (SqliteTransaction)transaction;
            // A hard delete: the items are not soft-deleted and nothing is queued in the outbox.
            delete.CommandText = "DELETE FROM TodoItems WHERE TodoListId=@id"; delete.Parameters.AddWithValue("@id", listId); await delete.ExecuteNonQueryAsync();
        }
        await using (var delete = connection.CreateCommand())
        {
            delete.Transaction = (SqliteTransaction)transaction;
            delete.CommandText = "DELETE FROM TodoLists WHERE Id=@id"; delete.Parameters.AddWithValue("@id", listId); await delete.ExecuteNonQueryAsync();
        }
        await using (var reorder = connection.CreateCommand())
        {
            reorder.Transaction = (SqliteTransaction)transaction;
            // Renumbers every list, archived ones included, to 0..n-1 in the old order. With
            // orders 0, 1 and 3 left after deleting order 2, they become 0, 1 and 2.
            reorder.CommandText = @"WITH ordered AS (SELECT Id, ROW_NUMBER() OVER (ORDER BY SortOrder,Id)-1 AS NewOrder FROM TodoLists)
UPDATE TodoLists SET SortOrder=(SELECT NewOrder FROM ordered WHERE ordered.Id=TodoLists.Id);";
            await reorder.ExecuteNonQueryAsync();
        }
        await transaction.CommitAsync();
    }
    /// <summary>
    /// Unlinks items scheduled at one date and time whose title no longer matches the planned
    /// activity, or every item at that slot when the activity is blank. Returns true if any row
    /// changed.
    /// </summary>
    public async Task<bool> ReconcileScheduledSlotAsync(DateTime date, TimeSpan time, string plannedActivity)
    {
        await InitializeAsync();
        // The time is matched as "c" text (09:30 gives "09:30:00") against the stored
        // ScheduledTime. The activity is trimmed before both the blank test and the title
        // comparison. Soft-deleted rows are included.
        return await ExecuteCountAsync(@"UPDATE TodoItems
SET ScheduledDate=NULL,ScheduledTime=NULL,ScheduledTitle=NULL,UpdatedAtUtc=@now
WHERE ScheduledDate=@date AND ScheduledTime=@time
  AND (TRIM(@planned)='' OR ScheduledTitle IS NULL OR ScheduledTitle<>@planned)",("@date",date.Date.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture)),("@time",time.ToString("c",CultureInfo.InvariantCulture)),("@planned",plannedActivity.Trim()),("@now",DateTime.UtcNow.ToString("O",CultureInfo.InvariantCulture))) > 0;
    }

    /// <summary>
    /// Unlinks every scheduled item that no longer has a matching slot and returns how many rows
    /// were cleared.
    /// </summary>
    public async Task<int> ReconcileAllScheduledLinksAsync()
    {
        await InitializeAsync();
        // The query needs a TimesheetSlots table in the same file, which InitializeAsync does not
        // create. Times are compared on their first five characters, so "09:30:00" and "09:30"
        // match. The slot's planned activity must be non-blank and equal the item's ScheduledTitle
        // exactly.
        return await ExecuteCountAsync(@"UPDATE TodoItems
SET ScheduledDate=NULL,ScheduledTime=NULL,ScheduledTitle=NULL,UpdatedAtUtc=@now
WHERE ScheduledDate IS NOT NULL AND ScheduledTime IS NOT NULL
  AND NOT EXISTS (
    SELECT 1 FROM TimesheetSlots s
    WHERE s.SlotDate=TodoItems.ScheduledDate
      AND substr(s.StartTime,1,5)=substr(TodoItems.ScheduledTime,1,5)
      AND TRIM(s.PlannedActivity)<>''
      AND s.PlannedActivity=TodoItems.ScheduledTitle)",("@now",DateTime.UtcNow.ToString("O",CultureInfo.InvariantCulture)));
    }
    public async Task<int> GetListTaskCountAsync(long listId)
    { await InitializeAsync(); await using var connection=new SqliteConnection(_connectionString); await connection.OpenAsync(); await using var command=connection.CreateCommand(); command.CommandText="SELECT COUNT(1) FROM TodoItems WHERE TodoListId=@id"; command.Parameters.AddWithValue("@id",listId); return Convert.ToInt32(await command.ExecuteScalarAsync(),CultureInfo.InvariantCulture); }
    /// <summary>
    /// Renames the first three local lists by SortOrder, but only those still called "Project n"
    /// for their own position n, or blank. With names ["Work","Home"] and lists "Project 1",
    /// "Custom", "Project 3", only the first becomes "Work".
    /// </summary>
    public async Task ApplyLegacyListNamesAsync(IReadOnlyList<string> names)
    {
        var lists=(await GetListsAsync(true)).Where(x=>x.TweekListId==null).OrderBy(x=>x.SortOrder).Take(3).ToList();
        for(int i=0;i<lists.Count&&i<names.Count;i++) if(lists[i].Name==$"Project {i+1}"||string.IsNullOrWhiteSpace(lists[i].Name)) { lists[i].Name=names[i]; await SaveListAsync(lists[i]); }
    }
    /// <summary>
    /// Items linked to the given calendar plus items not linked to any calendar yet, in Id order.
    /// Soft-deleted rows are included only on request.
    /// </summary>
    public async Task<IReadOnlyList<TodoItem>> GetSyncItemsAsync(string calendarId, bool includeDeleted=false)
    { await InitializeAsync(); var result=new List<TodoItem>(); await using var connection=new SqliteConnection(_connectionString); await connection.OpenAsync(); await using var command=connection.CreateCommand(); command.CommandText="SELECT Id, Title, AssignedDate, IsCompleted, Category, SortOrder, ScheduledDate, ScheduledTime, ScheduledTitle, CreatedAtUtc, UpdatedAtUtc, AdditionalInfo, RecurrenceType, RecurrenceSeriesId, ListKey, TodoListId, TweekTaskId, TweekCalendarId, TweekColorId, LastSyncedAtUtc, RemoteFingerprint, SyncState, LastSyncError, IsDeleted, DeletedAtUtc, RecurrenceAuthority, TweekBaseTaskId, IsTweekOccurrence, IsTweekVirtual FROM TodoItems WHERE (TweekCalendarId=@calendar OR TweekCalendarId IS NULL)"+(includeDeleted?string.Empty:" AND IsDeleted=0")+" ORDER BY Id"; command.Parameters.AddWithValue("@calendar",calendarId); await using var reader=await command.ExecuteReaderAsync(); while(await reader.ReadAsync()) result.Add(ReadItem(reader)); return result; }
    /// <summary>
    /// Returns the row whatever its deleted state, or null when the id is not found.
    /// </summary>
    public async Task<TodoItem?> GetByIdAsync(long id)
    { await InitializeAsync(); await using var connection=new SqliteConnection(_connectionString); await connection.OpenAsync(); await using var command=connection.CreateCommand(); command.CommandText="SELECT Id, Title, AssignedDate, IsCompleted, Category, SortOrder, ScheduledDate, ScheduledTime, ScheduledTitle, CreatedAtUtc, UpdatedAtUtc, AdditionalInfo, RecurrenceType, RecurrenceSeriesId, ListKey, TodoListId, TweekTaskId, TweekCalendarId, TweekColorId, LastSyncedAtUtc, RemoteFingerprint, SyncState, LastSyncError, IsDeleted, DeletedAtUtc, RecurrenceAuthority, TweekBaseTaskId, IsTweekOccurrence, IsTweekVirtual FROM TodoItems WHERE Id=@id"; command.Parameters.AddWithValue("@id",id); await using var reader=await command.ExecuteReaderAsync(); return await reader.ReadAsync()?ReadItem(reader):null; }

    /// <summary>
    /// The lowest-Id non-deleted item at that exact date and "c"-formatted time, or null.
    /// </summary>
    public async Task<TodoItem?> GetScheduledAtAsync(DateTime date, TimeSpan time)
    {
        await InitializeAsync(); await using var connection=new SqliteConnection(_connectionString); await connection.OpenAsync();
        await using var command=connection.CreateCommand();
        command.CommandText="SELECT Id, Title, AssignedDate, IsCompleted, Category, SortOrder, ScheduledDate, ScheduledTime, ScheduledTitle, CreatedAtUtc, UpdatedAtUtc, AdditionalInfo, RecurrenceType, RecurrenceSeriesId, ListKey, TodoListId, TweekTaskId, TweekCalendarId, TweekColorId, LastSyncedAtUtc, RemoteFingerprint, SyncState, LastSyncError, IsDeleted, DeletedAtUtc, RecurrenceAuthority, TweekBaseTaskId, IsTweekOccurrence, IsTweekVirtual FROM TodoItems WHERE ScheduledDate=@date AND ScheduledTime=@time AND IsDeleted=0 ORDER BY Id LIMIT 1";
        command.Parameters.AddWithValue("@date",date.Date.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("@time",time.ToString("c",CultureInfo.InvariantCulture));
        await using var reader=await command.ExecuteReaderAsync(); return await reader.ReadAsync()?ReadItem(reader):null;
    }
    /// <summary>
    /// Runs the merge step below inside its own committed transaction.
    /// </summary>
    public async Task QueueOperationAsync(long entityId, string? tweekTaskId, string operation) { await InitializeAsync(); await using var connection=new SqliteConnection(_connectionString); await connection.OpenAsync(); await using var transaction=await connection.BeginTransactionAsync(); await QueueOperationCoreAsync(connection,(SqliteTransaction)transaction,entityId,tweekTaskId,operation); await transaction.CommitAsync(); }
    private static async Task QueueOperationCoreAsync(SqliteConnection connection, SqliteTransaction transaction, long entityId, string? tweekTaskId, string operation)
    {
        string? existingOperation=null; long? existingId=null;
        // Only the oldest queued row for the item is examined; EntityId is stored as
        // invariant-culture text.
        await using(var existing=connection.CreateCommand()) { existing.Transaction=transaction; existing.CommandText="SELECT Id,Operation FROM TodoSyncOutbox WHERE EntityType='TodoItem' AND EntityId=@entity ORDER BY Id LIMIT 1"; existing.Parameters.AddWithValue("@entity",entityId.ToString(CultureInfo.InvariantCulture)); await using var reader=await existing.ExecuteReaderAsync(); if(await reader.ReadAsync()) { existingId=reader.GetInt64(0); existingOperation=reader.GetString(1); } }
        // A series delete drops the queued writes of the other items in the same remote series,
        // whether or not this item has a row queued. Those items are matched by TweekTaskId, and
        // the requesting item's own row is kept and rewritten or added below. A null id binds as
        // an empty string, so it matches no real task.
        if(operation=="DeleteSeries") { await using var removeSeriesWrites=connection.CreateCommand(); removeSeriesWrites.Transaction=transaction; removeSeriesWrites.CommandText="DELETE FROM TodoSyncOutbox WHERE EntityType='TodoItem' AND EntityId<>@entity AND TweekTaskId=@tweek"; removeSeriesWrites.Parameters.AddWithValue("@entity",entityId.ToString(CultureInfo.InvariantCulture)); removeSeriesWrites.Parameters.AddWithValue("@tweek",tweekTaskId??string.Empty); await removeSeriesWrites.ExecuteNonQueryAsync(); }
        // Merge rules, checked in order. A queued Create absorbs later updates. A queued Delete or
        // DeleteSeries absorbs everything. A queued UpdateSeries absorbs UpdateOccurrence. Create
        // then Delete cancels both. Any other pair overwrites the row with the new operation.
        if(existingId is not null)
        {
            // Updates are dropped while the item's Create is still pending.
            if(existingOperation=="Create" && operation is "Update" or "UpdateSeries" or "UpdateOccurrence") return;
            // Nothing replaces a pending delete, so an update arriving after it is ignored.
            if(existingOperation is "Delete" or "DeleteSeries") return;
            // A series update already queued takes precedence over an update of one occurrence.
            if(existingOperation=="UpdateSeries" && operation=="UpdateOccurrence") return;
            // Create followed by Delete removes both the queued row and the local item, so the
            // remote side is never contacted about it.
            if(existingOperation=="Create" && operation=="Delete") { await using var discardCreate=connection.CreateCommand(); discardCreate.Transaction=transaction; discardCreate.CommandText="DELETE FROM TodoSyncOutbox WHERE EntityType='TodoItem' AND EntityId=@entity; DELETE FROM TodoItems WHERE Id=@id"; discardCreate.Parameters.AddWithValue("@entity",entityId.ToString(CultureInfo.InvariantCulture)); discardCreate.Parameters.AddWithValue("@id",entityId); await discardCreate.ExecuteNonQueryAsync(); return; }
            // Overwriting resets RetryCount, LastError and Payload, and restamps CreatedAtUtc. A
            // Delete is held back eight seconds through NextAttemptAtUtc; other operations are
            // ready at once.
            await using var existing=connection.CreateCommand(); existing.Transaction=transaction; existing.CommandText="UPDATE TodoSyncOutbox SET Operation=@operation,TweekTaskId=@tweek,Payload=NULL,NextAttemptAtUtc=@next,RetryCount=0,LastError=NULL,CreatedAtUtc=@now WHERE Id=@id"; existing.Parameters.AddWithValue("@operation",operation); existing.Parameters.AddWithValue("@tweek",tweekTaskId??(object)DBNull.Value); existing.Parameters.AddWithValue("@now",DateTime.UtcNow.ToString("O",CultureInfo.InvariantCulture)); existing.Parameters.AddWithValue("@next",operation=="Delete"?DateTime.UtcNow.AddSeconds(8).ToString("O",CultureInfo.InvariantCulture):DBNull.Value); existing.Parameters.AddWithValue("@id",existingId.Value); await existing.ExecuteNonQueryAsync(); return;
        }
        // Nothing queued and no remote id: the item is deleted locally and no outbox row is
        // written.
        if(operation=="Delete" && string.IsNullOrWhiteSpace(tweekTaskId)) { await using var delete=connection.CreateCommand(); delete.Transaction=transaction; delete.CommandText="DELETE FROM TodoItems WHERE Id=@id"; delete.Parameters.AddWithValue("@id",entityId); await delete.ExecuteNonQueryAsync(); return; }
        // A new row gets the same eight-second hold for Delete. During that window
        // GetReadyOutboxAsync does not return it and RestoreAfterSyncDeleteAsync can still remove
        // it.
        await using var insert=connection.CreateCommand(); insert.Transaction=transaction; insert.CommandText="INSERT INTO TodoSyncOutbox (EntityType,EntityId,TweekTaskId,Operation,CreatedAtUtc,NextAttemptAtUtc,RetryCount) VALUES ('TodoItem',@entity,@tweek,@operation,@now,@next,0)"; insert.Parameters.AddWithValue("@entity",entityId.ToString(CultureInfo.InvariantCulture)); insert.Parameters.AddWithValue("@tweek",tweekTaskId??(object)DBNull.Value); insert.Parameters.AddWithValue("@operation",operation); insert.Parameters.AddWithValue("@now",DateTime.UtcNow.ToString("O",CultureInfo.InvariantCulture)); insert.Parameters.AddWithValue("@next",operation=="Delete"?DateTime.UtcNow.AddSeconds(8).ToString("O",CultureInfo.InvariantCulture):DBNull.Value); await insert.ExecuteNonQueryAsync(); }
    /// <summary>
    /// Without a remote id, the delete goes through the merge rules, which either hard-delete the
    /// item or cancel a pending Create. With one, the item is soft-deleted, a Delete is queued, and
    /// a 30-day tombstone is written or refreshed, all in one transaction. Refreshing a tombstone
    /// resets its local-delete time and expiry but leaves any remote confirmation.
    /// </summary>
    public async Task SoftDeleteForSyncAsync(TodoItem item) { await InitializeAsync(); await using var connection=new SqliteConnection(_connectionString); await connection.OpenAsync(); await using var transaction=await connection.BeginTransactionAsync(); if(string.IsNullOrWhiteSpace(item.TweekTaskId)) await QueueOperationCoreAsync(connection,(SqliteTransaction)transaction,item.Id,null,"Delete"); else { var now=DateTime.UtcNow; await using var mark=connection.CreateCommand(); mark.Transaction=(SqliteTransaction)transaction; mark.CommandText="UPDATE TodoItems SET IsDeleted=1,DeletedAtUtc=@now,UpdatedAtUtc=@now WHERE Id=@id"; mark.Parameters.AddWithValue("@now",now.ToString("O",CultureInfo.InvariantCulture)); mark.Parameters.AddWithValue("@id",item.Id); await mark.ExecuteNonQueryAsync(); await QueueOperationCoreAsync(connection,(SqliteTransaction)transaction,item.Id,item.TweekTaskId,"Delete"); await using var tombstone=connection.CreateCommand(); tombstone.Transaction=(SqliteTransaction)transaction; tombstone.CommandText="INSERT INTO TodoSyncTombstones (TweekTaskId,DeletedLocallyAtUtc,ExpiresAtUtc) VALUES (@task,@now,@expires) ON CONFLICT(TweekTaskId) DO UPDATE SET DeletedLocallyAtUtc=@now,ExpiresAtUtc=@expires"; tombstone.Parameters.AddWithValue("@task",item.TweekTaskId); tombstone.Parameters.AddWithValue("@now",now.ToString("O",CultureInfo.InvariantCulture)); tombstone.Parameters.AddWithValue("@expires",now.AddDays(30).ToString("O",CultureInfo.InvariantCulture)); await tombstone.ExecuteNonQueryAsync(); } await transaction.CommitAsync(); }
    /// <summary>
    /// RestoreAsync must run first: its INSERT OR REPLACE resets the sync columns, which the
    /// following UPDATE writes back from the item. The item's queued outbox rows and its tombstone
    /// are removed in that same UPDATE batch. The two steps use separate connections and do not
    /// share a transaction.
    /// </summary>
    public async Task RestoreAfterSyncDeleteAsync(TodoItem item) { await RestoreAsync(item); await InitializeAsync(); await using var connection=new SqliteConnection(_connectionString); await connection.OpenAsync(); await using var command=connection.CreateCommand(); command.CommandText="DELETE FROM TodoSyncOutbox WHERE EntityType='TodoItem' AND EntityId=@entity; DELETE FROM TodoSyncTombstones WHERE TweekTaskId=@task; UPDATE TodoItems SET IsDeleted=0,DeletedAtUtc=NULL,TweekTaskId=@taskValue,TweekCalendarId=@calendar,TweekColorId=@color,LastSyncedAtUtc=@synced,RemoteFingerprint=@fingerprint,SyncState=@state,LastSyncError=@error,RecurrenceAuthority=@authority,TweekBaseTaskId=@baseTask,IsTweekOccurrence=@occurrence,IsTweekVirtual=@virtual WHERE Id=@id"; command.Parameters.AddWithValue("@entity",item.Id.ToString(CultureInfo.InvariantCulture)); command.Parameters.AddWithValue("@task",item.TweekTaskId??string.Empty); command.Parameters.AddWithValue("@taskValue",(object?)item.TweekTaskId??DBNull.Value); command.Parameters.AddWithValue("@calendar",(object?)item.TweekCalendarId??DBNull.Value); command.Parameters.AddWithValue("@color",(object?)item.TweekColorId??DBNull.Value); command.Parameters.AddWithValue("@synced",(object?)item.LastSyncedAtUtc?.ToString("O",CultureInfo.InvariantCulture)??DBNull.Value); command.Parameters.AddWithValue("@fingerprint",(object?)item.RemoteFingerprint??DBNull.Value); command.Parameters.AddWithValue("@state",(object?)item.SyncState??DBNull.Value); command.Parameters.AddWithValue("@error",(object?)item.LastSyncError??DBNull.Value); command.Parameters.AddWithValue("@authority",item.RecurrenceAuthority); command.Parameters.AddWithValue("@baseTask",(object?)item.TweekBaseTaskId??DBNull.Value); command.Parameters.AddWithValue("@occurrence",item.IsTweekOccurrence?1:0); command.Parameters.AddWithValue("@virtual",item.IsTweekVirtual?1:0); command.Parameters.AddWithValue("@id",item.Id); await command.ExecuteNonQueryAsync(); }
    /// <summary>
    /// Due rows are those with no NextAttemptAtUtc or one at or before now, in queue order. The "O"
    /// UTC strings are fixed-width, so comparing them as text orders them by time.
    /// </summary>
    public async Task<IReadOnlyList<TodoSyncOutboxItem>> GetReadyOutboxAsync() { await InitializeAsync(); var result=new List<TodoSyncOutboxItem>(); await using var connection=new SqliteConnection(_connectionString); await connection.OpenAsync(); await using var command=connection.CreateCommand(); command.CommandText="SELECT Id,EntityId,TweekTaskId,Operation,RetryCount FROM TodoSyncOutbox WHERE NextAttemptAtUtc IS NULL OR NextAttemptAtUtc<=@now ORDER BY Id"; command.Parameters.AddWithValue("@now",DateTime.UtcNow.ToString("O",CultureInfo.InvariantCulture)); await using var reader=await command.ExecuteReaderAsync(); while(await reader.ReadAsync()) result.Add(new TodoSyncOutboxItem(reader.GetInt64(0),long.Parse(reader.GetString(1),CultureInfo.InvariantCulture),reader.IsDBNull(2)?null:reader.GetString(2),reader.GetString(3),reader.GetInt32(4))); return result; }
    /// <summary>
    /// Counts every queued row, including ones still waiting for their retry time.
    /// </summary>
    public async Task<int> GetPendingOutboxCountAsync() { await InitializeAsync(); await using var connection=new SqliteConnection(_connectionString); await connection.OpenAsync(); await using var command=connection.CreateCommand(); command.CommandText="SELECT COUNT(1) FROM TodoSyncOutbox"; return Convert.ToInt32(await command.ExecuteScalarAsync(),CultureInfo.InvariantCulture); }
    /// <summary>
    /// Removes the row once its operation has been applied.
    /// </summary>
    public Task CompleteOutboxAsync(long outboxId) => ExecuteAsync("DELETE FROM TodoSyncOutbox WHERE Id=@id",("@id",outboxId));
    /// <summary>
    /// Stores the retry count as given and delays the next try by 2^min(retryCount,5) minutes: 0
    /// gives 1 minute, 3 gives 8, and 5 or more gives 32.
    /// </summary>
    public Task FailOutboxAsync(long outboxId,int retryCount,string error) => ExecuteAsync("UPDATE TodoSyncOutbox SET RetryCount=@retry,NextAttemptAtUtc=@next,LastError=@error WHERE Id=@id",("@retry",retryCount),("@next",DateTime.UtcNow.AddMinutes(Math.Min(60,Math.Pow(2,Math.Min(retryCount,5)))).ToString("O",CultureInfo.InvariantCulture)),("@error",error),("@id",outboxId));
    /// <summary>
    /// Links the item to its remote task and calendar and marks it Synced; a passed error is stored
    /// alongside even though the state is Synced.
    /// </summary>
    public async Task SetSyncedAsync(long id,string tweekTaskId,string calendarId,string fingerprint,string? syncError=null) { var now=DateTime.UtcNow.ToString("O",CultureInfo.InvariantCulture); await ExecuteAsync("UPDATE TodoItems SET TweekTaskId=@task,TweekCalendarId=@calendar,RemoteFingerprint=@fingerprint,LastSyncedAtUtc=@now,SyncState='Synced',LastSyncError=@error WHERE Id=@id",("@task",tweekTaskId),("@calendar",calendarId),("@fingerprint",fingerprint),("@now",now),("@error",(object?)syncError??DBNull.Value),("@id",id)); }
    /// <summary>
    /// A recurring item becomes its own series base with authority "Tweek"; otherwise the base is
    /// cleared and authority returns to "Local". Any earlier error is cleared.
    /// </summary>
    public async Task SetRecurrenceSyncedAsync(long id,string tweekTaskId,string calendarId,string fingerprint,bool recurring)
    { var now=DateTime.UtcNow.ToString("O",CultureInfo.InvariantCulture); await ExecuteAsync("UPDATE TodoItems SET TweekTaskId=@task,TweekCalendarId=@calendar,TweekBaseTaskId=@base,RecurrenceAuthority=@authority,RemoteFingerprint=@fingerprint,LastSyncedAtUtc=@now,SyncState='Synced',LastSyncError=NULL WHERE Id=@id",("@task",tweekTaskId),("@calendar",calendarId),("@base",recurring?tweekTaskId:DBNull.Value),("@authority",recurring?"Tweek":"Local"),("@fingerprint",fingerprint),("@now",now),("@id",id)); }
    /// <summary>
    /// Writes only SyncState; a null value stores NULL.
    /// </summary>
    public Task SetSyncStateAsync(long id,string? syncState) => ExecuteAsync("UPDATE TodoItems SET SyncState=@state WHERE Id=@id",("@state",(object?)syncState??DBNull.Value),("@id",id));
    /// <summary>
    /// Falls back to local recurrence: clears the base task, sets the state to 'Local', and keeps
    /// the message as the last error.
    /// </summary>
    public Task SetRecurrenceCapabilityFailureAsync(long id,string message) => ExecuteAsync("UPDATE TodoItems SET RecurrenceAuthority='Local',TweekBaseTaskId=NULL,SyncState='Local',LastSyncError=@error WHERE Id=@id",("@error",message),("@id",id));
    /// <summary>
    /// Inserts a remote task or updates the row already holding its (TweekCalendarId, TweekTaskId).
    /// An update clears any soft delete but keeps the local SortOrder, Category, schedule link and
    /// CreatedAtUtc.
    /// </summary>
    public async Task UpsertRemoteAsync(TweekTask remote,long? todoListId,string fingerprint)
    {
        // A dated remote task never belongs to a list, mirroring NormalizePlacement.
        await InitializeAsync(); if(remote.Date.HasValue) todoListId=null;
        var now=DateTime.UtcNow.ToString("O",CultureInfo.InvariantCulture); await using var connection=new SqliteConnection(_connectionString); await connection.OpenAsync(); await using var command=connection.CreateCommand();
        // New rows start at int.MaxValue so they sort after everything already in their group
        // until a move renumbers it.
        command.CommandText=@"INSERT INTO TodoItems (Title,AssignedDate,IsCompleted,SortOrder,CreatedAtUtc,UpdatedAtUtc,AdditionalInfo,RecurrenceType,RecurrenceSeriesId,ListKey,TodoListId,TweekTaskId,TweekCalendarId,TweekColorId,LastSyncedAtUtc,RemoteFingerprint,SyncState,IsDeleted,RecurrenceAuthority,TweekBaseTaskId,IsTweekOccurrence,IsTweekVirtual)
VALUES (@title,@date,@done,2147483647,@now,@now,@note,@recurrence,@series,@listKey,@listId,@task,@calendar,@color,@now,@fingerprint,'Synced',0,@authority,@baseTask,@occurrence,@virtual)
ON CONFLICT(TweekCalendarId,TweekTaskId) DO UPDATE SET Title=@title,AssignedDate=@date,IsCompleted=@done,AdditionalInfo=@note,RecurrenceType=@recurrence,RecurrenceSeriesId=@series,ListKey=@listKey,TodoListId=@listId,TweekColorId=@color,LastSyncedAtUtc=@now,RemoteFingerprint=@fingerprint,SyncState='Synced',LastSyncError=NULL,IsDeleted=0,DeletedAtUtc=NULL,RecurrenceAuthority=@authority,TweekBaseTaskId=@baseTask,IsTweekOccurrence=@occurrence,IsTweekVirtual=@virtual";
        // An undated task with a list gets ListKey "List:n". One without a list gets NULL for
        // both, which places it in the Project1 bucket. The series id is RecurringTodoId, else the
        // task's own id when IsBase is true, else NULL. The row counts as an occurrence when it is
        // virtual or carries a RecurringTodoId.
        command.Parameters.AddWithValue("@title",remote.Text); command.Parameters.AddWithValue("@date",(object?)remote.Date?.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture)??DBNull.Value); command.Parameters.AddWithValue("@done",remote.Done==true?1:0); command.Parameters.AddWithValue("@note",(object?)remote.Note??DBNull.Value); command.Parameters.AddWithValue("@listId",todoListId.HasValue?todoListId.Value:DBNull.Value); command.Parameters.AddWithValue("@listKey",remote.Date.HasValue||!todoListId.HasValue?DBNull.Value:$"List:{todoListId.Value}"); command.Parameters.AddWithValue("@task",remote.Id); command.Parameters.AddWithValue("@calendar",remote.CalendarId); command.Parameters.AddWithValue("@color",(object?)remote.ColorId??DBNull.Value); command.Parameters.AddWithValue("@now",now); command.Parameters.AddWithValue("@fingerprint",fingerprint); var recurringId=remote.RecurringTodoId??(remote.IsBase==true?remote.Id:null); command.Parameters.AddWithValue("@recurrence",TweekFrequencyToRecurrence(remote.Frequency)); command.Parameters.AddWithValue("@series",(object?)recurringId??DBNull.Value); command.Parameters.AddWithValue("@authority",remote.IsRecurring?"Tweek":"Local"); command.Parameters.AddWithValue("@baseTask",(object?)recurringId??DBNull.Value); command.Parameters.AddWithValue("@occurrence",remote.IsVirtual==true||!string.IsNullOrWhiteSpace(remote.RecurringTodoId)?1:0); command.Parameters.AddWithValue("@virtual",remote.IsVirtual==true?1:0);
        await command.ExecuteNonQueryAsync();
    }
    /// <summary>
    /// Codes 1, 2, 3 and 5 map to the named recurrences; any other value, including null, gives
    /// "Never".
    /// </summary>
    private static string TweekFrequencyToRecurrence(int? frequency) => frequency switch { 1=>"Daily", 2=>"Weekly", 3=>"Monthly", 5=>"Weekdays", _=>"Never" };
    /// <summary>
    /// The base id is TweekBaseTaskId, else TweekTaskId; with neither, nothing happens. It
    /// soft-deletes every row in the item's calendar that belongs to that base, then queues one
    /// DeleteSeries for this item keyed by the base id. The two steps use separate connections, and
    /// no tombstones are written.
    /// </summary>
    public async Task MarkSeriesDeletedAsync(TodoItem item) { var baseId=item.TweekBaseTaskId??item.TweekTaskId; if(string.IsNullOrWhiteSpace(baseId)) return; await ExecuteAsync("UPDATE TodoItems SET IsDeleted=1,DeletedAtUtc=@now WHERE TweekCalendarId=@calendar AND (TweekBaseTaskId=@base OR TweekTaskId=@base)",("@now",DateTime.UtcNow.ToString("O",CultureInfo.InvariantCulture)),("@calendar",item.TweekCalendarId??string.Empty),("@base",baseId)); await QueueOperationAsync(item.Id,baseId,"DeleteSeries"); }
    /// <summary>
    /// Hard-deletes the row only if it is still linked to taskId. If nothing matches, the
    /// transaction rolls back and the tombstone and outbox are left alone. Otherwise the tombstone
    /// is marked confirmed, its expiry is reset to 30 days, and the item's queued rows are removed.
    /// </summary>
    public async Task ConfirmRemoteDeleteAsync(long localId,string taskId) { var now=DateTime.UtcNow; await InitializeAsync(); await using var connection=new SqliteConnection(_connectionString); await connection.OpenAsync(); await using var transaction=await connection.BeginTransactionAsync(); await using var delete=connection.CreateCommand(); delete.Transaction=(SqliteTransaction)transaction; delete.CommandText="DELETE FROM TodoItems WHERE Id=@id AND TweekTaskId=@task AND TweekTaskId IS NOT NULL"; delete.Parameters.AddWithValue("@id",localId); delete.Parameters.AddWithValue("@task",taskId); if(await delete.ExecuteNonQueryAsync()==0) { await transaction.RollbackAsync(); return; } await using var cleanup=connection.CreateCommand(); cleanup.Transaction=(SqliteTransaction)transaction; cleanup.CommandText="INSERT INTO TodoSyncTombstones (TweekTaskId,DeletedLocallyAtUtc,RemoteDeleteConfirmedAtUtc,ExpiresAtUtc) VALUES (@task,@now,@now,@expires) ON CONFLICT(TweekTaskId) DO UPDATE SET RemoteDeleteConfirmedAtUtc=@now,ExpiresAtUtc=@expires; DELETE FROM TodoSyncOutbox WHERE EntityType='TodoItem' AND EntityId=@entity"; cleanup.Parameters.AddWithValue("@now",now.ToString("O",CultureInfo.InvariantCulture)); cleanup.Parameters.AddWithValue("@expires",now.AddDays(30).ToString("O",CultureInfo.InvariantCulture)); cleanup.Parameters.AddWithValue("@task",taskId); cleanup.Parameters.AddWithValue("@entity",localId.ToString(CultureInfo.InvariantCulture)); await cleanup.ExecuteNonQueryAsync(); await transaction.CommitAsync(); }
    private static void NormalizePlacement(TodoItem item) { if(item.AssignedDate.HasValue) { item.TodoListId=null; item.ListKey=null; } else if(item.TodoListId.HasValue) item.ListKey=$"List:{item.TodoListId.Value}"; }
    /// <summary>
    /// A tombstone stays active while its ExpiresAtUtc text sorts after the current UTC time in "O"
    /// form.
    /// </summary>
    public async Task<bool> HasActiveTombstoneAsync(string taskId) { await InitializeAsync(); await using var connection=new SqliteConnection(_connectionString); await connection.OpenAsync(); await using var command=connection.CreateCommand(); command.CommandText="SELECT COUNT(1) FROM TodoSyncTombstones WHERE TweekTaskId=@task AND ExpiresAtUtc>@now"; command.Parameters.AddWithValue("@task",taskId); command.Parameters.AddWithValue("@now",DateTime.UtcNow.ToString("O",CultureInfo.InvariantCulture)); return Convert.ToInt64(await command.ExecuteScalarAsync(),CultureInfo.InvariantCulture)>0; }
    /// <summary>
    /// Drops tombstones whose expiry has passed; active ones are kept.
    /// </summary>
    public Task CleanupTombstonesAsync() => ExecuteAsync("DELETE FROM TodoSyncTombstones WHERE ExpiresAtUtc<=@now",("@now",DateTime.UtcNow.ToString("O",CultureInfo.InvariantCulture)));
    /// <summary>
    /// Runs one statement on its own connection. Values are bound as given, so callers pass
    /// DBNull.Value rather than null for SQL NULL.
    /// </summary>
    private async Task ExecuteAsync(string sql, params (string name, object value)[] parameters) { await InitializeAsync(); await using var connection=new SqliteConnection(_connectionString); await connection.OpenAsync(); await using var command=connection.CreateCommand(); command.CommandText=sql; foreach(var parameter in parameters) command.Parameters.AddWithValue(parameter.name,parameter.value); await command.ExecuteNonQueryAsync(); }
    /// <summary>
    /// Like ExecuteAsync, but returns the number of rows the statement changed.
    /// </summary>
    private async Task<int> ExecuteCountAsync(string sql, params (string name, object value)[] parameters) { await InitializeAsync(); await using var connection=new SqliteConnection(_connectionString); await connection.OpenAsync(); await using var command=connection.CreateCommand(); command.CommandText=sql; foreach(var parameter in parameters) command.Parameters.AddWithValue(parameter.name,parameter.value); return await command.ExecuteNonQueryAsync(); }
    /// <summary>
    /// Removes the row outright, with no soft delete, outbox entry or tombstone.
    /// </summary>
    public async Task DeleteAsync(long id)
    {
        await InitializeAsync();
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM TodoItems WHERE Id=@id";
        command.Parameters.AddWithValue("@id", id);
        await command.ExecuteNonQueryAsync();
    }
}
