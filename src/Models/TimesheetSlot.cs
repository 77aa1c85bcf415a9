/*
 * Represents one time slot of a timesheet day as a bindable object. It holds planned and actual
 * activity, project, category, energy, status, an event id and a flag for the current slot. Start
 * and end times are stored as TimeSpan values and shown through text properties built with
 * SlotTime.Format. Those text properties are computed, so the time setters raise their change
 * notifications by hand after SetProperty reports a change.
 */
using System;
using ProductivityTimesheetApp.Infrastructure;

namespace ProductivityTimesheetApp.Models;

public sealed class TimesheetSlot : ObservableObject
{
    private long? _id;
    private DateTime _date;
    private TimeSpan _startTime;
    private TimeSpan _endTime;
    private string _plannedActivity = string.Empty;
    private string _actualActivity = string.Empty;
    private string _project = string.Empty;
    private string _category = string.Empty;
    private string _energyLevel = string.Empty;
    private string _status = string.Empty;
    private string _outlookEventId = string.Empty;
    private string _plannedActivitySource = string.Empty;
    private bool _isCurrent;

    public long? Id
    {
        get => _id;
        set => SetProperty(ref _id, value);
    }

    public DateTime Date
    {
        get => _date;
        // The time of day is stripped; the slot's times live in StartTime and EndTime.
        set => SetProperty(ref _date, value.Date);
    }

    public TimeSpan StartTime
    {
        get => _startTime;
        set
        {
            // SetProperty returns true only when the value changed, so the StartText and TimeRange
            // notifications fire only then. Without them a bound view would keep showing the old
            // text.
            if (SetProperty(ref _startTime, value))
            {
                OnPropertyChanged(nameof(StartText));
                OnPropertyChanged(nameof(TimeRange));
            }
        }
    }

    public TimeSpan EndTime
    {
        get => _endTime;
        set
        {
            // The same pattern for the end: EndText and TimeRange are refreshed only on a real
            // change.
            if (SetProperty(ref _endTime, value))
            {
                OnPropertyChanged(nameof(EndText));
                OnPropertyChanged(nameof(TimeRange));
            }
        }
    }

    public string StartText => SlotTime.Format(StartTime);
    public string EndText => SlotTime.Format(EndTime);
    /// <summary>
    /// Joins both texts with a spaced hyphen. It depends on both times, so both setters notify it.
    /// </summary>
    public string TimeRange => $"{StartText} - {EndText}";

    /// <summary>
    /// Every string setter here stores null as an empty string, so readers never get null.
    /// </summary>
    public string PlannedActivity
    {
        get => _plannedActivity;
        set => SetProperty(ref _plannedActivity, value ?? string.Empty);
    }

    public string ActualActivity
    {
        get => _actualActivity;
        set => SetProperty(ref _actualActivity, value ?? string.Empty);
    }

    public string Project
    {
        get => _project;
        set => SetProperty(ref _project, value ?? string.Empty);
    }

    public string Category
    {
        get => _category;
        set => SetProperty(ref _category, value ?? string.Empty);
    }

    public string EnergyLevel
    {
        get => _energyLevel;
        set => SetProperty(ref _energyLevel, value ?? string.Empty);
    }

    public string Status
    {
        get => _status;
        set => SetProperty(ref _status, value ?? string.Empty);
    }

    public string OutlookEventId
    {
        get => _outlookEventId;
        set => SetProperty(ref _outlookEventId, value ?? string.Empty);
    }

    public string PlannedActivitySource
    {
        get => _plannedActivitySource;
        set => SetProperty(ref _plannedActivitySource, value ?? string.Empty);
    }

    public bool IsCurrent
    {
        get => _isCurrent;
        set => SetProperty(ref _isCurrent, value);
    }
}
