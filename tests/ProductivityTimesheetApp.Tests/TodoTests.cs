using Microsoft.Data.Sqlite;
using ProductivityTimesheetApp.Data;
using ProductivityTimesheetApp.Infrastructure;
using ProductivityTimesheetApp.Models;
using ProductivityTimesheetApp.Services;
using ProductivityTimesheetApp.ViewModels;

namespace ProductivityTimesheetApp.Tests;

public class TodoTests
{
    [Fact]
    public async Task AddedTodosLandOnTheirDayOrInTheFirstList()
    {
        var (model, _) = await OpenAsync();
        await model.AddAsync("Book dentist", model.Days[1].Date);
        // A null date puts the to-do in the first project list, and the surrounding spaces are
        // trimmed, as the check below shows.
        await model.AddAsync("  Read the manual ", null);
        // A title of only spaces adds nothing, so Days[1] still holds just "Book dentist" at the
        // check below.
        await model.AddAsync("   ", model.Days[1].Date);

        Assert.Equal(["Book dentist"], Titles(model.Days[1].Items));
        Assert.Equal(["Read the manual"], Titles(model.ProjectLists[0].Items));
    }

    [Fact]
    public async Task CompletedTodosStayCompleted()
    {
        var (model, repository) = await OpenAsync();
        await model.AddAsync("Pay invoice", model.Days[2].Date);
        await model.SetCompletedAsync(model.Days[2].Items[0], true);

        // The flag is read back through the repository, not the view model, so this proves it was
        // written to the database.
        Assert.True((await repository.GetDayAsync(model.Days[2].Date)).Single().IsCompleted);
    }

    [Fact]
    public async Task EditsAreSaved()
    {
        var (model, repository) = await OpenAsync();
        await model.AddAsync("Draft", model.Days[3].Date);
        var item = model.Days[3].Items[0];
        await model.RenameAsync(item, " Draft the budget ");
        // Both the new title and the additional info lose their surrounding spaces before saving,
        // as the expected tuple shows.
        await model.SetAdditionalInfoAsync(item, " Use last year's figures ");

        await model.SetCategoryAsync(item, "Finance");
        await model.SetTweekColorAsync(item, "red");

        var saved = (await repository.GetDayAsync(model.Days[3].Date)).Single();
        // One tuple comparison checks all four saved fields at once, so a failure reports every
        // value together.
        Assert.Equal(("Draft the budget", "Use last year's figures", "Finance", "red"), (saved.Title, saved.AdditionalInfo, saved.Category, saved.TweekColorId));
    }

    [Fact]
    public async Task ADeletedTodoComesBackWithUndo()
    {
        var (model, repository) = await OpenAsync();
        await model.AddAsync("First", model.Days[2].Date);
        await model.AddAsync("Second", model.Days[2].Date);
        // Items[0] is "First", so after the delete only "Second" is shown.
        await model.DeleteAsync(model.Days[2].Items[0]);
        Assert.Equal(["Second"], Titles(model.Days[2].Items));

        await model.UndoAsync();

        // The ordered comparison checks that undo restores the to-do at its old position, not only
        // that it exists again.
        Assert.Equal(["First", "Second"], Titles(model.Days[2].Items));

        // A synced occurrence of a Tweek series comes back still linked to its series.
        var occurrence = new TodoItem { Title = "Stand-up", AssignedDate = model.Days[2].Date, RecurrenceType = "Daily", RecurrenceAuthority = "Tweek", TweekBaseTaskId = "base-1", IsTweekOccurrence = true };
        await repository.SaveAsync(occurrence);
        await repository.SetSyncedAsync(occurrence.Id, "task-1", "calendar", "fingerprint");
        // The occurrence was written straight through the repository, so the view model must
        // reload before its Days can show it.
        await model.LoadAsync();
        await model.DeleteAsync(model.Days[2].Items.Single(item => item.Title == "Stand-up"));
        await model.UndoAsync();

        var restored = await repository.GetByIdAsync(occurrence.Id);
        // The restored row must keep its Tweek authority, base task id and occurrence flag, not
        // come back as a plain local to-do.
        Assert.Equal(("Tweek", "base-1", true), (restored!.RecurrenceAuthority, restored.TweekBaseTaskId, restored.IsTweekOccurrence));
    }

