using System.Windows;
using ProductivityTimesheetApp.Data;
using ProductivityTimesheetApp.Models;
using ProductivityTimesheetApp.Services;

namespace ProductivityTimesheetApp.Views;

/// <summary>
/// The program's one main window: it creates the shared repositories, services and view models
/// on the one database file and hosts the views in its tabs.
/// </summary>
public partial class MainWindow : Window
{
    private readonly AppSettingsService _settings;
    private readonly TimesheetRepository _timesheetRepository;
    private readonly TodoRepository _todoRepository;
    private readonly GoalRepository _goalRepository;
    private readonly DailyFocusRepository _dailyFocusRepository;

    public MainWindow(AppSettingsService settings)
    {
        _settings = settings;
        _timesheetRepository = new TimesheetRepository();
        _todoRepository = new TodoRepository(_timesheetRepository.DatabasePath);
        _goalRepository = new GoalRepository(_timesheetRepository.DatabasePath);
        _dailyFocusRepository = new DailyFocusRepository(_timesheetRepository.DatabasePath);
        InitializeComponent();
        Loaded += MainWindow_Loaded;
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // The to-do tables read the timesheet table, so the timesheet store is created first.
            await _timesheetRepository.InitializeAsync();
        }
        catch (Exception ex)
        {
            App.LogStartupException("Opening the database failed", ex);
            MessageBox.Show(this, ex.Message, "Productivity Timesheet", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}

/// <summary>
/// Choices offered when sign-in succeeds but a subscription is required.
/// </summary>
public enum SubscriptionRequiredAction
{
    StartTrial,
    BackToSignIn,
    Exit
}

/// <summary>
/// Skip is distinct from Later and maps to the Skipped check status.
/// </summary>
public enum UpdateDialogAction
{
    Later,
    Download,
    Skip
}
