using System.Windows;
using ProductivityTimesheetApp.Infrastructure;
using ProductivityTimesheetApp.Services;
using ProductivityTimesheetApp.Views;

namespace ProductivityTimesheetApp;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        try
        {
            DemoMode.Initialize(e.Args);
            var settings = new AppSettingsService();
            if (settings.LoadException is { } loadException)
            {
                LogStartupException("Loading settings failed", loadException);
                MessageBox.Show(
                    $"Your settings could not be read and the defaults are used.\n\n{loadException.Message}",
                    "Productivity Timesheet",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            var mainWindow = new MainWindow(settings);
            MainWindow = mainWindow;
            mainWindow.Closed += (_, _) => Shutdown();
            mainWindow.Show();
        }
        catch (Exception ex)
        {
            LogStartupException("Startup failed", ex);
            MessageBox.Show(ex.Message, "Productivity Timesheet", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }
}
