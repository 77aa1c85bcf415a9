/*
 * Pairs a goal horizon with its display name for a selection list.
 */
namespace ProductivityTimesheetApp.Models;
public sealed record GoalHorizonOption(GoalHorizon Horizon, string Name);
