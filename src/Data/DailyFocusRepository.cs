/*
 * Stores and loads a per-date record (gratitude, evening reflection, two prompt statuses) plus
 * three numbered "Big 3" items in a local SQLite file, through two tables keyed by date text.
 * Every public method first calls InitializeAsync, so the tables exist before any query. Each call
 * opens its own connection and disposes it when done, so no connection or transaction is shared
 * between calls. Reads always build a three-slot day with CreateEmptyDay and then overlay whatever
 * rows exist. SaveDayAsync upserts the day row and each item row inside one transaction and writes
 * the timestamps and item Ids back into the caller's object.
 */
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using ProductivityTimesheetApp.Infrastructure;
using ProductivityTimesheetApp.Models;

namespace ProductivityTimesheetApp.Data;

public sealed class DailyFocusRepository : IDailyFocusRepository
{
    /// <summary>
    /// Built once in the constructor and reused by every OpenConnectionAsync call.
    /// </summary>
    private readonly string _connectionString;

    public DailyFocusRepository(string databasePath)
    {
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath
        }.ToString();
    }

    /// <summary>
    /// Safe to run on every call because each statement uses IF NOT EXISTS. The UNIQUE(FocusDate,
    /// Position) constraint is the conflict target that SaveDayAsync's item upsert depends on.
    /// </summary>
    public async Task InitializeAsync()
    {
        await using var connection = await OpenConnectionAsync();
        await using var command = connection.CreateCommand();
        command.CommandText =
            """
            CREATE TABLE IF NOT EXISTS DailyFocusDays (
                FocusDate TEXT PRIMARY KEY,
                Gratitude TEXT NOT NULL DEFAULT '',
                EveningReflection TEXT NOT NULL DEFAULT '',
                MorningPromptStatus TEXT NOT NULL DEFAULT 'Pending',
                EveningPromptStatus TEXT NOT NULL DEFAULT 'Pending',
                CreatedAtUtc TEXT,
                UpdatedAtUtc TEXT
            );

            CREATE TABLE IF NOT EXISTS DailyFocusBig3Items (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                FocusDate TEXT NOT NULL,
                Position INTEGER NOT NULL,
                Text TEXT NOT NULL DEFAULT '',
                IsCompleted INTEGER NOT NULL DEFAULT 0,
                CompletedAtUtc TEXT NULL,
                UpdatedAtUtc TEXT,
                UNIQUE(FocusDate, Position)
            );

            CREATE INDEX IF NOT EXISTS IX_DailyFocusBig3Items_FocusDate
            ON DailyFocusBig3Items (FocusDate);
            """;
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Never returns null: a date with no stored rows comes back as an empty day with three blank
    /// items at positions 1 to 3 and Pending statuses. Only the date part of the argument is used.
    /// </summary>
    public async Task<DailyFocusDay> GetDayAsync(DateTime date)
    {
        await InitializeAsync();

        var day = CreateEmptyDay(date.Date);
        var dateText = SlotTime.FormatDate(day.FocusDate);

        await using var connection = await OpenConnectionAsync();
        await using (var command = connection.CreateCommand())
        {
            command.CommandText =
                """
                SELECT Gratitude, EveningReflection, MorningPromptStatus, EveningPromptStatus, CreatedAtUtc, UpdatedAtUtc
                FROM DailyFocusDays
                WHERE FocusDate = @focusDate;
                """;
            command.Parameters.AddWithValue("@focusDate", dateText);

            await using var reader = await command.ExecuteReaderAsync();
            // A missing day row leaves the defaults from CreateEmptyDay in place, yet stored items
            // are still read below.
            if (await reader.ReadAsync())
            {
                day.Gratitude = reader.GetString(0);
                day.EveningReflection = reader.GetString(1);
                day.MorningPromptStatus = ParsePromptStatus(reader.GetString(2));
                day.EveningPromptStatus = ParsePromptStatus(reader.GetString(3));
                day.CreatedAtUtc = ReadDateTime(reader, 4);
                day.UpdatedAtUtc = ReadDateTime(reader, 5);
            }
        }

        await using (var command = connection.CreateCommand())
        {
            command.CommandText =
                """
                SELECT Id, Position, Text, IsCompleted, CompletedAtUtc, UpdatedAtUtc
                FROM DailyFocusBig3Items
                WHERE FocusDate = @focusDate AND Position BETWEEN 1 AND 3
                ORDER BY Position;
                """;
            command.Parameters.AddWithValue("@focusDate", dateText);

            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var position = reader.GetInt32(1);
                // Maps Position 1..3 to list index 0..2, so Position 3 fills Big3Items[2]. The
                // BETWEEN 1 AND 3 filter keeps the index in range, and the mapping relies on
                // CreateEmptyDay adding the slots in position order.
                var item = day.Big3Items[position - 1];
                item.Id = reader.GetInt64(0);
                item.Text = reader.GetString(2);
                item.IsCompleted = reader.GetInt32(3) != 0;
                item.CompletedAtUtc = ReadDateTime(reader, 4);
                item.UpdatedAtUtc = ReadDateTime(reader, 5);
            }
        }

        return day;
    }

    /// <summary>
    /// Returns only dates that hold some non-blank text, in the day row or in any item. Dates with
    /// nothing typed are left out instead of being filled with empty days, so the result can have
    /// gaps. Throws ArgumentException when the end is before the start.
    /// </summary>
    public async Task<IReadOnlyList<DailyFocusDay>> GetRangeAsync(DateTime startDate, DateTime endDate)
    {
        await InitializeAsync();

        var start = startDate.Date;
        var end = endDate.Date;
        if (end < start)
        {
            throw new ArgumentException("End date must be on or after start date.", nameof(endDate));
        }

        var byDate = new Dictionary<DateTime, DailyFocusDay>();

        await using var connection = await OpenConnectionAsync();
        await using (var command = connection.CreateCommand())
        {
            // TRIM strips tab, LF, CR and space, so a reflection made only of whitespace does not
            // make a date relevant. UNION merges the two sources without duplicates. LEFT JOIN
            // with COALESCE covers dates that have items but no day row and supplies the same
            // defaults as the table definition. BETWEEN compares text, which matches date order
            // only for zero-padded yyyy-MM-dd strings.
            command.CommandText =
                """
                WITH RelevantDates AS (
                    SELECT FocusDate
                    FROM DailyFocusDays
                    WHERE FocusDate BETWEEN @startDate AND @endDate
                      AND (TRIM(Gratitude, char(9) || char(10) || char(13) || ' ') <> ''
                        OR TRIM(EveningReflection, char(9) || char(10) || char(13) || ' ') <> '')
                    UNION
                    SELECT FocusDate
                    FROM DailyFocusBig3Items
                    WHERE FocusDate BETWEEN @startDate AND @endDate
                      AND TRIM(Text, char(9) || char(10) || char(13) || ' ') <> ''
                )
                SELECT r.FocusDate,
                       COALESCE(d.Gratitude, ''),
                       COALESCE(d.EveningReflection, ''),
                       COALESCE(d.MorningPromptStatus, 'Pending'),
                       COALESCE(d.EveningPromptStatus, 'Pending'),
                       d.CreatedAtUtc,
                       d.UpdatedAtUtc
                FROM RelevantDates r
                LEFT JOIN DailyFocusDays d ON d.FocusDate = r.FocusDate
                ORDER BY r.FocusDate;
                """;
            command.Parameters.AddWithValue("@startDate", SlotTime.FormatDate(start));
            command.Parameters.AddWithValue("@endDate", SlotTime.FormatDate(end));

            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Parsing with the exact format throws if a stored FocusDate has another shape.
                var date = DateTime.ParseExact(reader.GetString(0), "yyyy-MM-dd", CultureInfo.InvariantCulture);
                var day = CreateEmptyDay(date);
                day.Gratitude = reader.GetString(1);
                day.EveningReflection = reader.GetString(2);
                day.MorningPromptStatus = ParsePromptStatus(reader.GetString(3));
                day.EveningPromptStatus = ParsePromptStatus(reader.GetString(4));
                day.CreatedAtUtc = ReadDateTime(reader, 5);
                day.UpdatedAtUtc = ReadDateTime(reader, 6);
                byDate[date] = day;
            }
        }

        // With no relevant dates the item query would find nothing to attach to, so it is skipped.
        if (byDate.Count == 0)
        {
            return Array.Empty<DailyFocusDay>();
        }

        await using (var command = connection.CreateCommand())
        {
            // Blank items are not filtered out here, so a relevant day gets every stored slot,
            // including empty ones.
            command.CommandText =
                """
                SELECT Id, FocusDate, Position, Text, IsCompleted, CompletedAtUtc, UpdatedAtUtc
                FROM DailyFocusBig3Items
                WHERE FocusDate BETWEEN @startDate AND @endDate
                  AND Position BETWEEN 1 AND 3
                ORDER BY FocusDate, Position;
                """;
            command.Parameters.AddWithValue("@startDate", SlotTime.FormatDate(start));
            command.Parameters.AddWithValue("@endDate", SlotTime.FormatDate(end));

            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var date = DateTime.ParseExact(reader.GetString(1), "yyyy-MM-dd", CultureInfo.InvariantCulture);
                // Item rows whose date is not in the relevant set are dropped. Such a date has
                // only blank items and no non-blank day text.
                if (byDate.TryGetValue(date, out var day))
                {
                    var position = reader.GetInt32(2);
                    var item = day.Big3Items[position - 1];
                    item.Id = reader.GetInt64(0);
                    item.Text = reader.GetString(3);
                    item.IsCompleted = reader.GetInt32(4) != 0;
                    item.CompletedAtUtc = ReadDateTime(reader, 5);
                    item.UpdatedAtUtc = ReadDateTime(reader, 6);
                }
            }
        }

        // Dictionary enumeration order is not guaranteed, so the days are sorted again by date.
        return byDate.Values.OrderBy(day => day.FocusDate).ToList();
    }

    /// <summary>
    /// Counts only items with non-blank text. The result is (completed, total), e.g. five non-blank
    /// items with two done gives (2, 5). A reversed range matches no rows and yields (0, 0).
    /// </summary>
    public async Task<(int Completed, int Total)> GetBig3SummaryAsync(DateTime startDate, DateTime endDate)
    {
        await InitializeAsync();

        await using var connection = await OpenConnectionAsync();
        await using var command = connection.CreateCommand();
        // An aggregate without GROUP BY returns a single row even when nothing matches. COUNT
        // gives 0 there, but SUM gives NULL, which COALESCE turns into 0 so GetInt32 does not
        // fail. Only IsCompleted = 1 counts, which is the value SaveDayAsync writes for true.
        command.CommandText =
            """
            SELECT
                COUNT(*),
                COALESCE(SUM(CASE WHEN IsCompleted = 1 THEN 1 ELSE 0 END), 0)
            FROM DailyFocusBig3Items
            WHERE FocusDate BETWEEN @startDate AND @endDate
              AND TRIM(Text, char(9) || char(10) || char(13) || ' ') <> '';
            """;
        command.Parameters.AddWithValue("@startDate", SlotTime.FormatDate(startDate));
        command.Parameters.AddWithValue("@endDate", SlotTime.FormatDate(endDate));

        await using var reader = await command.ExecuteReaderAsync();
        return await reader.ReadAsync()
            ? (reader.GetInt32(1), reader.GetInt32(0))
            : (0, 0);
    }

    /// <summary>
    /// Returns a flat list of non-blank items ordered by date and then position. Unlike the day
    /// readers, it builds a new item per row instead of filling fixed slots, so no day objects are
    /// created.
    /// </summary>
    public async Task<IReadOnlyList<DailyFocusBig3Item>> GetBig3ItemsAsync(DateTime startDate, DateTime endDate)
    {
        await InitializeAsync();

        var items = new List<DailyFocusBig3Item>();
        await using var connection = await OpenConnectionAsync();
        await using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT Id, FocusDate, Position, Text, IsCompleted, CompletedAtUtc, UpdatedAtUtc
            FROM DailyFocusBig3Items
            WHERE FocusDate BETWEEN @startDate AND @endDate
              AND TRIM(Text, char(9) || char(10) || char(13) || ' ') <> ''
              AND Position BETWEEN 1 AND 3
            ORDER BY FocusDate, Position;
            """;
        command.Parameters.AddWithValue("@startDate", SlotTime.FormatDate(startDate));
        command.Parameters.AddWithValue("@endDate", SlotTime.FormatDate(endDate));

        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            items.Add(new DailyFocusBig3Item
            {
                Id = reader.GetInt64(0),
                FocusDate = DateTime.ParseExact(reader.GetString(1), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                Position = reader.GetInt32(2),
                Text = reader.GetString(3),
                IsCompleted = reader.GetInt32(4) != 0,
                CompletedAtUtc = ReadDateTime(reader, 5),
                UpdatedAtUtc = ReadDateTime(reader, 6)
            });
        }

        return items;
    }

    /// <summary>
    /// Changes the object passed in. CreatedAtUtc is set only if it was still null, UpdatedAtUtc on
    /// the day and on each item is set to the same instant, and each item receives its database Id.
    /// </summary>
    public async Task SaveDayAsync(DailyFocusDay day)
    {
        await InitializeAsync();

        var now = DateTime.UtcNow;
        day.CreatedAtUtc ??= now;
        day.UpdatedAtUtc = now;

        await using var connection = await OpenConnectionAsync();
        // Holds the day and all item upserts together. If any step throws, the transaction is
        // disposed without commit and is rolled back, so no partial day is stored.
        await using var transaction = await connection.BeginTransactionAsync();

        await using (var dayCommand = connection.CreateCommand())
        {
            // Microsoft.Data.Sqlite requires every command run on a connection with an open
            // transaction to be enlisted in it. The cast is needed because BeginTransactionAsync
            // is typed as DbTransaction.
            dayCommand.Transaction = (SqliteTransaction)transaction;
            // On conflict the update clause leaves CreatedAtUtc out, so the first save's creation
            // time is kept even if the in-memory value differs.
            dayCommand.CommandText =
                """
                INSERT INTO DailyFocusDays (
                    FocusDate, Gratitude, EveningReflection, MorningPromptStatus,
                    EveningPromptStatus, CreatedAtUtc, UpdatedAtUtc)
                VALUES (
                    @focusDate, @gratitude, @eveningReflection, @morningPromptStatus,
                    @eveningPromptStatus, @createdAtUtc, @updatedAtUtc)
                ON CONFLICT(FocusDate) DO UPDATE SET
                    Gratitude = excluded.Gratitude,
                    EveningReflection = excluded.EveningReflection,
                    MorningPromptStatus = excluded.MorningPromptStatus,
                    EveningPromptStatus = excluded.EveningPromptStatus,
                    UpdatedAtUtc = excluded.UpdatedAtUtc;
                """;
            dayCommand.Parameters.AddWithValue("@focusDate", SlotTime.FormatDate(day.FocusDate));
            dayCommand.Parameters.AddWithValue("@gratitude", day.Gratitude);
            dayCommand.Parameters.AddWithValue("@eveningReflection", day.EveningReflection);
            dayCommand.Parameters.AddWithValue("@morningPromptStatus", day.MorningPromptStatus.ToString());
            dayCommand.Parameters.AddWithValue("@eveningPromptStatus", day.EveningPromptStatus.ToString());
            dayCommand.Parameters.AddWithValue("@createdAtUtc", (object?)FormatDateTime(day.CreatedAtUtc) ?? DBNull.Value);
            dayCommand.Parameters.AddWithValue("@updatedAtUtc", (object?)FormatDateTime(day.UpdatedAtUtc) ?? DBNull.Value);
            await dayCommand.ExecuteNonQueryAsync();
        }

        // Writes each item by its own Position. Two items sharing a position would hit the same
        // row, and the later one wins.
        foreach (var item in day.Big3Items)
        {
            item.UpdatedAtUtc = now;
            await using var itemCommand = connection.CreateCommand();
            itemCommand.Transaction = (SqliteTransaction)transaction;
            itemCommand.CommandText =
                """
                INSERT INTO DailyFocusBig3Items (
                    FocusDate, Position, Text, IsCompleted, CompletedAtUtc, UpdatedAtUtc)
                VALUES (
                    @focusDate, @position, @text, @isCompleted, @completedAtUtc, @updatedAtUtc)
                ON CONFLICT(FocusDate, Position) DO UPDATE SET
                    Text = excluded.Text,
                    IsCompleted = excluded.IsCompleted,
                    CompletedAtUtc = excluded.CompletedAtUtc,
                    UpdatedAtUtc = excluded.UpdatedAtUtc;
                """;
            itemCommand.Parameters.AddWithValue("@focusDate", SlotTime.FormatDate(day.FocusDate));
            itemCommand.Parameters.AddWithValue("@position", item.Position);
            itemCommand.Parameters.AddWithValue("@text", item.Text);
            itemCommand.Parameters.AddWithValue("@isCompleted", item.IsCompleted ? 1 : 0);
            itemCommand.Parameters.AddWithValue("@completedAtUtc", (object?)FormatDateTime(item.CompletedAtUtc) ?? DBNull.Value);
            itemCommand.Parameters.AddWithValue("@updatedAtUtc", (object?)FormatDateTime(item.UpdatedAtUtc) ?? DBNull.Value);
            await itemCommand.ExecuteNonQueryAsync();

            // The Id is read back by the unique key instead of from the last insert row id,
            // because an upsert that updates an existing row inserts nothing. This lookup returns
            // the row's Id on both paths.
            await using var idCommand = connection.CreateCommand();
            idCommand.Transaction = (SqliteTransaction)transaction;
            idCommand.CommandText =
                """
                SELECT Id
                FROM DailyFocusBig3Items
                WHERE FocusDate = @focusDate AND Position = @position;
                """;
            idCommand.Parameters.AddWithValue("@focusDate", SlotTime.FormatDate(day.FocusDate));
            idCommand.Parameters.AddWithValue("@position", item.Position);
            item.Id = Convert.ToInt64(await idCommand.ExecuteScalarAsync());
        }

        // Nothing the caller sees as saved is durable until this commit succeeds, although the
        // in-memory timestamps and Ids are already set by then.
        await transaction.CommitAsync();
    }

    /// <summary>
    /// Returns an opened connection that the caller owns and must dispose, as every caller does
    /// with await using.
    /// </summary>
    private async Task<SqliteConnection> OpenConnectionAsync()
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        return connection;
    }

    /// <summary>
    /// Produces exactly three slots at indexes 0 to 2 holding positions 1 to 3. The readers index
    /// into this list directly, so the count and order must stay in step with the BETWEEN 1 AND 3
    /// filters.
    /// </summary>
    private static DailyFocusDay CreateEmptyDay(DateTime date)
    {
        var day = new DailyFocusDay { FocusDate = date.Date };
        for (var position = 1; position <= 3; position++)
        {
            day.Big3Items.Add(new DailyFocusBig3Item
            {
                FocusDate = date.Date,
                Position = position
            });
        }

        return day;
    }

    /// <summary>
    /// Parses case-insensitively, so "pending" maps to Pending. Text that matches no member falls
    /// back to Pending instead of throwing.
    /// </summary>
    private static DailyFocusPromptStatus ParsePromptStatus(string value)
    {
        return Enum.TryParse<DailyFocusPromptStatus>(value, true, out var status)
            ? status
            : DailyFocusPromptStatus.Pending;
    }

    /// <summary>
    /// Yields null for a SQL NULL and also for text that cannot be parsed, so one bad timestamp
    /// does not break a whole read. RoundtripKind keeps the kind written by the "O" format, so a
    /// trailing Z reads back as a UTC value.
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
            out var value)
            ? value
            : null;
    }

    /// <summary>
    /// Converts to UTC before formatting, so a value of Unspecified kind is treated as local time
    /// and shifted. A null input stays null, and the callers turn that into DBNull.
    /// </summary>
    private static string? FormatDateTime(DateTime? value)
    {
        return value?.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
    }
}
