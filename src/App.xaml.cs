/*
 * Starts the WPF program by setting up demo mode and settings, then running a sign-in gate that
 * must yield a license before the main window opens. The gate tries the saved session first and
 * then checks the subscription. Without a subscription it offers a trial, another sign-in or exit.
 * Closing the main window after a sign-out runs the gate again with the same auth service and
 * settings; any other close shuts the program down.
 */
using System.Windows;
using ProductivityTimesheetApp.Infrastructure;
using ProductivityTimesheetApp.Models;
using ProductivityTimesheetApp.Services;
using ProductivityTimesheetApp.Views;

namespace ProductivityTimesheetApp;

public partial class App : Application
{
    /// <summary>
    /// One auth service lasts the whole run, so every pass through the gate and every main window
    /// share its session.
    /// </summary>
    private readonly SupabaseAuthService _authService = new();
    private AppSettingsService? _settings;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        try
        {
            DemoMode.Initialize(e.Args);
            _settings = new AppSettingsService();
            // A failed settings load is not fatal: the service exists with defaults, and the user
            // is warned before signing in.
            if (_settings.LoadException is { } loadException)
            {
                LogStartupException("Loading settings failed", loadException);
                MessageBox.Show(
                    $"Your settings could not be read and the defaults are used.\n\n{loadException.Message}",
                    "Productivity Timesheet",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            await OpenMainWindowAsync();
        }
        catch (Exception ex)
        {
            // Only failures up to the first main window land here, because later gate runs start
            // from the Closed handler; exit code 1 marks a failed start.
            LogStartupException("Startup failed", ex);
            MessageBox.Show(ex.Message, "Productivity Timesheet", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    /// <summary>
    /// Opens the main window once the gate is passed; a sign-out from it comes back here.
    /// </summary>
    private async Task OpenMainWindowAsync()
    {
        var license = await PassSignInGateAsync();
        if (license is null)
        {
            Shutdown();
            return;
        }

        var mainWindow = new MainWindow(_settings!, _authService, license);
        MainWindow = mainWindow;
        // A sign-out closes the window with SignedOut set, and the gate runs again; a null license
        // there ends the program.
        mainWindow.Closed += async (_, _) =>
        {
            if (mainWindow.SignedOut)
                await OpenMainWindowAsync();
            else
                Shutdown();
        };
        mainWindow.Show();
    }

    /// <summary>
    /// Signs in (a saved session first), then checks the subscription; without one the user may
    /// start a trial, sign in as someone else or exit. Null means the program should end.
    /// </summary>
    private async Task<LicenseValidationResult?> PassSignInGateAsync()
    {
        var signIn = await _authService.ValidateLocalSessionAsync();
        while (true)
        {
            // On the first pass a valid saved session skips the dialog; a cancelled dialog ends
            // the gate.
            if (!signIn.IsValid && new SignInWindow(_authService, signIn.Message).ShowDialog() != true)
                return null;

            // Reset so that any later pass of the outer loop shows the sign-in window again.
            signIn = SupabaseAuthResult.Failure("Please sign in.");
            var session = await _authService.GetCurrentSessionAsync();
            var subscription = await new SupabaseSubscriptionService().ValidateSubscriptionAsync(session);
            if (subscription.IsValid)
                return LicenseValidationResult.Success();

            var message = subscription.Message;
            // Repeats until a trial starts or the user exits or returns to sign-in; a trial that
            // fails for another reason shows the choice again with its message.
            while (true)
            {
                var choice = new SubscriptionRequiredWindow(message);
                choice.ShowDialog();
                if (choice.SelectedAction == SubscriptionRequiredAction.Exit)
                    return null;
                if (choice.SelectedAction == SubscriptionRequiredAction.BackToSignIn)
                {
                    _authService.ClearLocalSession();
                    break;
                }

                var trial = await new IndividualTrialService().StartTrialAsync(session);
                if (trial.IsValid)
                    return trial;
                // The service rejected the session, so it is dropped and the sign-in window opens
                // with the trial's message.
                if (trial.IsInvalidSession)
                {
                    _authService.ClearLocalSession();
                    signIn = SupabaseAuthResult.Failure(trial.Message);
                    break;
                }

                message = trial.Message;
            }
        }
    }
}