    [Fact]
    public async Task TodosMoveToTomorrowAndYesterdaysUnfinishedCarryOverToToday()
    {
        var (model, repository) = await OpenAsync();
        var today = DemoMode.Today;
        await repository.SaveAsync(new TodoItem { Title = "Done yesterday", AssignedDate = today.AddDays(-1), IsCompleted = true });
        await repository.SaveAsync(new TodoItem { Title = "Left over", AssignedDate = today.AddDays(-1) });
        await repository.SaveAsync(new TodoItem { Title = "Later", AssignedDate = today });
        // An occurrence of a Tweek series keeps its date.
        await repository.SaveAsync(new TodoItem { Title = "Stand-up", AssignedDate = today.AddDays(-1), RecurrenceType = "Daily", RecurrenceAuthority = "Tweek", IsTweekOccurrence = true });
        var occurrence = new TodoItem { Title = "Review", AssignedDate = today, RecurrenceType = "Daily", RecurrenceAuthority = "Tweek", IsTweekOccurrence = true };
        await repository.SaveAsync(occurrence);

        await model.MoveYesterdayUnfinishedToTodayAsync();
        await model.MoveToTomorrowAsync((await repository.GetDayAsync(today)).Single(item => item.Title == "Later"));
        // Moving a Tweek occurrence to another day throws InvalidOperationException instead of
        // changing its date.
        await Assert.ThrowsAsync<InvalidOperationException>(() => model.MoveToTomorrowAsync(occurrence));

        // "Review" was already on today, and the carried-over "Left over" comes after it, so
        // carried to-dos go after the ones already there.
        Assert.Equal(["Review", "Left over"], Titles(await repository.GetDayAsync(today)));
        Assert.Equal(["Later"], Titles(await repository.GetDayAsync(today.AddDays(1))));
        Assert.Equal(["Done yesterday", "Stand-up"], Titles(await repository.GetDayAsync(today.AddDays(-1))));
        // With the carry-over done, yesterday holds no unfinished to-do that could move, so the
        // flag is false.
        Assert.False(model.HasYesterdayUnfinished);
    }

    [Fact]
    public async Task ProjectListsAreAddedRenamedAndDeleted()
    {
        var (model, _) = await OpenAsync();
        var count = model.ProjectLists.Count;
        await model.AddProjectListAsync();
        // ^1 takes the last list, which is where the list just added appears.
        var list = model.ProjectLists[^1];
        await model.RenameProjectListAsync(list, " Garden ");
        Assert.Equal("Garden", list.Title);

        await model.RemoveProjectListAsync(list);

        // Comparing with the count taken before the add checks that removal takes out exactly the
        // one list that was added.
        Assert.Equal(count, model.ProjectLists.Count);
        Assert.DoesNotContain(model.ProjectLists, candidate => candidate.Title == "Garden");
    }

    [Fact]
    public async Task OutboxMergeRulesKeepOneEntryPerTodo()
    {
        var (_, repository) = await OpenAsync();
        var item = new TodoItem { Title = "Never synced", AssignedDate = DemoMode.Today };
        await repository.SaveAsync(item);
        await repository.QueueOperationAsync(item.Id, null, "Create");
        // A queued Create followed by an Update for the same to-do leaves a single entry that is
        // still a Create.
        await repository.QueueOperationAsync(item.Id, null, "Update");
        Assert.Equal("Create", Assert.Single(await repository.GetReadyOutboxAsync()).Operation);

        // Deleting a to-do that never reached Tweek sends nothing and removes it at once.
        await repository.SoftDeleteForSyncAsync(item);
        Assert.Equal(0, await repository.GetPendingOutboxCountAsync());
        // The unsynced to-do is removed from the database at once, not kept as a soft-deleted row.
        Assert.Null(await repository.GetByIdAsync(item.Id));

        // Having a TweekTaskId makes this to-do count as already on Tweek, so deleting it must
        // queue a delete.
        var synced = new TodoItem { Title = "Synced", AssignedDate = DemoMode.Today, TweekTaskId = "task-1" };
        await repository.SaveAsync(synced);
        await repository.SoftDeleteForSyncAsync(synced);
        // A queued delete of a synced to-do wins over a later update; it waits a few seconds so an
        // undo can still cancel it.
        await repository.QueueOperationAsync(synced.Id, "task-1", "Update");
        Assert.Equal(1, await repository.GetPendingOutboxCountAsync());
        // The merged delete counts as pending, but it is not yet ready, so the ready list stays
        // empty during the undo window.
        Assert.Empty(await repository.GetReadyOutboxAsync());

        // Deleting a series from an occurrence with nothing queued drops the series update
        // queued for another occurrence.
        var first = new TodoItem { Title = "Stand-up", AssignedDate = DemoMode.Today, RecurrenceAuthority = "Tweek", TweekBaseTaskId = "base-1" };
        var second = new TodoItem { Title = "Stand-up", AssignedDate = DemoMode.Today.AddDays(1), RecurrenceAuthority = "Tweek", TweekBaseTaskId = "base-1", TweekCalendarId = "calendar" };
        await repository.SaveAsync(first);
        await repository.SaveAsync(second);
        await repository.QueueOperationAsync(first.Id, "base-1", "UpdateSeries");
        await repository.MarkSeriesDeletedAsync(second);
        // The UpdateSeries entry queued for the first occurrence is gone, and only the
        // DeleteSeries entry is ready.
        Assert.Equal(["DeleteSeries"], (await repository.GetReadyOutboxAsync()).Select(entry => entry.Operation));
    }

