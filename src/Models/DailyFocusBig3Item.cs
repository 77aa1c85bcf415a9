/*
 * Holds one entry of a day's focus list as a bindable object. Each setter goes through
 * SetProperty, so a changed value raises a change notification. FocusDate keeps only its date
 * part, and a null Text is stored as an empty string.
 */
using System;
using ProductivityTimesheetApp.Infrastructure;

namespace ProductivityTimesheetApp.Models;

public sealed class DailyFocusBig3Item : ObservableObject
{
    /// <summary>
    /// Nullable, so an item can exist before it has an id.
    /// </summary>
    private long? _id;
    private DateTime _focusDate;
    private int _position;
    private bool _isCompleted;
    private DateTime? _completedAtUtc;
    private DateTime? _updatedAtUtc;

    public long? Id
    {
        get => _id;
        set => SetProperty(ref _id, value);
    }

    public DateTime FocusDate
    {
        get => _focusDate;
        set => SetProperty(ref _focusDate, value.Date);
    }

    public int Position
    {
        get => _position;
        set => SetProperty(ref _position, value);
    }

    private string _text = string.Empty;
    public string Text
    {
        get => _text;
        set => SetProperty(ref _text, value ?? string.Empty);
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

    public DateTime? UpdatedAtUtc
    {
        get => _updatedAtUtc;
        set => SetProperty(ref _updatedAtUtc, value);
    }
}
