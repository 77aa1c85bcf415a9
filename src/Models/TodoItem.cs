using System;
using System.Globalization;
using ProductivityTimesheetApp.Infrastructure;

namespace ProductivityTimesheetApp.Models;

public sealed class TodoItem : ObservableObject
{
    private string _title = string.Empty;
    private DateTime? _assignedDate;
    private bool _isCompleted;
    private string? _category;
    private DateTime? _scheduledDate;
    private TimeSpan? _scheduledTime;
    private string? _scheduledTitle;
    private string? _additionalInfo;
    /// <summary>
    /// "Never" is both the default and the value that blank input becomes, and IsRecurring treats
    /// every other value as recurring.
    /// </summary>
    private string _recurrenceType = "Never";
    private string? _recurrenceSeriesId;
    private string? _listKey;
    private long? _todoListId;

    public long Id { get; set; }

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    public DateTime? AssignedDate
    {
        get => _assignedDate;
        // Only the date part is kept, so a value of 12 March 14:30 is stored as 12 March 00:00.
        set => SetProperty(ref _assignedDate, value?.Date);
    }

    public bool IsCompleted
    {
        get => _isCompleted;
        set
        {
            // The extra StateText notification is raised only when SetProperty reports an actual
            // change, because StateText checks IsCompleted first.
            if (SetProperty(ref _isCompleted, value))
            {
                OnPropertyChanged(nameof(StateText));
            }
        }
    }

    public string? Category
    {
        get => _category;
        set => SetProperty(ref _category, value);
    }

    public DateTime? ScheduledDate
    {
        get => _scheduledDate;
        set
        {
            // The time of day is dropped so that StateText's equality checks against today and
            // tomorrow compare whole days.
            if (SetProperty(ref _scheduledDate, value?.Date))
            {
                OnPropertyChanged(nameof(StateText));
            }
        }
    }

    public TimeSpan? ScheduledTime
    {
        get => _scheduledTime;
        set
        {
            if (SetProperty(ref _scheduledTime, value))
            {
                OnPropertyChanged(nameof(StateText));
            }
        }
    }

    public string? ScheduledTitle
    {
        get => _scheduledTitle;
        set => SetProperty(ref _scheduledTitle, value);
    }

    public string? AdditionalInfo
    {
        get => _additionalInfo;
        set
        {
            if (SetProperty(ref _additionalInfo, value))
            {
                OnPropertyChanged(nameof(HasAdditionalInfo));
            }
        }
    }

    public string RecurrenceType
    {
        get => _recurrenceType;
        set
        {
            // Null, empty or whitespace input is stored as "Never", so the field never holds a
            // blank value.
            if (SetProperty(ref _recurrenceType,
                    string.IsNullOrWhiteSpace(value) ? "Never" : value))
            {
                OnPropertyChanged(nameof(IsRecurring));
                OnPropertyChanged(nameof(RecurrenceText));
            }
        }
    }

    public string? RecurrenceSeriesId
    {
        get => _recurrenceSeriesId;
        set => SetProperty(ref _recurrenceSeriesId, value);
    }

    /// <summary>
    /// The comparison ignores case, so "never" and "NEVER" also count as not recurring.
    /// </summary>
    public bool IsRecurring => !string.Equals(RecurrenceType, "Never",
        StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The match is exact and case-sensitive, so a value such as "daily" makes IsRecurring true but
    /// gives empty text here.
    /// </summary>
    public string RecurrenceText => RecurrenceType switch
    {
        "Daily" => "Repeats daily",
        "Weekdays" => "Repeats on weekdays",
        "Weekly" => "Repeats weekly",
        "Monthly" => "Repeats monthly",
        _ => string.Empty
    };

    public string? ListKey
    {
        get => _listKey;
        set => SetProperty(ref _listKey, value);
    }

    public long? TodoListId
    {
        get => _todoListId;
        set => SetProperty(ref _todoListId, value);
    }

    public string? TweekTaskId { get; set; }
    public string? TweekCalendarId { get; set; }
    private string? _tweekColorId;
    public string? TweekColorId
    {
        get => _tweekColorId;
        set
        {
            if (SetProperty(ref _tweekColorId, value))
            {
                OnPropertyChanged(nameof(HasTweekColor));
            }
        }
    }

    /// <summary>
    /// This default hex stays until a value is set, but HasTweekColor ignores it and reads only
    /// TweekColorId.
    /// </summary>
    private string? _tweekColorHex = "#747B84";
    public string? TweekColorHex
    {
        get => _tweekColorHex;
        set
        {
            if (SetProperty(ref _tweekColorHex, value))
            {
                OnPropertyChanged(nameof(HasTweekColor));
            }
        }
    }

    /// <summary>
    /// A null, whitespace-only or exactly "blank" TweekColorId means the entry has no color.
    /// </summary>
    public bool HasTweekColor =>
        !string.IsNullOrWhiteSpace(TweekColorId) &&
        !string.Equals(TweekColorId, "blank", StringComparison.Ordinal);
    /// <summary>
    /// These auto-properties, like the ones below them, raise no change notification when set.
    /// </summary>
    public DateTime? LastSyncedAtUtc { get; set; }
    public string? RemoteFingerprint { get; set; }
    public string? SyncState { get; set; }
    public string? LastSyncError { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAtUtc { get; set; }

    // Recurrence-series support.
    public string? TweekBaseTaskId { get; set; }
    public bool IsTweekOccurrence { get; set; }
    public bool IsTweekVirtual { get; set; }

    /// <summary>
    /// Both parts must hold: the authority must be "Tweek" in any casing, and there must be either
    /// a base task id or the occurrence flag.
    /// </summary>
    public bool IsTweekRecurring =>
        string.Equals(RecurrenceAuthority, "Tweek", StringComparison.OrdinalIgnoreCase)
        && (!string.IsNullOrWhiteSpace(TweekBaseTaskId) || IsTweekOccurrence);

    /// <summary>
    /// This is a plain property, so changing it raises no notification for IsTweekRecurring.
    /// </summary>
    public string RecurrenceAuthority { get; set; } = "Local";

    public bool HasAdditionalInfo => !string.IsNullOrWhiteSpace(AdditionalInfo);
    public int SortOrder { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }

    public string StateText
    {
        get
        {
            // Completion takes priority, so a finished entry shows "Done" even if it has a
            // schedule.
            if (IsCompleted)
            {
                return "Done";
            }

            // A date without a time, or a time without a date, yields an empty label.
            if (ScheduledDate is not { } date ||
                ScheduledTime is not { } time)
            {
                return string.Empty;
            }

            var today = DemoMode.Today;
            // This gives the Monday that starts the current week. On a Wednesday (DayOfWeek 3) it
            // goes back (3+6)%7 = 2 days, and on a Sunday (0) it goes back 6 days.
            var thisWeek = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
            // The checks run in this order: today, tomorrow, a different year with the full date,
            // a weekday name within this Monday-based week, and otherwise day and month, for
            // example "05 Mar".
            var datePart = date == today ? "today" :
                date == today.AddDays(1) ? "tomorrow" :
                date.Year != today.Year ? date.ToString("dd MMM yyyy", CultureInfo.InvariantCulture) :
                date >= thisWeek && date < thisWeek.AddDays(7) ? date.ToString("ddd", CultureInfo.InvariantCulture) :
                date.ToString("dd MMM", CultureInfo.InvariantCulture);
            // On a TimeSpan, hh is the hours component, so 9:05 renders as "09:05", giving a label
            // such as "Scheduled Fri · 09:05".
            return $"Scheduled {datePart} · {time:hh\\:mm}";
        }
    }
}
