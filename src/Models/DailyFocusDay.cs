/*
 * Groups one day's focus record: its date, gratitude and evening reflection text, morning and
 * evening prompt statuses, timestamps and an observable collection of list items. Scalar setters
 * raise change notifications through SetProperty. The collection raises its own notifications when
 * items are added or removed. Edits inside an item are reported by that item, not by the day.
 */
using System;
using System.Collections.ObjectModel;
using ProductivityTimesheetApp.Infrastructure;

namespace ProductivityTimesheetApp.Models;

public sealed class DailyFocusDay : ObservableObject
{
    private DateTime _focusDate;
    private string _gratitude = string.Empty;
    private string _eveningReflection = string.Empty;
    private DailyFocusPromptStatus _morningPromptStatus;
    private DailyFocusPromptStatus _eveningPromptStatus;
    private DateTime? _createdAtUtc;
    private DateTime? _updatedAtUtc;

    /// <summary>
    /// Get-only and created once, so bindings to it stay valid; callers fill or clear it rather
    /// than replace it.
    /// </summary>
    public ObservableCollection<DailyFocusBig3Item> Big3Items { get; } = new();

    public DateTime FocusDate
    {
        get => _focusDate;
        // Time of day is stripped, so any time on the same day stores the same value.
        set => SetProperty(ref _focusDate, value.Date);
    }

    public string Gratitude
    {
        get => _gratitude;
        set => SetProperty(ref _gratitude, value ?? string.Empty);
    }

    public string EveningReflection
    {
        get => _eveningReflection;
        set => SetProperty(ref _eveningReflection, value ?? string.Empty);
    }

    public DailyFocusPromptStatus MorningPromptStatus
    {
        get => _morningPromptStatus;
        set => SetProperty(ref _morningPromptStatus, value);
    }

    public DailyFocusPromptStatus EveningPromptStatus
    {
        get => _eveningPromptStatus;
        set => SetProperty(ref _eveningPromptStatus, value);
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
}
