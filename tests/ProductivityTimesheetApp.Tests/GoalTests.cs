/*
 * Exercises GoalRepository against a fresh SQLite file per test: adding, saving, deleting and
 * reordering goals, parent links between horizons, category upkeep, the one-time move of rows from
 * WeeklyGoalRepository, and yearly lookups by calendar year or age year. StartAsync builds the
 * repository and takes the Id of the first category it returns, so each test relies on a new
 * database already holding at least one category. Weekly and Yearly build unsaved goals, and later
 * steps read Id right after AddAsync, so AddAsync must fill it in on the object passed.
 */
using ProductivityTimesheetApp.Data;
using ProductivityTimesheetApp.Models;
using ProductivityTimesheetApp.Services;

namespace ProductivityTimesheetApp.Tests;

public class GoalTests
{
    /// <summary>
    /// A Monday, so Monday to Monday plus six days is the whole weekly period the tests store and
    /// query.
    /// </summary>
    private static readonly DateTime Monday = new(2025, 3, 3);

    private static async Task<(GoalRepository Repository, long CategoryId)> StartAsync(string? path = null)
    {
        // An explicit path lets a test open a second repository on a database that is already
        // written.
        var repository = new GoalRepository(path ?? TestEnvironment.NewDatabasePath());
        return (repository, (await repository.GetCategoriesAsync())[0].Id!.Value);
    }

    /// <summary>
    /// Every weekly goal gets the same period, so goals built here all land in one list ordered by
    /// Position.
    /// </summary>
    private static Goal Weekly(string title, long categoryId, int position = 1) => new()
    {
        Horizon = GoalHorizon.Weekly,
        Title = title,
        CategoryId = categoryId,
        PeriodStartDate = Monday,
        PeriodEndDate = Monday.AddDays(6),
        Position = position
    };

    private static Goal Yearly(string title, long categoryId, YearlyPeriodMode mode, int value, GoalPeriod period) => new()
    {
        Horizon = GoalHorizon.Yearly,
        Title = title,
        CategoryId = categoryId,
        PeriodStartDate = period.StartDate,
        PeriodEndDate = period.EndDate,
        YearlyPeriodMode = mode,
        YearlyPeriodValue = value
    };

    [Fact]
    public async Task AGoalIsAddedEditedCompletedAndDeletedWithItsChildrenUnlinked()
    {
        var (repository, categoryId) = await StartAsync();
        var parent = Yearly("Run a marathon", categoryId, YearlyPeriodMode.CalendarYear, 2025, GoalPeriodService.GetCalendarYearPeriod(2025));
        await repository.AddAsync(parent);
        var child = Weekly("Run 20 km", categoryId);
        // Id is set by the AddAsync above; before it the parent has no Id to link to.
        child.ParentGoalId = parent.Id;
        await repository.AddAsync(child);

        child.Title = "Run 25 km";
        child.IsCompleted = true;
        await repository.SaveAsync(child);
        // Deleting the parent leaves the child in place with its ParentGoalId cleared, as the
        // tuple below checks.
        await repository.DeleteAsync(parent.Id!.Value);

        var saved = await repository.GetByIdAsync(child.Id!.Value);
        Assert.Equal(("Run 25 km", true, (long?)null), (saved!.Title, saved.IsCompleted, saved.ParentGoalId));
        Assert.Null(await repository.GetByIdAsync(parent.Id.Value));
    }

    [Fact]
    public async Task GoalsOfAPeriodAreReordered()
    {
        var (repository, categoryId) = await StartAsync();
        var goals = new[] { Weekly("A", categoryId, 1), Weekly("B", categoryId, 2), Weekly("C", categoryId, 3) };
        foreach (var goal in goals)
            await repository.AddAsync(goal);

        // The order of the list becomes the new order: C, A, B.
        await repository.UpdatePositionsAsync([goals[2], goals[0], goals[1]]);
        // After A is deleted, the remaining goals of that horizon and period are renumbered so
        // positions run 1, 2 with no gap.
        await repository.DeleteAndNormalizeAsync(goals[0].Id!.Value, GoalHorizon.Weekly, Monday, Monday.AddDays(6));

        var period = await repository.GetPeriodAsync(GoalHorizon.Weekly, Monday, Monday.AddDays(6));
        Assert.Equal([("C", 1), ("B", 2)], period.Select(goal => (goal.Title, goal.Position)));
    }