    [Fact]
    public async Task MovesBetweenDaysAndListsCanBeUndone()
    {
        var (model, _) = await OpenAsync();
        await model.AddAsync("Call supplier", model.Days[0].Date);
        await model.AddAsync("Pay invoice", model.Days[0].Date);
        // Items[0] is "Call supplier", which moves from Days[0] to Days[3].
        await model.MoveAsync(model.Days[0].Items[0], model.Days[3].Date);
        Assert.Equal(["Call supplier"], Titles(model.Days[3].Items));
        await model.UndoAsync();
        // Undo puts the to-do back on its day at index 0, ahead of "Pay invoice".
        Assert.Equal(["Call supplier", "Pay invoice"], Titles(model.Days[0].Items));

        // A null date with a list key moves the to-do into that project list. ProjectLists[1] is
        // used so the target is not the first list, where undated to-dos land.
        await model.MoveAsync(model.Days[0].Items[0], null, model.ProjectLists[1].Key);
        Assert.Equal(["Call supplier"], Titles(model.ProjectLists[1].Items));

        await model.UndoAsync();
        Assert.Equal(["Call supplier", "Pay invoice"], Titles(model.Days[0].Items));
        // Undo removes the to-do from the list again, rather than leaving a copy in both places.
        Assert.Empty(model.ProjectLists[1].Items);
    }

    [Fact]
    public async Task CompletingARecurringTodoAddsItsNextOccurrenceOnce()
    {
        var (model, repository) = await OpenAsync();
        var day = model.Days[0].Date;
        await model.AddAsync("Water plants", day);
        await model.SetRecurrenceAsync(model.Days[0].Items[0], "Weekly");
        var item = model.Days[0].Items[0];
        await model.SetCompletedAsync(item, true);
        // Unchecking and checking again must not create a second occurrence, which Assert.Single
        // on the next week's day enforces.
        await model.SetCompletedAsync(item, false);
        await model.SetCompletedAsync(item, true);

        // "Weekly" puts the next occurrence 7 days after the completed one.
        var next = Assert.Single(await repository.GetDayAsync(day.AddDays(7)));
        Assert.Equal(("Water plants", false, "Weekly"), (next.Title, next.IsCompleted, next.RecurrenceType));
    }

    [Fact]
    public async Task ReorderingWithinADayKeepsTheDroppedPlace()
    {
        var (model, _) = await OpenAsync();
        foreach (var title in new[] { "A", "B", "C" })
            await model.AddAsync(title, model.Days[4].Date);
        var items = model.Days[4].Items;

        // A drop of C onto A, as TodoItemControl makes it.
        await model.MoveAsync(items[2], items[0].AssignedDate, items[0].ListKey, items[0].Id, false);

        Assert.Equal(["C", "A", "B"], Titles(model.Days[4].Items));

        // Undo puts C back at the index it left within the same day.
        items = model.Days[4].Items;
        // With true the drop goes after the target: C moves after B, which gives A, B, C.
        await model.MoveAsync(items[0], items[2].AssignedDate, items[2].ListKey, items[2].Id, true);
        Assert.Equal(["A", "B", "C"], Titles(model.Days[4].Items));
        await model.UndoAsync();
        // Undo reverses only the last move, so C returns to index 0, where it was before that
        // move.
        Assert.Equal(["C", "A", "B"], Titles(model.Days[4].Items));
    }

