/*
 * Positional record holding three optional text values for a daily review summary.
 */
namespace ProductivityTimesheetApp.Services;

public sealed record DailyReviewSummary(
    string? Big3Text,
    string? PlanActualText,
    string? WeeklyGoalsText);
