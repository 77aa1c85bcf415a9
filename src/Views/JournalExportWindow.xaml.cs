/*
 * Lets the user choose a date range, content options and a file format, then writes the
 * repository's days for that range to a CSV or Excel file through the export service and shows a
 * day count with an optional Big 3 completion summary. TryGetRange turns the range box selection
 * into dates using the static week and month helpers, and the constructor fills the custom date
 * pickers with the current month. When an export fails, the partly written file is removed and an
 * error is shown, and the window stays open.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;
using ProductivityTimesheetApp.Data;
using ProductivityTimesheetApp.Infrastructure;
using ProductivityTimesheetApp.Models;
using ProductivityTimesheetApp.Services;

namespace ProductivityTimesheetApp.Views;

public partial class JournalExportWindow : System.Windows.Window
{
    private readonly IDailyFocusRepository _repository;
    private readonly DailyFocusExportService _exportService = new();

    public JournalExportWindow(IDailyFocusRepository repository)
    {
        InitializeComponent();
        _repository = repository;
        var thisMonth = GetMonthRange(DemoMode.Today);
        FromDatePicker.SelectedDate = thisMonth.start;
        ToDatePicker.SelectedDate = thisMonth.end;
    }

    internal static (DateTime start, DateTime end) GetWeekRange(DateTime date)
    {
        // Weeks start on Monday: Sunday (0) gives (0+6)%7 = 6, so the start moves back six days to
        // Monday, and Monday (1) gives 0; the end is start plus six days, the Sunday.
        var delta = ((int)date.DayOfWeek + 6) % 7;
        var start = date.Date.AddDays(-delta);
        return (start, start.AddDays(6));
    }

    internal static (DateTime start, DateTime end) GetMonthRange(DateTime date)
    {
        var start = new DateTime(date.Year, date.Month, 1);
        // The first of the next month minus one day is the last day of this month, including a
        // 29th of February in leap years.
        return (start, start.AddMonths(1).AddDays(-1));
    }

    internal static (DateTime start, DateTime end) GetLastMonthRange(DateTime date)
    {
        // Steps back one month from the first of the current month, so a January date yields the
        // whole previous December.
        var start = new DateTime(date.Year, date.Month, 1).AddMonths(-1);
        return GetMonthRange(start);
    }

    private void RangeBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // WPF can raise SelectionChanged during InitializeComponent, before CustomRangePanel is
        // assigned, so the null check avoids a crash there.
        if (CustomRangePanel is not null)
        {
            CustomRangePanel.Visibility = GetSelectedText(RangeBox) == "Custom"
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
        }
    }

    private async void ExportButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        ErrorText.Visibility = System.Windows.Visibility.Collapsed;
        var options = new DailyFocusExportOptions(
            GratitudeBox.IsChecked == true,
            Big3Box.IsChecked == true,
            Big3CompletionBox.IsChecked == true,
            ReflectionBox.IsChecked == true);
        if (!options.HasContent)
        {
            ShowError("Select at least one content option.");
            return;
        }
        if (!TryGetRange(out var start, out var end)) return;

        // Any item whose text starts with "Excel" selects xlsx, and every other item, including an
        // empty selection, selects CSV.
        var excel = GetSelectedText(FormatBox).StartsWith("Excel", StringComparison.Ordinal);
        var dialog = new SaveFileDialog
        {
            Title = "Export Daily Focus journal",
            Filter = excel ? "Excel workbook (*.xlsx)|*.xlsx" : "CSV files (*.csv)|*.csv",
            DefaultExt = excel ? ".xlsx" : ".csv",
            AddExtension = true,
            FileName = $"daily-focus-{start:yyyy-MM-dd}-to-{end:yyyy-MM-dd}"
        };
        // A cancelled or dismissed dialog returns false or null, so nothing is read or written.
        if (dialog.ShowDialog(this) != true) return;

        // Disabling the button stops a second export from starting during the awaits, and the
        // finally block re-enables it on every path.
        ExportButton.IsEnabled = false;
        try
        {
            var days = await _repository.GetRangeAsync(start, end);
            if (excel) await _exportService.ExportExcelAsync(dialog.FileName, days, options);
            else await _exportService.ExportCsvAsync(dialog.FileName, days, options);
            var completion = DailyFocusExportService.CalculateCompletion(days);
            // The completion text appears only when its option is ticked and a percentage could be
            // computed.
            var completionText = options.IncludeBig3Completion && completion.Percentage.HasValue
                ? $" Big 3: {completion.Completed}/{completion.Total} completed ({completion.Percentage:0}%)."
                : string.Empty;
            SuccessText.Text = $"{days.Count} day(s) exported.{completionText}";
            SuccessPanel.Visibility = System.Windows.Visibility.Visible;
            // Keeps the summary visible briefly before DialogResult closes the window. A window the
            // user closed meanwhile is left alone: DialogResult would throw there.
            await Task.Delay(1400);
            if (IsVisible) DialogResult = true;
        }
        catch (Exception ex)
        {
            App.LogStartupException("Daily Focus export failed", ex);
            // Removes whatever was written to the chosen path so that no partial export remains.
            TryDeleteIncompleteFile(dialog.FileName);
            ShowError("The Journal export could not be created. Your Daily Focus data was not changed.");
        }
        finally { ExportButton.IsEnabled = true; }
    }

    private bool TryGetRange(out DateTime start, out DateTime end)
    {
        // An unrecognised or empty selection falls through to the current month. A Custom choice
        // with a missing date maps to DateTime.MinValue, a marker that the next check rejects.
        var selected = GetSelectedText(RangeBox);
        (start, end) = selected switch
        {
            "This Week" => GetWeekRange(DemoMode.Today),
            "Last Month" => GetLastMonthRange(DemoMode.Today),
            "Custom" when FromDatePicker.SelectedDate is { } from && ToDatePicker.SelectedDate is { } toDate =>
                (from.Date, toDate.Date),
            "Custom" => (DateTime.MinValue, DateTime.MinValue),
            _ => GetMonthRange(DemoMode.Today)
        };
        if (start == DateTime.MinValue) { ShowError("Choose both custom dates."); return false; }
        // Equal dates are accepted and give a one-day export.
        if (end < start) { ShowError("The To date must be on or after the From date."); return false; }
        return true;
    }

    private static string GetSelectedText(System.Windows.Controls.ComboBox comboBox)
        => (comboBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? string.Empty;

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = System.Windows.Visibility.Visible;
    }

    private static void TryDeleteIncompleteFile(string path)
    {
        // Any delete failure is ignored so that the caller still shows its own error.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    private void CancelButton_Click(object sender, System.Windows.RoutedEventArgs e) => Close();
}
