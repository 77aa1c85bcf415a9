/*
 * Stores weekly goals in a SQLite table and reads them back, with each week's goals numbered by a
 * 1-based Position. Every public method first calls InitializeAsync, so the table and index are
 * created on demand and callers need no setup step. Each call opens its own connection, and the
 * caller disposes it. Multi-row changes (saving a week, reordering, deleting with renumbering) run
 * inside one transaction and are committed only at the end. If an exception occurs before the
 * commit, disposing the uncommitted transaction rolls the batch back.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;
using ProductivityTimesheetApp.Infrastructure;
using ProductivityTimesheetApp.Models;

namespace ProductivityTimesheetApp.Data;

public sealed class WeeklyGoalRepository : IWeeklyGoalRepository
{
    private readonly string _connectionString;

    /// <summary>
    /// Creates the folder that holds the database file. A bare file name has no directory part, so
    /// no folder is created for it. The builder produces the connection string, so paths with
    /// special characters are escaped.
    /// </summary>
    public WeeklyGoalRepository(string databasePath)
    {
        var databaseDirectory = Path.GetDirectoryName(databasePath);
        if (!string.IsNullOrWhiteSpace(databaseDirectory))
        {
            Directory.CreateDirectory(databaseDirectory);
        }

        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath
        }.ToString();
    }

    public async Task InitializeAsync()
    {
        await using var connection = await OpenConnectionAsync();
        await using var command = connection.CreateCommand();
        // The CREATE statements use IF NOT EXISTS, so this runs safely before every operation.
        // Existing rows are left alone.
        command.CommandText =
        """
        CREATE TABLE IF NOT EXISTS WeeklyGoals (
            Id INTEGER PRIMARY KEY AUTOINCREMENT,
            WeekStartDate TEXT NOT NULL,
            Position INTEGER NOT NULL,
            Title TEXT NOT NULL,
            Description TEXT NOT NULL DEFAULT '',
            IsCompleted INTEGER NOT NULL DEFAULT 0,
            CompletedAtUtc TEXT NULL,
            CreatedAtUtc TEXT,
            UpdatedAtUtc TEXT
        );

        CREATE INDEX IF NOT EXISTS IX_WeeklyGoals_WeekStartDate
        ON WeeklyGoals (WeekStartDate);
        """;
        await command.ExecuteNonQueryAsync();
    }

    public async Task<IReadOnlyList<WeeklyGoal>> GetWeekAsync(DateTime weekStartDate)
    {
        await InitializeAsync();

        var goals = new List<WeeklyGoal>();

        await using var connection = await OpenConnectionAsync();
        await using var command = connection.CreateCommand();
        // Ties in Position are broken by Id, so goals with equal positions still come back in a
        // stable order.
        command.CommandText =
        """
        SELECT Id, WeekStartDate, Position, Title, Description, IsCompleted,
               CompletedAtUtc, CreatedAtUtc, UpdatedAtUtc
        FROM WeeklyGoals
        WHERE WeekStartDate = @weekStartDate
        ORDER BY Position, Id;
        """;
        command.Parameters.AddWithValue("@weekStartDate", SlotTime.FormatDate(weekStartDate));

        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            goals.Add(new WeeklyGoal
            {
                Id = reader.GetInt64(0),
                WeekStartDate = DateTime.ParseExact(
                    reader.GetString(1),
                    "yyyy-MM-dd",
                    CultureInfo.InvariantCulture),
                Position = reader.GetInt32(2),
                Title = reader.GetString(3),
                Description = reader.GetString(4),
                IsCompleted = reader.GetInt32(5) != 0,
                CompletedAtUtc = ReadDateTime(reader, 6),
                CreatedAtUtc = ReadDateTime(reader, 7),
                UpdatedAtUtc = ReadDateTime(reader, 8)
            });
        }

        return goals;
    }

    public async Task AddAsync(WeeklyGoal goal)
    {
        await InitializeAsync();

        var now = DateTime.UtcNow;
        // A creation time the caller already set is kept, while the update time is always reset to
        // now. Both are written back onto the passed object.
        goal.CreatedAtUtc ??= now;
        goal.UpdatedAtUtc = now;

        await using var connection = await OpenConnectionAsync();
        await using var command = connection.CreateCommand();
        command.CommandText =
        """
        INSERT INTO WeeklyGoals (
            WeekStartDate, Position, Title, Description, IsCompleted,
            CompletedAtUtc, CreatedAtUtc, UpdatedAtUtc)
        VALUES (
            @weekStartDate, @position, @title, @description, @isCompleted,
            @completedAtUtc, @createdAtUtc, @updatedAtUtc);
        SELECT last_insert_rowid();
        """;
        AddGoalParameters(command, goal);
        goal.Id = Convert.ToInt64(await command.ExecuteScalarAsync());
    }

    public async Task SaveAsync(WeeklyGoal goal)
    {
        if (goal.Id == null)
        {
            throw new InvalidOperationException("Weekly goal has not been saved yet.");
        }

        await InitializeAsync();

        goal.UpdatedAtUtc = DateTime.UtcNow;

        await using var connection = await OpenConnectionAsync();
        await using var command = connection.CreateCommand();
        // CreatedAtUtc is not in the SET list, so the original creation time survives updates. If
        // no row has this Id, zero rows change and no error is raised.
        command.CommandText =
        """
        UPDATE WeeklyGoals SET
            WeekStartDate = @weekStartDate,
            Position = @position,
            Title = @title,
            Description = @description,
            IsCompleted = @isCompleted,
            CompletedAtUtc = @completedAtUtc,
            UpdatedAtUtc = @updatedAtUtc
        WHERE Id = @id;
        """;
        AddGoalParameters(command, goal);
        command.Parameters.AddWithValue("@id", goal.Id.Value);
        await command.ExecuteNonQueryAsync();
    }

    public async Task SaveWeekAsync(IReadOnlyList<WeeklyGoal> goals)
    {
        // An empty list returns before touching the database at all.
        if (goals.Count == 0)
        {
            return;
        }

        await InitializeAsync();

        await using var connection = await OpenConnectionAsync();
        await using var transaction = await connection.BeginTransactionAsync();

        for (var index = 0; index < goals.Count; index++)
        {
            var goal = goals[index];
            if (goal.Id == null)
            {
                continue;
            }

            // Position comes from the list index, and goals without an Id still use up an index.
            // For example, [A(id), B(no id), C(id)] saves A as 1 and C as 3.
            goal.Position = index + 1;
            goal.UpdatedAtUtc = DateTime.UtcNow;
            // BeginTransactionAsync returns a DbTransaction, so it is cast to SqliteTransaction
            // for the command helpers.
            await UpdateGoalAsync(connection, (SqliteTransaction)transaction, goal);
        }

        await transaction.CommitAsync();
    }

    /// <summary>
    /// The delete matches only the Id, not the week. The remaining goals of weekStartDate are then
    /// renumbered 1..n in their existing order. For example, positions 1, 2, 3 with the second
    /// deleted become 1, 2.
    /// </summary>
    public async Task DeleteAndNormalizeAsync(long goalId, DateTime weekStartDate)
    {
        await InitializeAsync();

        await using var connection = await OpenConnectionAsync();
        await using var transaction = await connection.BeginTransactionAsync();

        await using (var deleteCommand = connection.CreateCommand())
        {
            deleteCommand.Transaction = (SqliteTransaction)transaction;
            deleteCommand.CommandText = "DELETE FROM WeeklyGoals WHERE Id = @id;";
            deleteCommand.Parameters.AddWithValue("@id", goalId);
            await deleteCommand.ExecuteNonQueryAsync();
        }

        var ids = new List<long>();
        // The reader lives inside this block, so it is closed before the position updates reuse
        // the connection.
        await using (var selectCommand = connection.CreateCommand())
        {
            selectCommand.Transaction = (SqliteTransaction)transaction;
            selectCommand.CommandText =
            """
            SELECT Id
            FROM WeeklyGoals
            WHERE WeekStartDate = @weekStartDate
            ORDER BY Position, Id;
            """;
            selectCommand.Parameters.AddWithValue("@weekStartDate", SlotTime.FormatDate(weekStartDate));

            await using var reader = await selectCommand.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                ids.Add(reader.GetInt64(0));
            }
        }

        await UpdateIdPositionsAsync(connection, (SqliteTransaction)transaction, ids);
        await transaction.CommitAsync();
    }

    /// <summary>
    /// Unlike SaveWeekAsync, this changes only Position and UpdatedAtUtc. It also has no early
    /// return, so an empty list still initializes the table and commits an empty transaction.
    /// </summary>
    public async Task UpdatePositionsAsync(IReadOnlyList<WeeklyGoal> goals)
    {
        await InitializeAsync();

        await using var connection = await OpenConnectionAsync();
        await using var transaction = await connection.BeginTransactionAsync();

        for (var index = 0; index < goals.Count; index++)
        {
            var goal = goals[index];
            if (goal.Id == null)
            {
                continue;
            }

            goal.Position = index + 1;
            goal.UpdatedAtUtc = DateTime.UtcNow;

            await using var command = connection.CreateCommand();
            command.Transaction = (SqliteTransaction)transaction;
            command.CommandText =
            """
            UPDATE WeeklyGoals
            SET Position = @position, UpdatedAtUtc = @updatedAtUtc
            WHERE Id = @id;
            """;
            command.Parameters.AddWithValue("@position", goal.Position);
            command.Parameters.AddWithValue("@updatedAtUtc", (object?)FormatDateTime(goal.UpdatedAtUtc) ?? DBNull.Value);
            command.Parameters.AddWithValue("@id", goal.Id.Value);
            await command.ExecuteNonQueryAsync();
        }

        await transaction.CommitAsync();
    }

    /// <summary>
    /// Callers pass only goals whose Id is set, which the null-forgiving Id! relies on.
    /// </summary>
    private static async Task UpdateGoalAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        WeeklyGoal goal)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
        """
        UPDATE WeeklyGoals SET
            WeekStartDate = @weekStartDate,
            Position = @position,
            Title = @title,
            Description = @description,
            IsCompleted = @isCompleted,
            CompletedAtUtc = @completedAtUtc,
            UpdatedAtUtc = @updatedAtUtc
        WHERE Id = @id;
        """;
        AddGoalParameters(command, goal);
        command.Parameters.AddWithValue("@id", goal.Id!.Value);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Assigns positions 1..n in list order. UpdatedAtUtc is left unchanged here.
    /// </summary>
    private static async Task UpdateIdPositionsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        IReadOnlyList<long> ids)
    {
        for (var index = 0; index < ids.Count; index++)
        {
            var id = ids[index];
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "UPDATE WeeklyGoals SET Position = @position WHERE Id = @id;";
            command.Parameters.AddWithValue("@position", index + 1);
            command.Parameters.AddWithValue("@id", id);
            await command.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Title and Description are trimmed before storage. IsCompleted is stored as 1 or 0, and
    /// GetWeekAsync reads any nonzero value as true. Missing timestamps are sent as DBNull, so the
    /// columns hold SQL NULL.
    /// </summary>
    private static void AddGoalParameters(SqliteCommand command, WeeklyGoal goal)
    {
        command.Parameters.AddWithValue("@weekStartDate", SlotTime.FormatDate(goal.WeekStartDate));
        command.Parameters.AddWithValue("@position", goal.Position);
        command.Parameters.AddWithValue("@title", goal.Title.Trim());
        command.Parameters.AddWithValue("@description", goal.Description.Trim());
        command.Parameters.AddWithValue("@isCompleted", goal.IsCompleted ? 1 : 0);
        command.Parameters.AddWithValue("@completedAtUtc", (object?)FormatDateTime(goal.CompletedAtUtc) ?? DBNull.Value);
        command.Parameters.AddWithValue("@createdAtUtc", (object?)FormatDateTime(goal.CreatedAtUtc) ?? DBNull.Value);
        command.Parameters.AddWithValue("@updatedAtUtc", (object?)FormatDateTime(goal.UpdatedAtUtc) ?? DBNull.Value);
    }

    /// <summary>
    /// The connection is returned already open, and the caller owns it and must dispose it.
    /// </summary>
    private async Task<SqliteConnection> OpenConnectionAsync()
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        return connection;
    }

    /// <summary>
    /// A NULL column or text that fails to parse yields null rather than an exception.
    /// RoundtripKind keeps the Kind from the text, so a value ending in Z comes back as Utc.
    /// </summary>
    private static DateTime? ReadDateTime(SqliteDataReader reader, int ordinal)
    {
        if (reader.IsDBNull(ordinal))
        {
            return null;
        }

        return DateTime.TryParse(
            reader.GetString(ordinal),
            CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind,
            out var dateTime)
                ? dateTime
                : null;
    }

    private static string? FormatDateTime(DateTime? value)
    {
        // ToUniversalTime treats Unspecified values as local time. The "O" format writes a
        // round-trip string ending in Z, which ReadDateTime parses back.
        return value?.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
    }
}
