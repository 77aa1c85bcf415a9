/*
 * Pairs an optional category id with a display name for filtering.
 */
namespace ProductivityTimesheetApp.ViewModels;

public sealed record GoalCategoryFilterOption(long? CategoryId, string Name);
