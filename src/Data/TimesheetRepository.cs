/*
 * Keeps a day's timesheet as 96 fixed 15-minute slots in a SQLite table with one row per date and
 * start time. Every public operation first reruns the repeatable schema setup, then opens its own
 * connection and reads or upserts rows. Reads lay stored rows over a freshly built empty day, so
 * callers always get the full 96-slot grid. Saves go through one shared upsert that also writes
 * the row Id back into the slot, and SlotSaved fires for each slot only after the write, and any
 * transaction, has finished.
 */
using Microsoft.Data.Sqlite;
using System.IO;
using ProductivityTimesheetApp.Infrastructure;
using ProductivityTimesheetApp.Models;

namespace ProductivityTimesheetApp.Data;

public sealed class TimesheetRepository : ITimesheetRepository
{
    /// <summary>
    /// Built once in the constructor from DatabasePath and reused by every OpenConnectionAsync
    /// call.
    /// </summary>
    private readonly string _connectionString;

    /// <summary>
    /// A null path falls back to the default location, and the parent folder is created up front so
    /// the database file has a folder to be opened in.
    /// </summary>
    public TimesheetRepository(string? databasePath = null)
    {
        DatabasePath = databasePath ?? GetDefaultDatabasePath();

        var directory = Path.GetDirectoryName(DatabasePath);
        // A bare file name such as "timesheet.sqlite" gives an empty directory name, so creation
        // is skipped and the file is resolved against the current directory.
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath
        };

