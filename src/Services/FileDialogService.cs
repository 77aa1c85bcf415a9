/*
 * Puts WPF file dialogs and message boxes behind IFileDialogService. The two CSV dialogs return
 * the chosen path, or null when the user cancels. The message methods show blocking boxes with OK
 * or Yes/No buttons.
 */
using Microsoft.Win32;
using System.Windows;

namespace ProductivityTimesheetApp.Services;

public sealed class FileDialogService : IFileDialogService
{
    public string? ShowOpenCsvDialog()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Import timesheet CSV",
            Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
            CheckFileExists = true
        };

        // ShowDialog returns bool?, so comparing with true treats both false and null as a cancel.
        return dialog.ShowDialog() == true
            ? dialog.FileName
            : null;
    }

    public string? ShowSaveCsvDialog(DateTime date)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Export timesheet CSV",
            Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
            FileName = $"timesheet-{date:yyyy-MM-dd}.csv",
            AddExtension = true,
            DefaultExt = ".csv"
        };

        return dialog.ShowDialog() == true
            ? dialog.FileName
            : null;
    }

    public void ShowMessage(string title, string message)
    {
        MessageBox.Show(
            message,
            title,
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    public void ShowError(string title, string message)
    {
        MessageBox.Show(
            message,
            title,
            MessageBoxButton.OK,
            MessageBoxImage.Error);
    }

    public bool Confirm(string title, string message)
    {
        // Only Yes gives true; No or closing the box gives false.
        return MessageBox.Show(
            message,
            title,
            MessageBoxButton.YesNo,
            MessageBoxImage.Question) == MessageBoxResult.Yes;
    }
}
