/*
 * Hosts the journal's export button, which opens the export window modally over the containing
 * window after a repository has been supplied.
 */
using System.Windows;
using System.Windows.Controls;
using ProductivityTimesheetApp.Data;

namespace ProductivityTimesheetApp.Views;

public partial class JournalView : UserControl
{
    private IDailyFocusRepository? _repository;

    public JournalView() => InitializeComponent();

    public void ConfigureExport(IDailyFocusRepository repository) => _repository = repository;

    private void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        // A click before ConfigureExport has run does nothing.
        if (_repository is null) return;
        var window = new JournalExportWindow(_repository) { Owner = Window.GetWindow(this) };
        window.ShowDialog();
    }
}