        // The builder writes the path as a Data Source entry, so characters in the path such as
        // semicolons are quoted rather than breaking the connection string.
        _connectionString = builder.ToString();
    }

    public string DatabasePath { get; }

    /// <summary>
    /// Safe to repeat, and called at the start of every public operation. The UNIQUE (SlotDate,
    /// StartTime) constraint is what the upsert's ON CONFLICT clause depends on.
    /// </summary>
    public async Task InitializeAsync()
    {
        await using var connection = await OpenConnectionAsync();

        await using var createTableCommand = connection.CreateCommand();
        createTableCommand.CommandText =
            """
            CREATE TABLE IF NOT EXISTS TimesheetSlots (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                SlotDate TEXT NOT NULL,
                StartTime TEXT NOT NULL,
                EndTime TEXT NOT NULL,
                PlannedActivity TEXT NOT NULL DEFAULT '',
                ActualActivity TEXT NOT NULL DEFAULT '',
                Project TEXT NOT NULL DEFAULT '',
                Category TEXT NOT NULL DEFAULT '',
                EnergyLevel TEXT NOT NULL DEFAULT '',
                Status TEXT NOT NULL DEFAULT '',
                OutlookEventId TEXT NOT NULL DEFAULT '',
                PlannedActivitySource TEXT NOT NULL DEFAULT '',
                UNIQUE (SlotDate, StartTime)
            );
            """;
        await createTableCommand.ExecuteNonQueryAsync();

        // CREATE TABLE IF NOT EXISTS leaves an existing table as it is, so these calls add any of
        // the three columns that table lacks; existing rows then read as empty strings.
        await EnsureColumnAsync(connection, "Project", "TEXT NOT NULL DEFAULT ''");
        await EnsureColumnAsync(connection, "OutlookEventId", "TEXT NOT NULL DEFAULT ''");
        await EnsureColumnAsync(connection, "PlannedActivitySource", "TEXT NOT NULL DEFAULT ''");

        // Serves the SlotDate filter in GetDayAsync.
        await using var createIndexCommand = connection.CreateCommand();
        createIndexCommand.CommandText =
            """
            CREATE INDEX IF NOT EXISTS IX_TimesheetSlots_SlotDate
            ON TimesheetSlots (SlotDate);
            """;
        await createIndexCommand.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Builds the empty grid keyed by start time and copies each stored row into the matching slot.
    /// Slots with no row keep the values CreateEmptyDay gave them, such as no Id.
    /// </summary>
    public async Task<IReadOnlyList<TimesheetSlot>> GetDayAsync(DateTime date)
    {
        await InitializeAsync();

        // Drops the time part, so an input of 14:30 on a day matches that day's stored rows and
        // the dates of the empty slots.
        var normalizedDate = date.Date;
        var slotsByStart = CreateEmptyDay(normalizedDate)
            .ToDictionary(slot => slot.StartTime);

        await using var connection = await OpenConnectionAsync();

        await using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT Id, SlotDate, StartTime, EndTime, PlannedActivity, ActualActivity, Project, Category, EnergyLevel, Status, OutlookEventId, PlannedActivitySource
            FROM TimesheetSlots
            WHERE SlotDate = @date
            ORDER BY StartTime;
            """;
        // Must be formatted the same way UpsertSlotAsync writes the date, both through
        // SlotTime.FormatDate, or the equality test finds nothing.
        command.Parameters.AddWithValue("@date", SlotTime.FormatDate(normalizedDate));

        await using var reader = await command.ExecuteReaderAsync();

        while (await reader.ReadAsync())
        {
            // Parsed back to a TimeSpan to match the dictionary key; for example, a row stored for
            // 09:15 lands in the slot at index 37.
            var startTime = SlotTime.Parse(reader.GetString(2));
            // A row whose start is not on the 15-minute grid, such as 09:10, has no slot and is
            // ignored.
            if (!slotsByStart.TryGetValue(startTime, out var slot))
            {
                continue;
            }

            slot.Id = reader.GetInt64(0);
            slot.Date = normalizedDate;
            slot.StartTime = startTime;
            // Taken from the row, so a stored end time overrides the default 15-minute end.
            slot.EndTime = SlotTime.Parse(reader.GetString(3));
            slot.PlannedActivity = reader.GetString(4);
            slot.ActualActivity = reader.GetString(5);
            slot.Project = reader.GetString(6);
            slot.Category = reader.GetString(7);
            slot.EnergyLevel = reader.GetString(8);
            slot.Status = reader.GetString(9);
            slot.OutlookEventId = reader.GetString(10);
            slot.PlannedActivitySource = reader.GetString(11);
        }

        return slotsByStart.Values.OrderBy(slot => slot.StartTime).ToList();
    }

    /// <summary>
    /// Counts each non-blank activity across the planned and actual columns, grouping without
    /// regard to case. Results are sorted by count, highest first, then by name.
    /// </summary>
    public async Task<IReadOnlyList<(string ActivityName, int UsageCount)>> GetActivitySuggestionsAsync()
    {
        await InitializeAsync();

        await using var connection = await OpenConnectionAsync();

        await using var command = connection.CreateCommand();
        // UNION ALL keeps duplicates so that every occurrence counts; plain UNION would collapse
        // them to one.
        command.CommandText =
            """
            SELECT PlannedActivity
            FROM TimesheetSlots
            WHERE TRIM(PlannedActivity) <> ''
            UNION ALL
            SELECT ActualActivity
            FROM TimesheetSlots
            WHERE TRIM(ActualActivity) <> '';
            """;

        var suggestions = new Dictionary<string, (string Value, int UsageCount)>(StringComparer.OrdinalIgnoreCase);

        await using var reader = await command.ExecuteReaderAsync();

        while (await reader.ReadAsync())
        {
            // Trimming merges " Email" with "Email", and the case-insensitive dictionary merges
            // "email" as well.
            var value = reader.GetString(0).Trim();
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            if (suggestions.TryGetValue(value, out var existing))
            {
                // Keeps the first spelling seen; "Email" followed by "email" twice gives ("Email",
                // 3).
                suggestions[value] = (existing.Value, existing.UsageCount + 1);
            }
            else
            {
                suggestions[value] = (value, 1);
            }
        }

        return suggestions.Values
            .OrderByDescending(value => value.UsageCount)
            .ThenBy(value => value.Value, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// A single upsert with no transaction, then the event.
    /// </summary>
    public async Task SaveSlotAsync(TimesheetSlot slot)
    {
        await InitializeAsync();

        await using var connection = await OpenConnectionAsync();
        await UpsertSlotAsync(connection, null, slot);
        SlotSaved?.Invoke(slot);
    }

    /// <summary>
    /// Materialized once so that the same slot objects are written and then reported. All upserts
    /// share one transaction, so a failure before CommitAsync leaves it uncommitted when it is
    /// disposed, and SlotSaved is not raised.
    /// </summary>
    public async Task SaveDayAsync(IEnumerable<TimesheetSlot> slots)
    {
        await InitializeAsync();

        var slotList = slots.ToList();

        await using var connection = await OpenConnectionAsync();
        using var transaction = connection.BeginTransaction();

        foreach (var slot in slotList)
        {
            await UpsertSlotAsync(connection, transaction, slot);
        }

        await transaction.CommitAsync();

        foreach (var slot in slotList)
        {
            SlotSaved?.Invoke(slot);
        }
    }

    /// <summary>
    /// Subscribers receive the same slot object whose Id the upsert has just refreshed.
    /// </summary>
    public event Action<TimesheetSlot>? SlotSaved;

    /// <summary>
    /// Slot upserts and to-do schedule updates commit or fail together in one transaction. Distinct
    /// drops repeated slots, as judged by TimesheetSlot's equality, so that each one is written and
    /// reported once.
    /// </summary>
    public async Task SaveDragAsync(IEnumerable<TimesheetSlot> slots, IReadOnlyList<ProductivityTimesheetApp.Services.TimesheetTodoScheduleChange> todoScheduleChanges)
    {
        await InitializeAsync();
        var slotList = slots.Distinct().ToList();
        await using var connection = await OpenConnectionAsync();
        using var transaction = connection.BeginTransaction();
        foreach (var slot in slotList)
        {
            await UpsertSlotAsync(connection, transaction, slot);
        }

        foreach (var change in todoScheduleChanges)
        {
            await using var command = connection.CreateCommand();
            // Microsoft.Data.Sqlite needs the active transaction assigned explicitly on each
            // command.
            command.Transaction = transaction;
            command.CommandText = "UPDATE TodoItems SET ScheduledDate=@date,ScheduledTime=@time,ScheduledTitle=@title,UpdatedAtUtc=@updated WHERE Id=@id";
            // A null date, time or title writes SQL NULL, clearing that part of the schedule.
            // Dates use yyyy-MM-dd, and times use the TimeSpan "c" format, so 9h15m becomes
            // 09:15:00.
            command.Parameters.AddWithValue("@date", change.ScheduledDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@time", change.ScheduledTime?.ToString("c", System.Globalization.CultureInfo.InvariantCulture) ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@title", change.ScheduledTitle ?? (object)DBNull.Value);
            // Round-trip "O" format gives an ISO 8601 UTC timestamp.
            command.Parameters.AddWithValue("@updated", DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("@id", change.TodoId);
            await command.ExecuteNonQueryAsync();
        }

        await transaction.CommitAsync();
        foreach (var slot in slotList) SlotSaved?.Invoke(slot);
    }

    /// <summary>
    /// 96 = 24 hours × 4 quarter hours. Index 95 starts at 23:45 and ends at 24:00, which is a
    /// TimeSpan of one day.
    /// </summary>
    private static IReadOnlyList<TimesheetSlot> CreateEmptyDay(DateTime date)
    {
        var slots = new List<TimesheetSlot>(96);

        for (var index = 0; index < 96; index++)
        {
            var start = TimeSpan.FromMinutes(index * 15);

            slots.Add(new TimesheetSlot
            {
                Date = date.Date,
                StartTime = start,
                EndTime = start.Add(TimeSpan.FromMinutes(15))
            });
        }

        return slots;
    }

    /// <summary>
    /// Inserts the slot, or updates the row that already has its date and start time. A follow-up
    /// SELECT reads the Id in both cases and stores it on the slot.
    /// </summary>
    private static async Task UpsertSlotAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        TimesheetSlot slot)
    {
        await using var command = connection.CreateCommand();
        // Null when called from SaveSlotAsync, which runs without a transaction.
        command.Transaction = transaction;
        // On conflict, every column except Id and the key pair is overwritten with the incoming
        // values.
        command.CommandText =
            """
            INSERT INTO TimesheetSlots (
                SlotDate,
                StartTime,
                EndTime,
                PlannedActivity,
                ActualActivity,
                Project,
                Category,
                EnergyLevel,
                Status,
                OutlookEventId,
                PlannedActivitySource
            )
            VALUES (
                @date,
                @startTime,
                @endTime,
                @plannedActivity,
                @actualActivity,
                @project,
                @category,
                @energyLevel,
                @status,
                @outlookEventId,
                @plannedActivitySource
            )
            ON CONFLICT (SlotDate, StartTime) DO UPDATE SET
                EndTime = excluded.EndTime,
                PlannedActivity = excluded.PlannedActivity,
                ActualActivity = excluded.ActualActivity,
                Project = excluded.Project,
                Category = excluded.Category,
                EnergyLevel = excluded.EnergyLevel,
                Status = excluded.Status,
                OutlookEventId = excluded.OutlookEventId,
                PlannedActivitySource = excluded.PlannedActivitySource;
            """;

        AddSlotParameters(command, slot);

        await command.ExecuteNonQueryAsync();

        await using var idCommand = connection.CreateCommand();
        idCommand.Transaction = transaction;
        idCommand.CommandText =
            """
            SELECT Id
            FROM TimesheetSlots
            WHERE SlotDate = @date AND StartTime = @startTime;
            """;
        // Uses the same formatting as AddSlotParameters, so the lookup finds the row just written.
        idCommand.Parameters.AddWithValue("@date", SlotTime.FormatDate(slot.Date));
        idCommand.Parameters.AddWithValue("@startTime", SlotTime.Format(slot.StartTime));

        var idValue = await idCommand.ExecuteScalarAsync();
        // Null only if no row matched.
        slot.Id = idValue is null ? null : Convert.ToInt64(idValue);
    }

    private static void AddSlotParameters(SqliteCommand command, TimesheetSlot slot)
    {
        command.Parameters.AddWithValue("@date", SlotTime.FormatDate(slot.Date));
        command.Parameters.AddWithValue("@startTime", SlotTime.Format(slot.StartTime));
        command.Parameters.AddWithValue("@endTime", SlotTime.Format(slot.EndTime));
        command.Parameters.AddWithValue("@plannedActivity", slot.PlannedActivity);
        command.Parameters.AddWithValue("@actualActivity", slot.ActualActivity);
        command.Parameters.AddWithValue("@project", slot.Project);
        command.Parameters.AddWithValue("@category", slot.Category);
        command.Parameters.AddWithValue("@energyLevel", slot.EnergyLevel);
        command.Parameters.AddWithValue("@status", slot.Status);
        command.Parameters.AddWithValue("@outlookEventId", slot.OutlookEventId);
        command.Parameters.AddWithValue("@plannedActivitySource", slot.PlannedActivitySource);
    }

    private static async Task EnsureColumnAsync(SqliteConnection connection, string columnName, string definition)
    {
        await using var pragmaCommand = connection.CreateCommand();
        pragmaCommand.CommandText = "PRAGMA table_info(TimesheetSlots);";

        await using var reader = await pragmaCommand.ExecuteReaderAsync();

        while (await reader.ReadAsync())
        {
            if (string.Equals(reader.GetString(1), columnName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        await using var alterCommand = connection.CreateCommand();
        alterCommand.CommandText = $"ALTER TABLE TimesheetSlots ADD COLUMN {columnName} {definition};";
        await alterCommand.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Each call opens a new connection, and the caller owns and disposes it.
    /// </summary>
    private async Task<SqliteConnection> OpenConnectionAsync()
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        return connection;
    }

    /// <summary>
    /// Used when the constructor gets no path.
    /// </summary>
    private static string GetDefaultDatabasePath()
    {
        return Path.Combine(
            DemoMode.DataDirectory,
            "timesheet.sqlite");
    }
}
