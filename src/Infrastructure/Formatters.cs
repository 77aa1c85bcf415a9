using System.Globalization;
using System.Windows;
using System.Windows.Input;

namespace ProductivityTimesheetApp.Infrastructure;

public abstract class ObservableObject : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Returns false and raises no event when the new value equals the old one under the default
    /// equality comparer.
    /// </summary>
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

public sealed class RelayCommand : System.Windows.Input.ICommand
{
    private readonly Action<object?> _execute;
    private readonly Predicate<object?>? _canExecute;

    /// <summary>
    /// This overload ignores the command parameter and wraps the parameterless delegates.
    /// </summary>
    public RelayCommand(Action execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute is null ? null : _ => canExecute()) { }

    public RelayCommand(Action<object?> execute, Predicate<object?>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;
    /// <summary>
    /// With no predicate, the command can always execute.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;
    public void Execute(object? parameter) => _execute(parameter);
    /// <summary>
    /// The event fires only through this method, so callers must call it after any state that the
    /// predicate reads changes.
    /// </summary>
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

public static class SlotTime
{
    public const string DateFormat = "yyyy-MM-dd";
    private const string TimeFormat = @"hh\:mm";

    public static string FormatDate(DateTime date) => date.Date.ToString(DateFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// The "hh" format wraps at one day, so a full day would print as 00:00. Any span of 24 hours
    /// or more is shown as "24:00".
    /// </summary>
    public static string Format(TimeSpan time) => time.TotalHours >= 24d ? "24:00" : time.ToString(TimeFormat, CultureInfo.InvariantCulture);

    public static TimeSpan Parse(string value)
    {
        // Accepts the end-of-day value that Format produces, so the two round-trip.
        if (string.Equals(value, "24:00", StringComparison.Ordinal))
            return TimeSpan.FromDays(1);
        return TimeSpan.ParseExact(value, TimeFormat, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Rounds down to the slot start: 14:22 becomes 14:15. Negative spans floor away from zero:
    /// -0:05 becomes -0:15.
    /// </summary>
    public static TimeSpan FloorToQuarterHour(TimeSpan value) => TimeSpan.FromMinutes(Math.Floor(value.TotalMinutes / 15d) * 15d);
}