    [Fact]
    public async Task AMoveByIndexCountsOnlyTheTodosShown()
    {
        var (model, repository) = await OpenAsync();
        var day = model.Days[5].Date;
        var deleted = new TodoItem { Title = "Deleted", AssignedDate = day, TweekTaskId = "task-1" };
        await repository.SaveAsync(deleted);
        await repository.SetSyncedAsync(deleted.Id, "task-1", "calendar", "fingerprint");
        // The soft-deleted synced row stays on the day but is not shown, so the view model lists
        // only A and B.
        await repository.SoftDeleteForSyncAsync(deleted);
        await model.AddAsync("A", day);
        await model.AddAsync("B", day);

        // Index 1 counts only the shown to-dos, so B stays after A. If the hidden row at index 0
        // were counted, B would land at index 1 of all rows, ahead of A, giving B, A.
        await repository.MoveToIndexAsync(model.Days[5].Items[1], day, 1);

        Assert.Equal(["A", "B"], Titles(await repository.GetDayAsync(day)));
    }

    [Fact]
    public async Task ReorderingAListFromBeforeTheListMigrationKeepsItsTodos()
    {
        var path = TestEnvironment.NewDatabasePath();
        await using (var connection = new SqliteConnection($"Data Source={path}"))
        {
            await connection.OpenAsync();
            await using var command = connection.CreateCommand();
            // The table is built in an older layout, with no list columns and with no AssignedDate
            // on any row, so after migration the three rows show up in the first project list.
            command.CommandText = """
                CREATE TABLE TodoItems (Id INTEGER PRIMARY KEY AUTOINCREMENT, Title TEXT NOT NULL, AssignedDate TEXT NULL,
                    IsCompleted INTEGER NOT NULL DEFAULT 0, Category TEXT NULL, SortOrder INTEGER NOT NULL DEFAULT 0,
                    ScheduledDate TEXT NULL, ScheduledTime TEXT NULL, ScheduledTitle TEXT NULL, CreatedAtUtc TEXT NOT NULL, UpdatedAtUtc TEXT NOT NULL);
                INSERT INTO TodoItems (Title, SortOrder, CreatedAtUtc, UpdatedAtUtc) VALUES
                    ('A', 0, '2024-01-01T00:00:00Z', '2024-01-01T00:00:00Z'),
                    ('B', 1, '2024-01-01T00:00:00Z', '2024-01-01T00:00:00Z'),
                    ('C', 2, '2024-01-01T00:00:00Z', '2024-01-01T00:00:00Z');
                """;
            await command.ExecuteNonQueryAsync();
        }
        var (model, _) = await OpenAsync(path);
        var items = model.ProjectLists[0].Items;

        await model.MoveAsync(items[2], items[0].AssignedDate, items[0].ListKey, items[0].Id, false);

        // All three to-dos are still in the list after the reorder, with C dropped before A.
        Assert.Equal(["C", "A", "B"], Titles(model.ProjectLists[0].Items));
    }

    /// <summary>
    /// Opens the to-dos as the program does: the timesheet table first, then the to-do view model
    /// with its Tweek sync (not configured here).
    /// </summary>
    private static async Task<(TodoViewModel Model, TodoRepository Repository)> OpenAsync(string? path = null)
    {
        // Without a path each call gets a new database file, so tests share no rows.
        path ??= TestEnvironment.NewDatabasePath();
        await new TimesheetRepository(path).InitializeAsync();
        var repository = new TodoRepository(path);
        var settings = new AppSettingsService();
        var model = new TodoViewModel(repository, settings, new TweekSyncService(repository, settings));
        await model.InitializeAsync();
        return (model, repository);
    }

    /// <summary>
    /// Gives an array of the titles in order, so collections compare with Assert.Equal element by
    /// element.
    /// </summary>
    private static string[] Titles(IEnumerable<TodoItem> items) => items.Select(item => item.Title).ToArray();
}