    [Fact]
    public async Task ASubgoalLinksToALargerHorizonAndCyclesOrWrongHorizonsAreRefused()
    {
        var (repository, categoryId) = await StartAsync();
        var month = new Goal { Horizon = GoalHorizon.Monthly, Title = "Ship v2", CategoryId = categoryId, PeriodStartDate = new DateTime(2025, 3, 1), PeriodEndDate = new DateTime(2025, 3, 31) };
        await repository.AddAsync(month);
        var week = Weekly("Write docs", categoryId);
        week.ParentGoalId = month.Id;
        await repository.AddAsync(week);
        // A weekly goal may sit under a monthly one, and GetChildrenAsync finds it by the parent's
        // Id.
        Assert.Single(await repository.GetChildrenAsync(month.Id!.Value));

        var otherWeek = Weekly("Review", categoryId);
        otherWeek.ParentGoalId = week.Id;
        // A weekly goal under another weekly goal is refused with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.AddAsync(otherWeek));
        week.ParentGoalId = week.Id;
        // A goal naming itself as its parent is refused on save as well as on add.
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.SaveAsync(week));
        // The first argument is the child's horizon and the second the parent's: a weekly goal may
        // sit under a ten-year goal, but a monthly goal may not sit under a weekly one.
        Assert.True(GoalHierarchyService.CanBeParent(GoalHorizon.Weekly, GoalHorizon.TenYear));
        Assert.False(GoalHierarchyService.CanBeParent(GoalHorizon.Monthly, GoalHorizon.Weekly));
    }

    [Fact]
    public async Task CategoriesAreAddedRenamedArchivedAndReordered()
    {
        var (repository, _) = await StartAsync();
        var health = new GoalCategory { Name = "Health", Color = "#86EFAC" };
        await repository.AddCategoryAsync(health);
        health.Name = "Fitness";
        await repository.SaveCategoryAsync(health);
        var all = (await repository.GetCategoriesAsync()).ToList();
        var fitness = all.Single(category => category.Id == health.Id);
        all.Remove(fitness);
        all.Insert(0, fitness);
        // The list order becomes the category order, moving Fitness to the front.
        await repository.UpdateCategoryPositionsAsync(all);

        Assert.Equal("Fitness", (await repository.GetCategoriesAsync())[0].Name);
        // Archiving hides the category from the default list, but it still comes back when
        // archived ones are asked for.
        await repository.ArchiveCategoryAsync(health.Id!.Value);
        Assert.DoesNotContain(await repository.GetCategoriesAsync(), category => category.Id == health.Id);
        Assert.Contains(await repository.GetCategoriesAsync(includeArchived: true), category => category.Id == health.Id);
    }

    [Fact]
    public async Task LegacyWeeklyGoalsMoveIntoGoalsOnce()
    {
        var path = TestEnvironment.NewDatabasePath();
        // Both repositories open the same file, so the legacy weekly row is present before
        // GoalRepository first sees the database.
        var legacy = new WeeklyGoalRepository(path);
        await legacy.AddAsync(new WeeklyGoal { WeekStartDate = Monday, Position = 1, Title = "Old goal", Description = "kept" });

        var (repository, _) = await StartAsync(path);
        // Opening GoalRepository copies the legacy row into a weekly goal for its week, keeping
        // title and description.
        var moved = Assert.Single(await repository.GetPeriodAsync(GoalHorizon.Weekly, Monday, Monday.AddDays(6)));
        Assert.Equal(("Old goal", "kept"), (moved.Title, moved.Description));

        await legacy.AddAsync(new WeeklyGoal { WeekStartDate = Monday, Position = 2, Title = "Added later" });
        // A row added after the first move is not copied by a second GoalRepository on the same
        // file, so the move happens only once per database.
        var (again, _) = await StartAsync(path);
        Assert.Single(await again.GetPeriodAsync(GoalHorizon.Weekly, Monday, Monday.AddDays(6)));
    }

    [Fact]
    public async Task YearlyGoalsAreReadByCalendarYearAndByAgeYear()
    {
        var (repository, categoryId) = await StartAsync();
        var birthday = new DateTime(1990, 6, 15);
        await repository.AddAsync(Yearly("Calendar", categoryId, YearlyPeriodMode.CalendarYear, 2025, GoalPeriodService.GetCalendarYearPeriod(2025)));
        await repository.AddAsync(Yearly("Age", categoryId, YearlyPeriodMode.AgeYear, 35, GoalPeriodService.GetAgeYearPeriod(birthday, 35)));

        // GetYearlyGoalsAsync matches mode and value together: the calendar goal and the age goal
        // each come back only for their own pair, and another year finds none.
        Assert.Equal("Calendar", Assert.Single(await repository.GetYearlyGoalsAsync(YearlyPeriodMode.CalendarYear, 2025)).Title);
        Assert.Equal("Age", Assert.Single(await repository.GetYearlyGoalsAsync(YearlyPeriodMode.AgeYear, 35)).Title);
        Assert.Empty(await repository.GetYearlyGoalsAsync(YearlyPeriodMode.CalendarYear, 2026));
    }
}
