/*
 * Stores goal categories and goals in a SQLite file and maps rows to GoalCategory and Goal
 * objects. Each public method awaits InitializeAsync before it opens a connection. InitializeAsync
 * runs once per instance and, in one transaction, creates the tables, seeds default categories
 * into an empty category table and copies rows from a WeeklyGoals table into Goals. Every call
 * then opens its own connection with foreign keys switched on. Multi-row changes such as
 * reordering or delete-and-renumber run in a transaction so they commit together or not at all.
 * Goal inserts and full updates pass through ValidateGoalAsync, and ReadGoal maps every goal row
 * by ordinals that each goal SELECT must keep in the same order.
 */
namespace ProductivityTimesheetApp.Data;

using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;
using ProductivityTimesheetApp.Infrastructure;
using ProductivityTimesheetApp.Models;
using ProductivityTimesheetApp.Services;

public sealed class GoalRepository : IGoalRepository
{
    /// <summary>
    /// Categories written by SeedCategoriesAsync into an empty GoalCategories table, in this order,
    /// so their positions run 1 to 9. All are flagged protected, which categories added through
    /// AddCategoryAsync never are. ReconcileLegacyWeeklyGoalsForCutoverAsync joins on the name
    /// Other to pick the category for copied weekly goals.
    /// </summary>
    private static readonly (string Name, string Color, bool IsProtected)[] DefaultCategories =
    {
        ("Business", "#93C5FD", true),
        ("Career", "#C4B5FD", true),
        ("Finance", "#86EFAC", true),
        ("Health & Fitness", "#6EE7B7", true),
        ("Family", "#F9A8D4", true),
        ("Personal Development", "#FDE68A", true),
        ("Relationships", "#FCA5A5", true),
        ("Spiritual", "#67E8F9", true),
        ("Other", "#E5E7EB", true)
    };

    /// <summary>
    /// Built once from the database path; OpenConnectionAsync creates a fresh connection from it on
    /// every call.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Lets one caller at a time run the setup in InitializeAsync; other callers wait on it instead
    /// of running the setup in parallel.
    /// </summary>
    private readonly SemaphoreSlim _initializeGate = new(1, 1);
    /// <summary>
    /// Set only after the initialization transaction commits, so a failed setup leaves it false and
    /// the next call tries again.
    /// </summary>
    private bool _isInitialized;

    public GoalRepository(string databasePath)
    {
        // For a bare file name there is no directory part and the creation step is skipped;
        // CreateDirectory does nothing when the folder already exists.
        var directory = Path.GetDirectoryName(databasePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The builder yields a well-formed connection string even when the path holds characters
        // such as spaces or semicolons.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath
        };
        _connectionString = builder.ToString();
    }

    /// <summary>
    /// Runs the one-time setup in this order: schema, seed categories, then the legacy weekly-goal
    /// copy, which needs both the Goals table and the category named Other. The flag is checked
    /// once without the gate as a fast path and again inside it, so callers that queued behind the
    /// first one return without repeating the work.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (_isInitialized)
        {
            return;
        }

