/*
 * Shared WPF helpers: a change-notifying base class, synchronous and asynchronous ICommand
 * wrappers, and invariant-culture text for dates, ranges and time slots. SlotTime turns slot times
 * into hh:mm text and back, writing the end of a day as 24:00, and floors times to quarter hours.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;

namespace ProductivityTimesheetApp.Infrastructure;

/// <summary>
/// Base for bindable types. SetProperty compares with the default equality comparer and returns
/// false without an event when the value is unchanged. Otherwise it assigns first and then raises
/// PropertyChanged, so handlers read the new value.
/// </summary>
public abstract class ObservableObject : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }
}

/// <summary>
/// The parameterless constructor wraps its delegates and ignores the command parameter. A null
/// canExecute means always executable. CanExecuteChanged fires only when RaiseCanExecuteChanged is
/// called.
/// </summary>
public sealed class RelayCommand : System.Windows.Input.ICommand
{
    private readonly Action<object?> _execute;
    private readonly Predicate<object?>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute is null ? null : _ => canExecute()) { }

    public RelayCommand(Action<object?> execute, Predicate<object?>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;
    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;
    public void Execute(object? parameter) => _execute(parameter);
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>
/// Runs an asynchronous action; while it runs the command cannot execute again.
/// </summary>
public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool>? _canExecute;
    /// <summary>
    /// True from just before the awaited task starts until it finishes, which makes CanExecute
    /// false for that whole time.
    /// </summary>
    private bool _isExecuting;

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => !_isExecuting && (_canExecute?.Invoke() ?? true);

    /// <summary>
    /// The guard rechecks CanExecute, so a second call while the task is running returns at once.
    /// The finally block clears the flag and raises CanExecuteChanged even when the task faults.
    /// </summary>
    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter))
            return;
        _isExecuting = true;
        RaiseCanExecuteChanged();
        try
        {
            await _execute();
        }
        finally
        {
            _isExecuting = false;
            RaiseCanExecuteChanged();
        }
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>
/// Display formats for dates, in the invariant culture so every locale shows the same text.
/// </summary>
public static class DateFormats
{
    /// <summary>
    /// "05/03/2025": the same dd/MM/yyyy form the date pickers parse first.
    /// </summary>
    public static string Day(DateTime date) => date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// The seven days from the given week start, e.g. "03 – 09 Mar 2025".
    /// </summary>
    public static string Week(DateTime weekStart) => Range(weekStart, weekStart.AddDays(6));

    /// <summary>
    /// The full invariant month name followed by the year.
    /// </summary>
    public static string Month(DateTime date) => date.ToString("MMMM yyyy", CultureInfo.InvariantCulture);

    public static string WeekNumber(DateTime date) => ProductivityTimesheetApp.Services.CalendarWeekService.Format(date);

    /// <summary>
    /// Integer division maps months 1–3 to Q1. For month 8, (8 - 1) / 3 + 1 = 3, giving "Q3"
    /// followed by the year.
    /// </summary>
    public static string Quarter(DateTime date) => $"Q{(date.Month - 1) / 3 + 1} {date.Year}";

    /// <summary>
    /// Shows a shared month and year once: "29 Dec 2025 – 04 Jan 2026", "28 Feb – 06 Mar 2025",
    /// "03 – 09 Mar 2025"; a range of one day is that date, "13 Dec 2026".
    /// </summary>
    public static string Range(DateTime start, DateTime end)
    {
        if (start.Date == end.Date) return end.ToString("dd MMM yyyy", CultureInfo.InvariantCulture);
        // Only the parts that differ from the end date are printed for the start: all parts if the
        // year differs, day and month if the month differs, otherwise the day alone.
        var startFormat = start.Year != end.Year ? "dd MMM yyyy" : start.Month != end.Month ? "dd MMM" : "dd";
        return $"{start.ToString(startFormat, CultureInfo.InvariantCulture)} – {end.ToString("dd MMM yyyy", CultureInfo.InvariantCulture)}";
    }
}

public static class SlotTime
{
    public const string DateFormat = "yyyy-MM-dd";
    /// <summary>
    /// The colon must be escaped in a TimeSpan custom format. Because hh shows only the hours
    /// component, one whole day would print as 00:00, which is why Format and Parse special-case
    /// 24:00.
    /// </summary>
    private const string TimeFormat = @"hh\:mm";

    public static string FormatDate(DateTime date) => date.Date.ToString(DateFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// Any value of 24 hours or more prints as 24:00, so 1.02:00 also becomes 24:00.
    /// </summary>
    public static string Format(TimeSpan time) => time.TotalHours >= 24d ? "24:00" : time.ToString(TimeFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// Only the exact ordinal text 24:00 maps to one day. Any other text goes through ParseExact,
    /// which throws FormatException when the text doesn't match.
    /// </summary>
    public static TimeSpan Parse(string value)
    {
        if (string.Equals(value, "24:00", StringComparison.Ordinal))
            return TimeSpan.FromDays(1);
        return TimeSpan.ParseExact(value, TimeFormat, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Floors total minutes to a multiple of 15. For 14:29, 869 / 15 = 57.93, which floors to 57;
    /// 57 × 15 = 855 minutes, so the result is 14:15.
    /// </summary>
    public static TimeSpan FloorToQuarterHour(TimeSpan value) => TimeSpan.FromMinutes(Math.Floor(value.TotalMinutes / 15d) * 15d);
}
