/*
 * Wraps a Goal for a ladder card by exposing its fields and deriving how the card looks. A
 * completed goal shows at half opacity with a grey, struck-through title. The progress bar and an
 * "n / m" subgoal count, for example "2 / 5", appear only when the goal has children; otherwise
 * the text reads "No subgoals".
 */
using System;
using ProductivityTimesheetApp.Models;
using ProductivityTimesheetApp.Services;

namespace ProductivityTimesheetApp.ViewModels;

public sealed class GoalLadderItem
{
    public GoalLadderItem(Goal goal)
    {
        Goal = goal;
    }

    public Goal Goal { get; }
    public long? Id => Goal.Id;
    public string Title => Goal.Title;
    public string HorizonName => Goal.HorizonDisplayName;
    public string Color => Goal.HorizonColor;
    public int Progress => Goal.ChildProgressPercent;
    public string ProgressText => Goal.HasChildren
        ? $"{Goal.CompletedChildGoalCount} / {Goal.ChildGoalCount}"
        : "No subgoals";

    public System.Windows.Visibility ProgressVisibility => Goal.HasChildren
        ? System.Windows.Visibility.Visible
        : System.Windows.Visibility.Collapsed;

    public double CardOpacity => Goal.IsCompleted ? 0.5 : 1;
    public string TitleColor => Goal.IsCompleted ? "#7C838E" : "#F4F5F7";
    public System.Windows.TextDecorationCollection? TitleDecorations
        => Goal.IsCompleted ? System.Windows.TextDecorations.Strikethrough : null;
}
