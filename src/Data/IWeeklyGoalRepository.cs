using Microsoft.Data.Sqlite;
using ProductivityTimesheetApp.Models;

namespace ProductivityTimesheetApp.Data;

public interface IWeeklyGoalRepository
{
    Task InitializeAsync();
    Task<IReadOnlyList<WeeklyGoal>> GetWeekAsync(DateTime weekStartDate);
    Task AddAsync(WeeklyGoal goal);
    Task SaveAsync(WeeklyGoal goal);
    Task SaveWeekAsync(IReadOnlyList<WeeklyGoal> goals);
    /// <summary>
    /// Deletes the goal and renormalizes the positions of the remaining goals in that week.
    /// </summary>
    Task DeleteAndNormalizeAsync(long goalId, DateTime weekStartDate);
    Task UpdatePositionsAsync(IReadOnlyList<WeeklyGoal> goals);
}
