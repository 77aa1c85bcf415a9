/*
 * Makes a DatePicker show and accept dates as dd/MM/yyyy in the invariant culture. Only a change
 * to true subscribes: loading and selection changes rewrite the text, while losing focus or
 * pressing Enter first parse the typed text.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ProductivityTimesheetApp.Infrastructure;

public static class UnifiedDatePickerBehavior
{
    public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.RegisterAttached(
        "IsEnabled", typeof(bool), typeof(UnifiedDatePickerBehavior), new PropertyMetadata(false, OnIsEnabledChanged));

    public static void SetIsEnabled(DependencyObject target, bool value) => target.SetValue(IsEnabledProperty, value);

    public static bool GetIsEnabled(DependencyObject target) => (bool)target.GetValue(IsEnabledProperty);

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not DatePicker picker || e.NewValue is not true)
            return;

        picker.Loaded += (_, _) => Format(picker);
        picker.SelectedDateChanged += (_, _) => Format(picker);
        picker.LostKeyboardFocus += (_, _) => ParseAndFormat(picker);
        picker.PreviewKeyDown += (_, args) =>
        {
            if (args.Key == Key.Enter)
                ParseAndFormat(picker);
        };
    }

    /// <summary>
    /// With no selected date, the text is left as typed.
    /// </summary>
    private static void Format(DatePicker picker)
    {
        if (picker.SelectedDate is { } selectedDate)
            picker.Text = DateFormats.Day(selectedDate);
    }

    /// <summary>
    /// Tries dd/MM/yyyy first, so 05/03 followed by a year is day 5 of month 3 in every culture,
    /// and then falls back to the current culture. Any time part is dropped. Text that neither
    /// parse accepts keeps the previous selection, and that selection's text is then shown again.
    /// </summary>
    private static void ParseAndFormat(DatePicker picker)
    {
        if (DateTime.TryParseExact(picker.Text, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ||
            DateTime.TryParse(picker.Text, CultureInfo.CurrentCulture, DateTimeStyles.None, out date))
        {
            picker.SelectedDate = date.Date;
        }

        Format(picker);
    }
}
