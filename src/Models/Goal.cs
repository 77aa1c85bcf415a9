/*
 * Models a goal in a hierarchy of horizons as a bindable object, with a category, optional parent
 * link, period dates and completion state. Stored fields raise change notifications through
 * SetProperty. Child counts and display names are plain properties that callers fill in. Derived
 * properties compute progress, link state and display text from those values. They raise no
 * notifications of their own, so a view sees new values only when it reads them again.
 */
using System;
using ProductivityTimesheetApp.Infrastructure;
using ProductivityTimesheetApp.Services;

namespace ProductivityTimesheetApp.Models;
public sealed class Goal : ObservableObject
{
    private long? _id;
    private GoalHorizon _horizon;
    private string _title = string.Empty;
    private string _description = string.Empty;
    private long _categoryId;
    private long? _parentGoalId;
    private DateTime _periodStartDate;
    private DateTime _periodEndDate;
    private YearlyPeriodMode? _yearlyPeriodMode;
    private int? _yearlyPeriodValue;
    private DateTime? _targetDate;
    private int _position;
    private bool _isCompleted;
    private DateTime? _completedAtUtc;
    private DateTime? _createdAtUtc;
    private DateTime? _updatedAtUtc;
    private long? _legacyWeeklyGoalId;

    public long? Id
    {
        get => _id;
        set => SetProperty(ref _id, value);
    }

    public GoalHorizon Horizon
    {
        get => _horizon;
        set => SetProperty(ref _horizon, value);
    }

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value ?? string.Empty);
    }

    public string Description
    {
        get => _description;
        set => SetProperty(ref _description, value ?? string.Empty);
    }

    public long CategoryId
    {
        get => _categoryId;
        set => SetProperty(ref _categoryId, value);
    }

    public long? ParentGoalId
    {
        get => _parentGoalId;
        set => SetProperty(ref _parentGoalId, value);
    }

    public DateTime PeriodStartDate
    {
        get => _periodStartDate;
        // Only the date part is kept, for both period bounds.
        set => SetProperty(ref _periodStartDate, value.Date);
    }

    public DateTime PeriodEndDate
    {
        get => _periodEndDate;
        set => SetProperty(ref _periodEndDate, value.Date);
    }

    public YearlyPeriodMode? YearlyPeriodMode
    {
        get => _yearlyPeriodMode;
        set => SetProperty(ref _yearlyPeriodMode, value);
    }

    public int? YearlyPeriodValue
    {
        get => _yearlyPeriodValue;
        set => SetProperty(ref _yearlyPeriodValue, value);
    }

    public DateTime? TargetDate
    {
        get => _targetDate;
        // A null value stays null; any other value loses its time of day.
        set => SetProperty(ref _targetDate, value?.Date);
    }

    public int Position
    {
        get => _position;
        set => SetProperty(ref _position, value);
    }

    public bool IsCompleted
    {
        get => _isCompleted;
        set => SetProperty(ref _isCompleted, value);
    }

    public DateTime? CompletedAtUtc
    {
        get => _completedAtUtc;
        set => SetProperty(ref _completedAtUtc, value);
    }

    public DateTime? CreatedAtUtc
    {
        get => _createdAtUtc;
        set => SetProperty(ref _createdAtUtc, value);
    }

    public DateTime? UpdatedAtUtc
    {
        get => _updatedAtUtc;
        set => SetProperty(ref _updatedAtUtc, value);
    }

    public long? LegacyWeeklyGoalId
    {
        get => _legacyWeeklyGoalId;
        set => SetProperty(ref _legacyWeeklyGoalId, value);
    }

    /// <summary>
    /// A plain auto-property with no change notification, set by the caller and read by
    /// ChildProgressPercent and HasChildren.
    /// </summary>
    public int ChildGoalCount { get; set; }

    public int CompletedChildGoalCount { get; set; }

    /// <summary>
    /// Returns 0 when there are no children, which avoids dividing by zero. Otherwise it rounds the
    /// share: 1 of 3 is 33.33, which gives 33, and 2 of 3 is 66.67, which gives 67. Math.Round
    /// rounds halves to even, so 1 of 8 (12.5) gives 12.
    /// </summary>
    public int ChildProgressPercent =>
        ChildGoalCount == 0
            ? 0
            : (int)Math.Round(
                CompletedChildGoalCount * 100d / ChildGoalCount);

    public bool HasChildren => ChildGoalCount > 0;

    /// <summary>
    /// A goal without a parent is unlinked, except at the TenYear horizon, where a missing parent
    /// is never reported.
    /// </summary>
    public bool IsUnlinked =>
        !ParentGoalId.HasValue &&
        Horizon != GoalHorizon.TenYear;

    /// <summary>
    /// The horizon's name and color both come from GoalHierarchyService.
    /// </summary>
    public string HorizonDisplayName =>
        GoalHierarchyService.GetDisplayName(Horizon);

    public string HorizonColor =>
        GoalHierarchyService.GetColor(Horizon);

    /// <summary>
    /// Prints each date as day, abbreviated month name and four-digit year, joined by an en dash.
    /// Month names follow the current culture.
    /// </summary>
    public string PeriodDisplayText =>
        $"{PeriodStartDate:dd MMM yyyy} – {PeriodEndDate:dd MMM yyyy}";

    /// <summary>
    /// Only a count of exactly 1 uses the singular; 0 gives "0 subgoals".
    /// </summary>
    public string ChildGoalCountText =>
        ChildGoalCount == 1
            ? "1 subgoal"
            : $"{ChildGoalCount} subgoals";

    public string CategoryDisplayName { get; set; } = string.Empty;

    public string ParentGoalTitle { get; set; } = string.Empty;
}
