using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ProductivityTimesheetApp.Views;

/// <summary>
/// True shows the element; false or no value collapses it.
/// </summary>
public sealed class BoolToVisibilityConverter : IValueConverter
{
    public static BoolToVisibilityConverter Instance { get; } = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>
/// Shows a to-do's additional info as the info button's tooltip, or a hint when there is none.
/// </summary>
public sealed class TodoAdditionalInfoTooltipConverter : IValueConverter
{
    public static TodoAdditionalInfoTooltipConverter Instance { get; } = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is string text && !string.IsNullOrWhiteSpace(text) ? text : "Add info";

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
