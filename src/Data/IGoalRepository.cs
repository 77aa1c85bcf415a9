using Microsoft.Data.Sqlite;
using ProductivityTimesheetApp.Models;

namespace ProductivityTimesheetApp.Data;

public interface IGoalRepository
{
    /// <summary>
    /// Must complete before any other call on this repository.
    /// </summary>
    Task InitializeAsync();
    /// <summary>
    /// Archived categories are left out unless includeArchived is true.
    /// </summary>
    Task<IReadOnlyList<GoalCategory>> GetCategoriesAsync(bool includeArchived = false);
    Task AddCategoryAsync(GoalCategory category);
    Task SaveCategoryAsync(GoalCategory category);
    Task UpdateCategoryPositionsAsync(IReadOnlyList<GoalCategory> categories);
    Task ArchiveCategoryAsync(long categoryId);
    /// <summary>
    /// A null categoryId means goals are not filtered by category.
    /// </summary>
    Task<IReadOnlyList<Goal>> GetPeriodAsync(GoalHorizon horizon, DateTime periodStartDate, DateTime periodEndDate, long? categoryId = null);
    /// <summary>
    /// periodValue is read according to periodMode, as a calendar year or an age year.
    /// </summary>
    Task<IReadOnlyList<Goal>> GetYearlyGoalsAsync(YearlyPeriodMode periodMode, int periodValue, long? categoryId = null);
    Task<Goal?> GetByIdAsync(long goalId);
    Task<IReadOnlyList<Goal>> GetAllAsync();
    Task<IReadOnlyList<Goal>> GetChildrenAsync(long parentGoalId);
    Task<int> GetChildCountAsync(long parentGoalId);
    Task AddAsync(Goal goal);
    Task SaveAsync(Goal goal);
    Task SavePeriodAsync(IReadOnlyList<Goal> goals);
    Task DeleteAsync(long goalId);
    /// <summary>
    /// Deletes the goal and renormalizes positions of the goals left in the same horizon and
    /// period.
    /// </summary>
    Task DeleteAndNormalizeAsync(long goalId, GoalHorizon horizon, DateTime periodStartDate, DateTime periodEndDate);
    Task DeleteAndNormalizeYearlyAsync(long goalId, YearlyPeriodMode periodMode, int periodValue);
    Task UpdatePositionsAsync(IReadOnlyList<Goal> goals);
}