        await _initializeGate.WaitAsync();
        try
        {
            if (_isInitialized)
            {
                return;
            }

            await using var connection = await OpenConnectionAsync();
            await using var transaction = (SqliteTransaction)await connection
                .BeginTransactionAsync();

            // All three steps share one transaction. If any of them throws, including the
            // reconciliation mismatch check, the rollback undoes the new tables, seeded categories
            // and copied rows together, and the exception reaches the caller.
            try
            {
                await CreateSchemaAsync(connection, transaction);
                await SeedCategoriesAsync(connection, transaction);
                await ReconcileLegacyWeeklyGoalsForCutoverAsync(connection, transaction);
                await transaction.CommitAsync();
                _isInitialized = true;
            }
            catch
            {
                await transaction.RollbackAsync();
                throw;
            }
        }
        finally
        {
            _initializeGate.Release();
        }
    }

    /// <summary>
    /// Returns active categories, or all of them when includeArchived is true. The flag is bound as
    /// 1 or 0 so that a single WHERE clause covers both cases. Ties in Position fall back to a
    /// case-insensitive name order.
    /// </summary>
    public async Task<IReadOnlyList<GoalCategory>> GetCategoriesAsync(bool includeArchived = false)
    {
        await InitializeAsync();
        var categories = new List<GoalCategory>();

        await using var connection = await OpenConnectionAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT Id, Name, Color, Position, IsProtected, IsArchived, CreatedAtUtc, UpdatedAtUtc
            FROM GoalCategories
            WHERE @includeArchived = 1 OR IsArchived = 0
            ORDER BY Position, Name COLLATE NOCASE;
            """;
        command.Parameters.AddWithValue("@includeArchived", includeArchived ? 1 : 0);

        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            categories.Add(ReadCategory(reader));
        }

        return categories;
    }

    /// <summary>
    /// Inserts a new category and writes the generated Id and the trimmed name back onto the passed
    /// object. Whitespace-only names are rejected before the database is touched. A name that
    /// differs from an existing one only in letter case fails at the UNIQUE NOCASE constraint
    /// instead.
    /// </summary>
    public async Task AddCategoryAsync(GoalCategory category)
    {
        var name = category.Name.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new InvalidOperationException("A goal category name is required.");
        }

        await InitializeAsync();

        var now = DateTime.UtcNow;
        // A creation time the caller supplied is kept; only a missing one is replaced.
        category.CreatedAtUtc ??= now;
        category.UpdatedAtUtc = now;

        await using var connection = await OpenConnectionAsync();
        await using var command = connection.CreateCommand();
        // New rows are always unprotected and unarchived, whatever flags the object carries. The
        // trailing SELECT returns the row id of this insert, which ExecuteScalarAsync reads.
        command.CommandText = """
            INSERT INTO GoalCategories (Name, Color, Position, IsProtected, IsArchived, CreatedAtUtc, UpdatedAtUtc)
            VALUES (@name, @color, @position, 0, 0, @createdAtUtc, @updatedAtUtc);
            SELECT last_insert_rowid();
            """;
        command.Parameters.AddWithValue("@name", name);
        command.Parameters.AddWithValue("@color", category.Color.Trim());
        command.Parameters.AddWithValue("@position", category.Position);
        command.Parameters.AddWithValue("@createdAtUtc", FormatDateTime(category.CreatedAtUtc));
        command.Parameters.AddWithValue("@updatedAtUtc", FormatDateTime(category.UpdatedAtUtc));

        // The trimmed name is assigned before the insert runs, so it stays on the object even if
        // the insert throws.
        category.Name = name;
        // last_insert_rowid is tracked per connection, and this connection belongs to this call
        // only, so it reports this insert.
        category.Id = Convert.ToInt64(await command.ExecuteScalarAsync());
    }

    /// <summary>
    /// Overwrites the name, color, position and archived state of an existing row; IsProtected and
    /// CreatedAtUtc keep their stored values. An Id that matches no row updates nothing and raises
    /// no error.
    /// </summary>
    public async Task SaveCategoryAsync(GoalCategory category)
    {
        if (category.Id is null || string.IsNullOrWhiteSpace(category.Name))
        {
            throw new InvalidOperationException("A saved goal category with a name is required.");
        }

        await InitializeAsync();
        await using var connection = await OpenConnectionAsync();

        category.UpdatedAtUtc = DateTime.UtcNow;
        await using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE GoalCategories
            SET Name = @name, Color = @color, Position = @position,
                IsArchived = @isArchived, UpdatedAtUtc = @updatedAtUtc
            WHERE Id = @id;
            """;
        command.Parameters.AddWithValue("@name", category.Name.Trim());
        command.Parameters.AddWithValue("@color", category.Color.Trim());
        command.Parameters.AddWithValue("@position", category.Position);
        command.Parameters.AddWithValue("@isArchived", category.IsArchived ? 1 : 0);
        command.Parameters.AddWithValue("@updatedAtUtc", FormatDateTime(category.UpdatedAtUtc));
        command.Parameters.AddWithValue("@id", category.Id.Value);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Archives by Id without reading the row first. Because the WHERE clause excludes archived
    /// rows, a zero row count covers both an unknown Id and a row that is already archived.
    /// IsProtected is not consulted here.
    /// </summary>
    public async Task ArchiveCategoryAsync(long categoryId)
    {
        await InitializeAsync();
        await using var connection = await OpenConnectionAsync();

        await using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE GoalCategories
            SET IsArchived = 1, UpdatedAtUtc = @updatedAtUtc
            WHERE Id = @id
              AND IsArchived = 0;
            """;
        command.Parameters.AddWithValue("@updatedAtUtc", FormatDateTime(DateTime.UtcNow));
        command.Parameters.AddWithValue("@id", categoryId);
        var changedRows = await command.ExecuteNonQueryAsync();
        if (changedRows == 0)
        {
            throw new InvalidOperationException("This category is already archived or missing.");
        }
    }

    /// <summary>
    /// Renumbers categories from 1 to match their order in the list and stores the new numbers on
    /// the objects too. Entries without an Id are skipped but still use up an index: for A (Id 5),
    /// B (no Id), C (Id 7) the positions become 1 and 3. All updates commit together; if one fails,
    /// the uncommitted transaction is rolled back when it is disposed.
    /// </summary>
    public async Task UpdateCategoryPositionsAsync(IReadOnlyList<GoalCategory> categories)
    {
        await InitializeAsync();
        await using var connection = await OpenConnectionAsync();
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync();

        for (var index = 0; index < categories.Count; index++)
        {
            if (categories[index].Id is not { } id)
            {
                continue;
            }

            categories[index].Position = index + 1;
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "UPDATE GoalCategories SET Position = @position, UpdatedAtUtc = @updatedAtUtc WHERE Id = @id;";
            command.Parameters.AddWithValue("@position", categories[index].Position);
            command.Parameters.AddWithValue("@updatedAtUtc", FormatDateTime(DateTime.UtcNow));
            command.Parameters.AddWithValue("@id", id);
            await command.ExecuteNonQueryAsync();
        }

        await transaction.CommitAsync();
    }

    /// <summary>
    /// Loads the goals of one horizon whose stored start and end dates equal the given dates
    /// exactly, so both bounds must match the ones used when the goals were saved. A null
    /// categoryId is bound as DBNull, which makes the IS NULL branch true and returns every
    /// category.
    /// </summary>
    public async Task<IReadOnlyList<Goal>> GetPeriodAsync(
        GoalHorizon horizon,
        DateTime periodStartDate,
        DateTime periodEndDate,
        long? categoryId = null)
    {
        await InitializeAsync();
        var goals = new List<Goal>();

        await using var connection = await OpenConnectionAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT Id, Horizon, Title, Description, CategoryId, ParentGoalId,
                   PeriodStartDate, PeriodEndDate, YearlyPeriodMode, YearlyPeriodValue,
                   TargetDate, Position, IsCompleted, CompletedAtUtc, CreatedAtUtc,
                   UpdatedAtUtc, LegacyWeeklyGoalId
            FROM Goals
            WHERE Horizon = @horizon
              AND PeriodStartDate = @periodStartDate
              AND PeriodEndDate = @periodEndDate
              AND (@categoryId IS NULL OR CategoryId = @categoryId)
            ORDER BY Position, Id;
            """;
        // Horizon is stored as the enum member name, the same text that AddGoalParameters writes.
        command.Parameters.AddWithValue("@horizon", horizon.ToString());
        command.Parameters.AddWithValue("@periodStartDate", SlotTime.FormatDate(periodStartDate));
        command.Parameters.AddWithValue("@periodEndDate", SlotTime.FormatDate(periodEndDate));
        command.Parameters.AddWithValue("@categoryId", (object?)categoryId ?? DBNull.Value);

        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            goals.Add(ReadGoal(reader));
        }

        return goals;
    }

    /// <summary>
    /// Delegates to the static overload with no transaction and returns null when the Id is not
    /// found.
    /// </summary>
    public async Task<Goal?> GetByIdAsync(long goalId)
    {
        await InitializeAsync();
        await using var connection = await OpenConnectionAsync();
        return await GetByIdAsync(connection, null, goalId);
    }

    /// <summary>
    /// Dates are compared as text, which sorts in date order for the yyyy-MM-dd form that ReadDate
    /// expects, so the newest periods come first.
    /// </summary>
    public async Task<IReadOnlyList<Goal>> GetAllAsync()
    {
        await InitializeAsync();
        var goals = new List<Goal>();

        await using var connection = await OpenConnectionAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT Id, Horizon, Title, Description, CategoryId, ParentGoalId,
                   PeriodStartDate, PeriodEndDate, YearlyPeriodMode, YearlyPeriodValue,
                   TargetDate, Position, IsCompleted, CompletedAtUtc, CreatedAtUtc,
                   UpdatedAtUtc, LegacyWeeklyGoalId
            FROM Goals
            ORDER BY PeriodStartDate DESC, Position, Id;
            """;

        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            goals.Add(ReadGoal(reader));
        }

        return goals;
    }

    /// <summary>
    /// Returns direct children only; grandchildren are not included.
    /// </summary>
    public async Task<IReadOnlyList<Goal>> GetChildrenAsync(long parentGoalId)
    {
        await InitializeAsync();
        var goals = new List<Goal>();

        await using var connection = await OpenConnectionAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT Id, Horizon, Title, Description, CategoryId, ParentGoalId,
                   PeriodStartDate, PeriodEndDate, YearlyPeriodMode, YearlyPeriodValue,
                   TargetDate, Position, IsCompleted, CompletedAtUtc, CreatedAtUtc,
                   UpdatedAtUtc, LegacyWeeklyGoalId
            FROM Goals
            WHERE ParentGoalId = @parentGoalId
            ORDER BY Position, Id;
            """;
        command.Parameters.AddWithValue("@parentGoalId", parentGoalId);

        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            goals.Add(ReadGoal(reader));
        }

        return goals;
    }

    /// <summary>
    /// Counts direct children without loading them.
    /// </summary>
    public async Task<int> GetChildCountAsync(long parentGoalId)
    {
        await InitializeAsync();
        await using var connection = await OpenConnectionAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM Goals WHERE ParentGoalId = @parentGoalId;";
        command.Parameters.AddWithValue("@parentGoalId", parentGoalId);
        return Convert.ToInt32(await command.ExecuteScalarAsync());
    }

    /// <summary>
    /// Yearly goals are matched on their period mode and value, unlike GetPeriodAsync, which
    /// matches on PeriodStartDate and PeriodEndDate.
    /// </summary>
    public async Task<IReadOnlyList<Goal>> GetYearlyGoalsAsync(
        YearlyPeriodMode periodMode,
        int periodValue,
        long? categoryId = null)
    {
        await InitializeAsync();
        var goals = new List<Goal>();

        await using var connection = await OpenConnectionAsync();
        await using var command = connection.CreateCommand();
        // The literal 'Yearly' must equal GoalHorizon.Yearly.ToString(), because that is how
        // AddGoalParameters stores the horizon.
        command.CommandText = """
            SELECT Id, Horizon, Title, Description, CategoryId, ParentGoalId,
                   PeriodStartDate, PeriodEndDate, YearlyPeriodMode, YearlyPeriodValue,
                   TargetDate, Position, IsCompleted, CompletedAtUtc, CreatedAtUtc,
                   UpdatedAtUtc, LegacyWeeklyGoalId
            FROM Goals
            WHERE Horizon = 'Yearly'
              AND YearlyPeriodMode = @periodMode
              AND YearlyPeriodValue = @periodValue
              AND (@categoryId IS NULL OR CategoryId = @categoryId)
            ORDER BY Position, Id;
            """;
        command.Parameters.AddWithValue("@periodMode", periodMode.ToString());
        command.Parameters.AddWithValue("@periodValue", periodValue);
        command.Parameters.AddWithValue("@categoryId", (object?)categoryId ?? DBNull.Value);

        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            goals.Add(ReadGoal(reader));
        }

        return goals;
    }

    /// <summary>
    /// Validates the goal, then inserts it and sets the generated Id on the object. Validation runs
    /// before timestamps are assigned, so a rejected goal is left unchanged. The insert also writes
    /// LegacyWeeklyGoalId, which must be unique across Goals.
    /// </summary>
    public async Task AddAsync(Goal goal)
    {
        await InitializeAsync();
        await using var connection = await OpenConnectionAsync();
        await ValidateGoalAsync(connection, null, goal);

        var now = DateTime.UtcNow;
        goal.CreatedAtUtc ??= now;
        goal.UpdatedAtUtc = now;

        await using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO Goals (
                Horizon, Title, Description, CategoryId, ParentGoalId, PeriodStartDate,
                PeriodEndDate, YearlyPeriodMode, YearlyPeriodValue, TargetDate, Position,
                IsCompleted, CompletedAtUtc, CreatedAtUtc, UpdatedAtUtc, LegacyWeeklyGoalId)
            VALUES (
                @horizon, @title, @description, @categoryId, @parentGoalId, @periodStartDate,
                @periodEndDate, @yearlyPeriodMode, @yearlyPeriodValue, @targetDate, @position,
                @isCompleted, @completedAtUtc, @createdAtUtc, @updatedAtUtc, @legacyWeeklyGoalId);
            SELECT last_insert_rowid();
            """;
        AddGoalParameters(command, goal);
        goal.Id = Convert.ToInt64(await command.ExecuteScalarAsync());
    }

    /// <summary>
    /// Rewrites every editable column of an existing goal after the same validation as AddAsync.
    /// CreatedAtUtc and LegacyWeeklyGoalId are not in the SET list, so they keep their stored
    /// values. An Id with no matching row changes nothing and raises no error.
    /// </summary>
    public async Task SaveAsync(Goal goal)
    {
        if (goal.Id is null)
        {
            throw new InvalidOperationException("Goal has not been saved yet.");
        }

        await InitializeAsync();
        await using var connection = await OpenConnectionAsync();
        await ValidateGoalAsync(connection, null, goal);

        goal.UpdatedAtUtc = DateTime.UtcNow;
        await using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE Goals SET
                Horizon = @horizon, Title = @title, Description = @description,
                CategoryId = @categoryId, ParentGoalId = @parentGoalId,
                PeriodStartDate = @periodStartDate, PeriodEndDate = @periodEndDate,
                YearlyPeriodMode = @yearlyPeriodMode, YearlyPeriodValue = @yearlyPeriodValue,
                TargetDate = @targetDate, Position = @position, IsCompleted = @isCompleted,
                CompletedAtUtc = @completedAtUtc, UpdatedAtUtc = @updatedAtUtc
            WHERE Id = @id;
            """;
        AddGoalParameters(command, goal);
        command.Parameters.AddWithValue("@id", goal.Id.Value);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Saves a whole ordered list and gives each saved goal its list index plus one as its
    /// position. Goals without an Id are skipped but keep their index slot. An empty list returns
    /// before initialization. Validation runs inside the transaction, so parent checks see rows
    /// already written for earlier goals in the list. A validation failure leaves the transaction
    /// uncommitted, and it is rolled back on disposal, but Position and UpdatedAtUtc already set on
    /// earlier objects stay changed in memory.
    /// </summary>
    public async Task SavePeriodAsync(IReadOnlyList<Goal> goals)
    {
        if (goals.Count is 0)
        {
            return;
        }

        await InitializeAsync();
        await using var connection = await OpenConnectionAsync();
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync();

        for (var index = 0; index < goals.Count; index++)
        {
            var goal = goals[index];
            if (goal.Id is null)
            {
                continue;
            }

            goal.Position = index + 1;
            goal.UpdatedAtUtc = DateTime.UtcNow;
            await ValidateGoalAsync(connection, transaction, goal);
            await UpdateGoalAsync(connection, transaction, goal);
        }

        await transaction.CommitAsync();
    }

    /// <summary>
    /// Children of the deleted goal are detached first, in the same transaction, so they remain as
    /// top-level goals. A missing Id deletes nothing and does not throw.
    /// </summary>
    public async Task DeleteAsync(long goalId)
    {
        await InitializeAsync();
        await using var connection = await OpenConnectionAsync();
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync();
        await UnlinkAndDeleteAsync(connection, transaction, goalId);
        await transaction.CommitAsync();
    }

    /// <summary>
    /// Deletes a goal, then closes the gap it leaves in the numbering of its period. The
    /// renumbering selects every goal of the given horizon and dates, regardless of category. The
    /// given period is not checked against the deleted goal's own period.
    /// </summary>
    public async Task DeleteAndNormalizeAsync(
        long goalId,
        GoalHorizon horizon,
        DateTime periodStartDate,
        DateTime periodEndDate)
    {
        await InitializeAsync();
        await using var connection = await OpenConnectionAsync();
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync();

        await UnlinkAndDeleteAsync(connection, transaction, goalId);

        // The ids are collected and the reader is closed before any update runs, so the updates do
        // not interleave with an open reader on the same connection.
        var remainingIds = new List<long>();
        await using (var select = connection.CreateCommand())
        {
            select.Transaction = transaction;
            select.CommandText = """
                SELECT Id FROM Goals
                WHERE Horizon = @horizon
                  AND PeriodStartDate = @periodStartDate
                  AND PeriodEndDate = @periodEndDate
                ORDER BY Position, Id;
                """;
            select.Parameters.AddWithValue("@horizon", horizon.ToString());
            select.Parameters.AddWithValue("@periodStartDate", SlotTime.FormatDate(periodStartDate));
            select.Parameters.AddWithValue("@periodEndDate", SlotTime.FormatDate(periodEndDate));
            await using var reader = await select.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                remainingIds.Add(reader.GetInt64(0));
            }
        }

        // Positions are reassigned 1..n in their existing order: stored positions 1, 2, 4, 5
        // become 1, 2, 3, 4. This renumbering does not touch UpdatedAtUtc.
        for (var index = 0; index < remainingIds.Count; index++)
        {
            await using var update = connection.CreateCommand();
            update.Transaction = transaction;
            update.CommandText = "UPDATE Goals SET Position = @position WHERE Id = @id;";
            update.Parameters.AddWithValue("@position", index + 1);
            update.Parameters.AddWithValue("@id", remainingIds[index]);
            await update.ExecuteNonQueryAsync();
        }

        await transaction.CommitAsync();
    }

    /// <summary>
    /// Uses the same 1-based renumbering as UpdateCategoryPositionsAsync and also refreshes
    /// UpdatedAtUtc on each object and row. Unlike SavePeriodAsync, it writes only those two
    /// columns and skips validation.
    /// </summary>
    public async Task UpdatePositionsAsync(IReadOnlyList<Goal> goals)
    {
        await InitializeAsync();
        await using var connection = await OpenConnectionAsync();
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync();

        for (var index = 0; index < goals.Count; index++)
        {
            if (goals[index].Id is not { } id)
            {
                continue;
            }

            goals[index].Position = index + 1;
            goals[index].UpdatedAtUtc = DateTime.UtcNow;
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "UPDATE Goals SET Position = @position, UpdatedAtUtc = @updatedAtUtc WHERE Id = @id;";
            command.Parameters.AddWithValue("@position", goals[index].Position);
            command.Parameters.AddWithValue("@updatedAtUtc", FormatDateTime(goals[index].UpdatedAtUtc));
            command.Parameters.AddWithValue("@id", id);
            await command.ExecuteNonQueryAsync();
        }

        await transaction.CommitAsync();
    }

    /// <summary>
    /// Yearly counterpart of DeleteAndNormalizeAsync. After the delete, goals that share the period
    /// mode and value are renumbered from 1 in their current order, across all categories.
    /// </summary>
    public async Task DeleteAndNormalizeYearlyAsync(
        long goalId,
        YearlyPeriodMode periodMode,
        int periodValue)
    {
        await InitializeAsync();
        await using var connection = await OpenConnectionAsync();
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync();

        await UnlinkAndDeleteAsync(connection, transaction, goalId);

        var remainingIds = new List<long>();
        await using (var select = connection.CreateCommand())
        {
            select.Transaction = transaction;
            select.CommandText = """
                SELECT Id FROM Goals
                WHERE Horizon = 'Yearly'
                  AND YearlyPeriodMode = @periodMode
                  AND YearlyPeriodValue = @periodValue
                ORDER BY Position, Id;
                """;
            select.Parameters.AddWithValue("@periodMode", periodMode.ToString());
            select.Parameters.AddWithValue("@periodValue", periodValue);
            await using var reader = await select.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                remainingIds.Add(reader.GetInt64(0));
            }
        }

        for (var index = 0; index < remainingIds.Count; index++)
        {
            await using var update = connection.CreateCommand();
            update.Transaction = transaction;
            update.CommandText = "UPDATE Goals SET Position = @position WHERE Id = @id;";
            update.Parameters.AddWithValue("@position", index + 1);
            update.Parameters.AddWithValue("@id", remainingIds[index]);
            await update.ExecuteNonQueryAsync();
        }

        await transaction.CommitAsync();
    }

    /// <summary>
    /// Every statement uses IF NOT EXISTS, so running it again on an existing database does
    /// nothing. It never alters a table that already exists with different columns.
    /// </summary>
    private static async Task CreateSchemaAsync(
        SqliteConnection connection,
        SqliteTransaction transaction)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The UNIQUE on LegacyWeeklyGoalId is what the ON CONFLICT clause of the weekly-goal copy
        // relies on. ON DELETE SET NULL on ParentGoalId and the CategoryId reference are enforced
        // only because OpenConnectionAsync turns foreign keys on, so a category still used by a
        // goal cannot be deleted. The indexes match the filter and sort columns of the period,
        // yearly and child queries.
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS GoalCategories (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Name TEXT NOT NULL COLLATE NOCASE UNIQUE,
                Color TEXT NOT NULL DEFAULT '#E5E7EB',
                Position INTEGER NOT NULL,
                IsProtected INTEGER NOT NULL DEFAULT 0,
                IsArchived INTEGER NOT NULL DEFAULT 0,
                CreatedAtUtc TEXT,
                UpdatedAtUtc TEXT
            );

            CREATE TABLE IF NOT EXISTS Goals (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Horizon TEXT NOT NULL,
                Title TEXT NOT NULL,
                Description TEXT NOT NULL DEFAULT '',
                CategoryId INTEGER NOT NULL,
                ParentGoalId INTEGER NULL,
                PeriodStartDate TEXT NOT NULL,
                PeriodEndDate TEXT NOT NULL,
                YearlyPeriodMode TEXT NULL,
                YearlyPeriodValue INTEGER NULL,
                TargetDate TEXT NULL,
                Position INTEGER NOT NULL,
                IsCompleted INTEGER NOT NULL DEFAULT 0,
                CompletedAtUtc TEXT NULL,
                CreatedAtUtc TEXT,
                UpdatedAtUtc TEXT,
                LegacyWeeklyGoalId INTEGER NULL UNIQUE,
                FOREIGN KEY (CategoryId) REFERENCES GoalCategories(Id),
                FOREIGN KEY (ParentGoalId) REFERENCES Goals(Id) ON DELETE SET NULL
            );

            CREATE TABLE IF NOT EXISTS GoalMigrations (
                Name TEXT PRIMARY KEY,
                AppliedAtUtc TEXT NOT NULL
            );

            CREATE INDEX IF NOT EXISTS IX_Goals_Horizon_Period
            ON Goals (Horizon, PeriodStartDate, PeriodEndDate);
            CREATE INDEX IF NOT EXISTS IX_Goals_CategoryId ON Goals (CategoryId);
            CREATE INDEX IF NOT EXISTS IX_Goals_ParentGoalId ON Goals (ParentGoalId);
            CREATE INDEX IF NOT EXISTS IX_Goals_PeriodOrder
            ON Goals (Horizon, PeriodStartDate, PeriodEndDate, Position);
            CREATE INDEX IF NOT EXISTS IX_Goals_YearlyModeValue
            ON Goals (Horizon, YearlyPeriodMode, YearlyPeriodValue, Position);
            """;
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Seeds only when the category table is completely empty. After the first run, or once any
    /// category exists, nothing is added again, even if the defaults were renamed or archived.
    /// </summary>
    private static async Task SeedCategoriesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction)
    {
        await using var countCommand = connection.CreateCommand();
        countCommand.Transaction = transaction;
        countCommand.CommandText = "SELECT COUNT(*) FROM GoalCategories;";
        var count = Convert.ToInt32(await countCommand.ExecuteScalarAsync());
        if (count > 0)
        {
            return;
        }

        // One timestamp string is shared, so every seeded row gets identical created and updated
        // times.
        var now = FormatDateTime(DateTime.UtcNow);
        for (var index = 0; index < DefaultCategories.Length; index++)
        {
            var category = DefaultCategories[index];
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
                INSERT INTO GoalCategories (Name, Color, Position, IsProtected, IsArchived, CreatedAtUtc, UpdatedAtUtc)
                VALUES (@name, @color, @position, @isProtected, 0, @now, @now);
                """;
            command.Parameters.AddWithValue("@name", category.Name);
            command.Parameters.AddWithValue("@color", category.Color);
            command.Parameters.AddWithValue("@position", index + 1);
            command.Parameters.AddWithValue("@isProtected", category.IsProtected ? 1 : 0);
            command.Parameters.AddWithValue("@now", now);
            await command.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Copies rows from a WeeklyGoals table, when the database has one, into Goals as weekly goals,
    /// then verifies the copy. It finishes by recording a marker so later initializations skip all
    /// of this. The marker is written even when no WeeklyGoals table exists, so the check runs only
    /// once per database.
    /// </summary>
    private static async Task ReconcileLegacyWeeklyGoalsForCutoverAsync(
        SqliteConnection connection,
        SqliteTransaction transaction)
    {
        await using (var markerCommand = connection.CreateCommand())
        {
            markerCommand.Transaction = transaction;
            markerCommand.CommandText = """
                SELECT COUNT(*) FROM GoalMigrations WHERE Name = 'G3WeeklyGoalsCutover';
                """;
            if (Convert.ToInt32(await markerCommand.ExecuteScalarAsync()) > 0)
            {
                return;
            }
        }

        await using var tableCommand = connection.CreateCommand();
        tableCommand.Transaction = transaction;
        tableCommand.CommandText = """
            SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'WeeklyGoals';
            """;
        // sqlite_master lists the tables of the database; a count of zero means there is nothing
        // to copy.
        if (Convert.ToInt32(await tableCommand.ExecuteScalarAsync()) > 0)
        {
            await using (var copyCommand = connection.CreateCommand())
            {
                copyCommand.Transaction = transaction;
                // The cross join gives each legacy row the category named Other, one row per
                // legacy goal because category names are unique; the NOCASE collation also lets a
                // differently cased Other match. If no such category exists, nothing is copied and
                // the check below counts every legacy row as a mismatch. The end date is six days
                // after the week start, so a week starting on the 1st ends on the 7th. On a
                // conflict, the upsert refreshes the copied fields but leaves CategoryId and
                // ParentGoalId as stored.
                copyCommand.CommandText = """
                    INSERT INTO Goals (
                        Horizon, Title, Description, CategoryId, ParentGoalId, PeriodStartDate,
                        PeriodEndDate, YearlyPeriodMode, YearlyPeriodValue, TargetDate, Position,
                        IsCompleted, CompletedAtUtc, CreatedAtUtc, UpdatedAtUtc, LegacyWeeklyGoalId)
                    SELECT
                        'Weekly', w.Title, w.Description, c.Id, NULL, w.WeekStartDate,
                        date(w.WeekStartDate, '+6 days'), NULL, NULL, NULL, w.Position,
                        w.IsCompleted, w.CompletedAtUtc, w.CreatedAtUtc, w.UpdatedAtUtc, w.Id
                    FROM WeeklyGoals w
                    CROSS JOIN GoalCategories c
                    WHERE c.Name = 'Other'
                    ON CONFLICT(LegacyWeeklyGoalId) DO UPDATE SET
                        Horizon = excluded.Horizon,
                        Title = excluded.Title,
                        Description = excluded.Description,
                        PeriodStartDate = excluded.PeriodStartDate,
                        PeriodEndDate = excluded.PeriodEndDate,
                        Position = excluded.Position,
                        IsCompleted = excluded.IsCompleted,
                        CompletedAtUtc = excluded.CompletedAtUtc,
                        CreatedAtUtc = excluded.CreatedAtUtc,
                        UpdatedAtUtc = excluded.UpdatedAtUtc;
                    """;
                await copyCommand.ExecuteNonQueryAsync();

                // Counts legacy rows that have no matching goal or that differ in any field. IS
                // NOT is used for nullable columns so that two nulls count as equal, and <> is
                // used where the Goals column is NOT NULL.
                var mismatchCount = await ExecuteCountAsync(
                    connection,
                    transaction,
                    """
                    SELECT COUNT(*)
                    FROM WeeklyGoals w
                    LEFT JOIN Goals g ON g.LegacyWeeklyGoalId = w.Id
                    WHERE g.Id IS NULL
                       OR g.Horizon <> 'Weekly'
                       OR g.Title IS NOT w.Title
                       OR g.Description IS NOT w.Description
                       OR g.PeriodStartDate IS NOT w.WeekStartDate
                       OR g.PeriodEndDate IS NOT date(w.WeekStartDate, '+6 days')
                       OR g.Position <> w.Position
                       OR g.IsCompleted <> w.IsCompleted
                       OR g.CompletedAtUtc IS NOT w.CompletedAtUtc
                       OR g.CreatedAtUtc IS NOT w.CreatedAtUtc
                       OR g.UpdatedAtUtc IS NOT w.UpdatedAtUtc;
                    """);
                // Throwing here rolls back the whole initialization, including the copy and the
                // schema, and leaves no marker, so the next call to InitializeAsync tries again.
                if (mismatchCount > 0)
                {
                    throw new InvalidOperationException(
                        $"Weekly Goals reconciliation failed. {mismatchCount} legacy rows did not match.");
                }
            }
        }

        // GoalMigrations.Name is the primary key, so this marker can exist only once; the early
        // return above keeps it from being inserted a second time.
        await using var markComplete = connection.CreateCommand();
        markComplete.Transaction = transaction;
        markComplete.CommandText = """
            INSERT INTO GoalMigrations (Name, AppliedAtUtc) VALUES ('G3WeeklyGoalsCutover', @appliedAtUtc);
            """;
        markComplete.Parameters.AddWithValue("@appliedAtUtc", FormatDateTime(DateTime.UtcNow));
        await markComplete.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Transaction-bound form of the UPDATE in SaveAsync, used by SavePeriodAsync. Callers must
    /// skip goals without an Id, because the null-forgiving access throws for them.
    /// </summary>
    private static async Task UpdateGoalAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        Goal goal)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            UPDATE Goals SET
                Horizon = @horizon, Title = @title, Description = @description,
                CategoryId = @categoryId, ParentGoalId = @parentGoalId,
                PeriodStartDate = @periodStartDate, PeriodEndDate = @periodEndDate,
                YearlyPeriodMode = @yearlyPeriodMode, YearlyPeriodValue = @yearlyPeriodValue,
                TargetDate = @targetDate, Position = @position, IsCompleted = @isCompleted,
                CompletedAtUtc = @completedAtUtc, UpdatedAtUtc = @updatedAtUtc
            WHERE Id = @id;
            """;
        AddGoalParameters(command, goal);
        command.Parameters.AddWithValue("@id", goal.Id!.Value);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Clears ParentGoalId on direct children and stamps their UpdatedAtUtc, then deletes the goal.
    /// The schema's ON DELETE SET NULL would also clear the link, but it would not update the
    /// timestamp. Both commands run in the caller's transaction, and the caller commits it.
    /// </summary>
    private static async Task UnlinkAndDeleteAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long goalId)
    {
        await using var unlink = connection.CreateCommand();
        unlink.Transaction = transaction;
        unlink.CommandText = "UPDATE Goals SET ParentGoalId = NULL, UpdatedAtUtc = @now WHERE ParentGoalId = @id;";
        unlink.Parameters.AddWithValue("@now", FormatDateTime(DateTime.UtcNow));
        unlink.Parameters.AddWithValue("@id", goalId);
        await unlink.ExecuteNonQueryAsync();

        await using var delete = connection.CreateCommand();
        delete.Transaction = transaction;
        delete.CommandText = "DELETE FROM Goals WHERE Id = @id;";
        delete.Parameters.AddWithValue("@id", goalId);
        await delete.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Runs a scalar COUNT query inside the given transaction and converts the result to int.
    /// </summary>
    private static async Task<int> ExecuteCountAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string sql)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        return Convert.ToInt32(await command.ExecuteScalarAsync());
    }

    /// <summary>
    /// Throws InvalidOperationException on the first broken rule, in this order: non-blank title,
    /// end not before start, yearly metadata present exactly for yearly goals, then the parent
    /// rules. Category existence is not checked here; a CategoryId with no row is left to the
    /// foreign key constraint when the row is written.
    /// </summary>
    private static async Task ValidateGoalAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        Goal goal)
    {
        if (string.IsNullOrWhiteSpace(goal.Title))
        {
            throw new InvalidOperationException("A goal title is required.");
        }

        // Only the date parts are compared, so a start and end on the same day with different
        // times passes.
        if (goal.PeriodEndDate.Date < goal.PeriodStartDate.Date)
        {
            throw new InvalidOperationException("Goal period end must not be before its start.");
        }

        // Yearly goals need both a mode and a value, and every other horizon must have neither. A
        // weekly goal with YearlyPeriodValue set, for example, fails the next check.
        if (goal.Horizon is GoalHorizon.Yearly
            && (goal.YearlyPeriodMode is null || goal.YearlyPeriodValue is null))
        {
            throw new InvalidOperationException("Yearly goals require a yearly period mode and value.");
        }

        if (goal.Horizon is not GoalHorizon.Yearly
            && (goal.YearlyPeriodMode is not null || goal.YearlyPeriodValue is not null))
        {
            throw new InvalidOperationException("Only yearly goals may have yearly period metadata.");
        }

        if (goal.ParentGoalId is null)
        {
            return;
        }

        // For a new goal the Id is null, so this comparison is false, and only the walk below can
        // catch a link back to it.
        if (goal.Id == goal.ParentGoalId)
        {
            throw new InvalidOperationException("A goal cannot be its own parent.");
        }

        // The parent is read from the database, through the transaction when one is given.
        // In-memory edits to other goals that have not been written yet are not seen.
        var parent = await GetByIdAsync(connection, transaction, goal.ParentGoalId.Value)
            ?? throw new InvalidOperationException("The selected parent goal does not exist.");
        // GoalHierarchyService.CanBeParent decides which horizon pairs are allowed.
        if (!GoalHierarchyService.CanBeParent(goal.Horizon, parent.Horizon))
        {
            throw new InvalidOperationException("The selected parent goal has an incompatible horizon.");
        }

        // Walks upward from the parent through stored ParentGoalId links and stops at a goal with
        // no parent. It throws if the chain reaches the goal being saved or revisits an Id. Saving
        // goal 3 with parent 5, when goal 5's parent is 3, gives nextId 3, which equals goal.Id. A
        // chain 5 → 6 → 5 is caught when 6 comes up a second time, because the parent itself is
        // not seeded into the set.
        var visited = new HashSet<long>();
        var cursor = parent;
        while (cursor.ParentGoalId is not null)
        {
            var nextId = cursor.ParentGoalId.Value;
            if (!visited.Add(nextId) || nextId == goal.Id)
            {
                throw new InvalidOperationException("Goal links cannot contain a cycle.");
            }

            cursor = await GetByIdAsync(connection, transaction, nextId)
                ?? throw new InvalidOperationException("A linked parent goal does not exist.");
        }
    }

    /// <summary>
    /// Shared lookup used by the public GetByIdAsync and by validation. With a transaction it sees
    /// uncommitted writes made earlier in that transaction. It returns null when no row has the Id.
    /// </summary>
    private static async Task<Goal?> GetByIdAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        long goalId)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT Id, Horizon, Title, Description, CategoryId, ParentGoalId,
                   PeriodStartDate, PeriodEndDate, YearlyPeriodMode, YearlyPeriodValue,
                   TargetDate, Position, IsCompleted, CompletedAtUtc, CreatedAtUtc,
                   UpdatedAtUtc, LegacyWeeklyGoalId
            FROM Goals WHERE Id = @id;
            """;
        command.Parameters.AddWithValue("@id", goalId);
        await using var reader = await command.ExecuteReaderAsync();
        return await reader.ReadAsync() ? ReadGoal(reader) : null;
    }

    /// <summary>
    /// Maps a row by ordinal, so the column list of every goal SELECT here must keep this exact
    /// order. Enum text is parsed case-insensitively and an unknown value throws. Nullable columns
    /// go through the Read helpers, which turn NULL into null.
    /// </summary>
    private static Goal ReadGoal(SqliteDataReader reader)
    {
        return new Goal
        {
            Id = reader.GetInt64(0),
            Horizon = Enum.Parse<GoalHorizon>(reader.GetString(1), true),
            Title = reader.GetString(2),
            Description = reader.GetString(3),
            CategoryId = reader.GetInt64(4),
            ParentGoalId = ReadInt64(reader, 5),
            PeriodStartDate = ReadDate(reader, 6),
            PeriodEndDate = ReadDate(reader, 7),
            YearlyPeriodMode = ReadEnum<YearlyPeriodMode>(reader, 8),
            YearlyPeriodValue = ReadInt32(reader, 9),
            TargetDate = ReadNullableDate(reader, 10),
            Position = reader.GetInt32(11),
            IsCompleted = reader.GetInt32(12) != 0,
            CompletedAtUtc = ReadDateTime(reader, 13),
            CreatedAtUtc = ReadDateTime(reader, 14),
            UpdatedAtUtc = ReadDateTime(reader, 15),
            LegacyWeeklyGoalId = ReadInt64(reader, 16)
        };
    }

    /// <summary>
    /// The ordinals follow the column order of the SELECT in GetCategoriesAsync.
    /// </summary>
    private static GoalCategory ReadCategory(SqliteDataReader reader)
    {
        return new GoalCategory
        {
            Id = reader.GetInt64(0),
            Name = reader.GetString(1),
            Color = reader.GetString(2),
            Position = reader.GetInt32(3),
            IsProtected = reader.GetInt32(4) != 0,
            IsArchived = reader.GetInt32(5) != 0,
            CreatedAtUtc = ReadDateTime(reader, 6),
            UpdatedAtUtc = ReadDateTime(reader, 7)
        };
    }

    /// <summary>
    /// Binds the columns that the goal INSERT and UPDATE statements share. Title and description
    /// are trimmed on the way in, and each optional value is bound as DBNull when it is null.
    /// Horizon and YearlyPeriodMode are stored as enum names, which ReadGoal and the 'Yearly'
    /// literal in the queries rely on.
    /// </summary>
    private static void AddGoalParameters(SqliteCommand command, Goal goal)
    {
        command.Parameters.AddWithValue("@horizon", goal.Horizon.ToString());
        command.Parameters.AddWithValue("@title", goal.Title.Trim());
        command.Parameters.AddWithValue("@description", goal.Description.Trim());
        command.Parameters.AddWithValue("@categoryId", goal.CategoryId);
        command.Parameters.AddWithValue("@parentGoalId", (object?)goal.ParentGoalId ?? DBNull.Value);
        command.Parameters.AddWithValue("@periodStartDate", SlotTime.FormatDate(goal.PeriodStartDate));
        command.Parameters.AddWithValue("@periodEndDate", SlotTime.FormatDate(goal.PeriodEndDate));
        command.Parameters.AddWithValue("@yearlyPeriodMode", goal.YearlyPeriodMode?.ToString() ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@yearlyPeriodValue", (object?)goal.YearlyPeriodValue ?? DBNull.Value);
        command.Parameters.AddWithValue("@targetDate", FormatDate(goal.TargetDate) ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@position", goal.Position);
        command.Parameters.AddWithValue("@isCompleted", goal.IsCompleted ? 1 : 0);
        command.Parameters.AddWithValue("@completedAtUtc", FormatDateTime(goal.CompletedAtUtc) ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@createdAtUtc", FormatDateTime(goal.CreatedAtUtc) ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@updatedAtUtc", FormatDateTime(goal.UpdatedAtUtc) ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@legacyWeeklyGoalId", (object?)goal.LegacyWeeklyGoalId ?? DBNull.Value);
    }

    private async Task<SqliteConnection> OpenConnectionAsync()
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA foreign_keys = ON;";
        await command.ExecuteNonQueryAsync();
        return connection;
    }

    /// <summary>
    /// Stored dates must be exactly yyyy-MM-dd; any other text throws FormatException instead of
    /// returning a value.
    /// </summary>
    private static DateTime ReadDate(SqliteDataReader reader, int ordinal) =>
        DateTime.ParseExact(
            reader.GetString(ordinal),
            "yyyy-MM-dd",
            CultureInfo.InvariantCulture);

    private static DateTime? ReadNullableDate(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : ReadDate(reader, ordinal);

    /// <summary>
    /// Reads timestamps written by FormatDateTime. RoundtripKind keeps the Kind that the text
    /// implies, so a value ending in Z comes back as UTC. Unlike ReadDate, text that cannot be
    /// parsed yields null instead of throwing.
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

    private static long? ReadInt64(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.GetInt64(ordinal);

    private static int? ReadInt32(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.GetInt32(ordinal);

    /// <summary>
    /// Parses enum names case-insensitively; an unknown name throws.
    /// </summary>
    private static TEnum? ReadEnum<TEnum>(SqliteDataReader reader, int ordinal)
        where TEnum : struct, Enum =>
        reader.IsDBNull(ordinal) ? null : Enum.Parse<TEnum>(reader.GetString(ordinal), true);

    /// <summary>
    /// Null passes through, so the caller can bind DBNull for a missing target date.
    /// </summary>
    private static string? FormatDate(DateTime? value) =>
        value is null ? null : SlotTime.FormatDate(value.Value);

    /// <summary>
    /// Converts to UTC, then writes the round-trip O format. ToUniversalTime treats a value of
    /// Unspecified kind as local time and shifts it, while a UTC value stays unchanged. Null stays
    /// null, which callers bind as DBNull.
    /// </summary>
    private static string? FormatDateTime(DateTime? value) =>
        value?.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
}
