using System.ComponentModel;
using System.Globalization;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ProductivityTimesheetApp.Data;
using ProductivityTimesheetApp.Infrastructure;
using ProductivityTimesheetApp.Models;
using ProductivityTimesheetApp.Services;
using ProductivityTimesheetApp.ViewModels;

namespace ProductivityTimesheetApp.Views;

/// <summary>
/// The program's one main window: it creates the shared repositories, services and view models
/// on the one database file, hosts the views in its tabs, and runs the daily focus prompts.
/// </summary>
public partial class MainWindow : Window
{
    private readonly AppSettingsService _settings;
    private readonly SupabaseAuthService _authService;
    private readonly TimesheetRepository _timesheetRepository;
    private readonly TodoRepository _todoRepository;
    private readonly GoalRepository _goalRepository;
    private readonly DailyFocusRepository _dailyFocusRepository;
    private readonly OutlookCalendarService _outlookCalendarService;
    private readonly MainViewModel _mainViewModel;
    private readonly DailyFocusViewModel _dailyFocusViewModel;
    private readonly TweekSyncService _tweekSyncService;
    private readonly TodoViewModel _todoViewModel;
    private readonly DispatcherTimer _dayTimer = new() { Interval = TimeSpan.FromMinutes(1) };
    private FloatingSlotWindow? _floatingWindow;
    private DailyFocusMorningWindow? _morningWindow;
    private DateTime? _morningPromptShownOn;
    private DateTime? _eveningPromptShownOn;
    private bool _isShutDown;

    public MainWindow(AppSettingsService settings, SupabaseAuthService authService, LicenseValidationResult license)
    {
        _settings = settings;
        _authService = authService;
        _timesheetRepository = new TimesheetRepository();
        _todoRepository = new TodoRepository(_timesheetRepository.DatabasePath);
        _goalRepository = new GoalRepository(_timesheetRepository.DatabasePath);
        _dailyFocusRepository = new DailyFocusRepository(_timesheetRepository.DatabasePath);
        _outlookCalendarService = new OutlookCalendarService(settings);
        _mainViewModel = new MainViewModel(
            _timesheetRepository,
            new CsvTimesheetService(),
            _outlookCalendarService,
            new WeeklyPerformanceReportService(_timesheetRepository, _outlookCalendarService, settings),
            settings,
            new FileDialogService());
        _dailyFocusViewModel = new DailyFocusViewModel(_dailyFocusRepository);
        _tweekSyncService = new TweekSyncService(_todoRepository, settings);
        _todoViewModel = new TodoViewModel(_todoRepository, settings, _tweekSyncService);
        InitializeComponent();
        AppearanceService.Apply(this, settings.Current);
        TrialStatusText.Text = license.GetIndividualTrialStatusText();
        TimesheetView.DataContext = _mainViewModel;
        GoalsView.DataContext = new WeeklyGoalsViewModel(_goalRepository, settings);
        GoalsView.SetDailyFocusViewModel(_dailyFocusViewModel);
        TodoPage.DataContext = _todoViewModel;
        TimesheetView.SplitPane.DataContext = _todoViewModel;
        TimesheetView.TodoDropped += async (_, _) => await _todoViewModel.LoadAsync();
        _tweekSyncService.SyncStateChanged += () => Dispatcher.InvokeAsync(_todoViewModel.LoadAsync);
        _timesheetRepository.SlotSaved += slot => Dispatcher.InvokeAsync(() =>
            _todoViewModel.ReconcileScheduledSlotAsync(slot.Date, slot.StartTime, slot.PlannedActivity));
        _todoViewModel.AddToBig3Requested += AddToTodayBig3;
        JournalPage.DataContext = _dailyFocusViewModel;
        JournalPage.ConfigureExport(_dailyFocusRepository);
        ApplyFeatureSettings();
        _mainViewModel.PropertyChanged += async (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.SelectedDate))
            {
                await RefreshStatsBig3Async();
                await _todoViewModel.SetSplitReferenceDateAsync((_mainViewModel.SelectedDate ?? DemoMode.Today).Date);
            }
        };
        _dailyFocusViewModel.PropertyChanged += async (_, e) =>
        {
            if (e.PropertyName == nameof(DailyFocusViewModel.TodayProgressText))
                await RefreshStatsBig3Async();
        };
        _dayTimer.Tick += async (_, _) => await CheckDayAsync();
        Loaded += MainWindow_Loaded;
        Closing += MainWindow_Closing;
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // The to-do tables read the timesheet table, so the timesheet store is created first.
            await _timesheetRepository.InitializeAsync();
            await _todoViewModel.InitializeAsync();
            await _tweekSyncService.StartAsync();
            await _dailyFocusViewModel.InitializeAsync();
            await _mainViewModel.InitializeAsync();
            await RefreshStatsBig3Async();
            _floatingWindow = new FloatingSlotWindow(_settings, _dailyFocusViewModel) { DataContext = _mainViewModel };
            _floatingWindow.Show();
            _dayTimer.Start();
            await CheckDayAsync();
            RemindOfBackup();
            var updates = new UpdateCheckService(_settings);
            if (updates.IsCheckDue(DateTimeOffset.UtcNow))
                await CheckForUpdatesAsync(updates, showEveryAnswer: false);
        }
        catch (Exception ex)
        {
            App.LogStartupException("Opening the main window failed", ex);
            MessageBox.Show(this, ex.Message, "Productivity Timesheet", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// True when the window closed for a sign-out, so the sign-in window comes next.
    /// </summary>
    public bool SignedOut { get; private set; }

    /// <summary>
    /// Shutdown waits for the daily focus edits to be saved, then closes for real.
    /// </summary>
    private async void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        if (_isShutDown)
            return;
        e.Cancel = true;
        await ShutDownDataAsync();
        // WPF refuses Close inside Closing, and the flush may finish at once: close once the event has returned.
        _ = Dispatcher.InvokeAsync(Close);
    }

    /// <summary>
    /// Saves what is pending and stops every part that writes data.
    /// </summary>
    private async Task ShutDownDataAsync()
    {
        _dayTimer.Stop();
        _floatingWindow?.CloseForApplication();
        _morningWindow?.CloseForApplication();
        try
        {
            await _dailyFocusViewModel.FlushAsync();
        }
        catch (Exception ex)
        {
            App.LogStartupException("Saving daily focus at shutdown failed", ex);
        }

        _dailyFocusViewModel.Dispose();
        _mainViewModel.Dispose();
        _tweekSyncService.Dispose();
        _isShutDown = true;
    }

    private async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        await _authService.SignOutAsync();
        SignedOut = true;
        Close();
    }

    private async void CheckForUpdates_Click(object sender, RoutedEventArgs e) =>
        await CheckForUpdatesAsync(new UpdateCheckService(_settings), showEveryAnswer: true);

    /// <summary>
    /// A newer version opens the update window, whose Skip stores the version; the other answers
    /// are told only when the user asked.
    /// </summary>
    private async Task CheckForUpdatesAsync(UpdateCheckService updates, bool showEveryAnswer)
    {
        var (status, update) = await updates.CheckAsync();
        if (status == UpdateCheckStatus.Available && update is not null)
        {
            var window = new UpdateAvailableWindow(update) { Owner = this };
            window.ShowDialog();
            if (window.SelectedAction == UpdateDialogAction.Skip)
            {
                _settings.Current.SkippedUpdateVersion = update.LatestVersion;
                await _settings.SaveAsync();
            }
        }
        else if (showEveryAnswer)
        {
            var text = status switch
            {
                UpdateCheckStatus.UpToDate => "You have the latest version.",
                UpdateCheckStatus.Skipped => $"Version {update?.LatestVersion} is available; you chose to skip it.",
                _ => "The update check failed. Please try again later."
            };
            MessageBox.Show(this, text, "Check for updates", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private BackupService CreateBackupService() => new(_timesheetRepository.DatabasePath, _settings.SettingsPath);

    private async void BackUp_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Filter = "Backup (*.zip)|*.zip",
            FileName = $"ProductivityTimesheet-backup-{DateTime.Now:yyyyMMdd-HHmm}.zip"
        };
        if (dialog.ShowDialog(this) != true)
            return;
        try
        {
            await CreateBackupService().CreateBackupAsync(dialog.FileName);
            _settings.Current.LastBackupUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            await _settings.SaveAsync();
            MessageBox.Show(this, "The backup is saved.", "Back up", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Back up failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The program saves and stops its data first, so nothing it holds overwrites the restored
    /// files; it then closes and must be started again.
    /// </summary>
    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Backup (*.zip)|*.zip" };
        if (dialog.ShowDialog(this) != true ||
            !ConfirmDialogWindow.Show(this, "Restore backup?", "Your current data will be replaced by the backup. A safety backup of it is taken first, and the program closes afterwards.", "Restore", "Cancel"))
            return;
        try
        {
            var backups = CreateBackupService();
            await backups.ValidateBackupAsync(dialog.FileName);
            await ShutDownDataAsync();
            var result = await backups.RestoreBackupAsync(
                dialog.FileName,
                Path.Combine(DemoMode.DataDirectory, "Backups", $"before-restore-{DateTime.Now:yyyyMMdd-HHmmss}.zip"));
            MessageBox.Show(this, $"The backup is restored. A safety backup of the replaced data is at {result.SafetyBackupPath}.\n\nThe program closes now; start it again to use the restored data.", "Restore", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Restore failed", MessageBoxButton.OK, MessageBoxImage.Error);
            if (!_isShutDown)
                return;
        }

        Close();
    }

    /// <summary>
    /// Once at start: with the reminder on, a backup older than seven days or none at all is
    /// mentioned.
    /// </summary>
    private void RemindOfBackup()
    {
        if (!_settings.Current.BackupReminderEnabled ||
            DateTimeOffset.TryParse(_settings.Current.LastBackupUtc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var lastBackup) &&
            DateTimeOffset.UtcNow - lastBackup < TimeSpan.FromDays(7))
            return;
        MessageBox.Show(this, "Your last backup is more than seven days old, or there is none. Use Back up… to make one.", "Backup reminder", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// The to-do tab and split button follow their settings; the dashboard has a tab of its own
    /// when FeatureShowDashboard is on, else a window.
    /// </summary>
    private void ApplyFeatureSettings()
    {
        TodoTab.Visibility = _settings.Current.TodoShowTab ? Visibility.Visible : Visibility.Collapsed;
        TimesheetView.SplitButton.Visibility = _settings.Current.TodoShowSplitButton ? Visibility.Visible : Visibility.Collapsed;
        DashboardTab.Visibility = _settings.Current.FeatureShowDashboard ? Visibility.Visible : Visibility.Collapsed;
        if (_settings.Current.FeatureShowDashboard && DashboardPage.DataContext is null)
            DashboardPage.DataContext = new DashboardViewModel(_timesheetRepository, _settings);
    }

    /// <summary>
    /// The goals are read again each time their tab is shown; opening the to-dos asks for a sync.
    /// </summary>
    private void MainTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.OriginalSource == MainTabs && GoalsTab.IsSelected)
            GoalsView.Reload();
        if (e.OriginalSource == MainTabs && TodoTab.IsSelected)
            _tweekSyncService.RequestTodoViewSync();
    }

    /// <summary>
    /// A to-do's title goes into the first blank item of today's Big 3, which then saves itself.
    /// </summary>
    private void AddToTodayBig3(TodoItem item)
    {
        var blank = _dailyFocusViewModel.TodayBig3Items?.OrderBy(big3 => big3.Position).FirstOrDefault(big3 => string.IsNullOrWhiteSpace(big3.Text));
        if (blank is null)
        {
            MessageBox.Show(this, "Today's Big 3 is already full.", "Big 3", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        blank.Text = item.Title;
    }

    private async void OpenSettings_Click(object sender, RoutedEventArgs e)
    {
        if (new SettingsWindow(_settings, _outlookCalendarService, new TweekCredentialStore()) { Owner = this }.ShowDialog() != true)
            return;
        _mainViewModel.ReloadSettings();
        _mainViewModel.RefreshStats();
        _floatingWindow?.ApplyUserSettings();
        AppearanceService.Apply(this, _settings.Current);
        ApplyFeatureSettings();
        await _tweekSyncService.StartAsync();
        await _todoViewModel.LoadAsync();
    }

    private void OpenDashboard_Click(object sender, RoutedEventArgs e)
    {
        if (_settings.Current.FeatureShowDashboard)
        {
            DashboardTab.IsSelected = true;
            return;
        }

        new DashboardWindow { Owner = this, DataContext = new DashboardViewModel(_timesheetRepository, _settings) }.Show();
    }

    private async Task RefreshStatsBig3Async()
    {
        var date = (_mainViewModel.SelectedDate ?? DemoMode.Today).Date;
        try
        {
            // Today's Big 3 is taken as the daily focus view model holds it, since its edits are saved later.
            _mainViewModel.SetStatsBig3Items(date == _dailyFocusViewModel.Today?.FocusDate
                ? _dailyFocusViewModel.TodayPopulatedBig3Items
                : await _dailyFocusRepository.GetBig3ItemsAsync(date, date));
        }
        catch (Exception ex)
        {
            App.LogStartupException("Reading the Big 3 for the stats failed", ex);
            _mainViewModel.SetStatsBig3Unavailable();
        }
    }

    /// <summary>
    /// Runs each minute: moves daily focus to a new date, and shows the morning and evening
    /// prompts once a day when their settings are on, their time has come and they are pending.
    /// </summary>
    private async Task CheckDayAsync()
    {
        try
        {
            var today = DemoMode.Today;
            await _dailyFocusViewModel.EnsureTodayAsync(today);
            var settings = _settings.Current;
            var now = DemoMode.CurrentSlotTime.TimeOfDay;
            var day = _dailyFocusViewModel.Today;
            if (_morningPromptShownOn != today && settings.DailyFocusShowAtWorkdayStart &&
                now >= settings.WorkdayStartTimeValue && day?.MorningPromptStatus == DailyFocusPromptStatus.Pending)
            {
                _morningPromptShownOn = today;
                var groups = settings.DailyFocusShowCurrentGoals
                    ? DailyFocusGoalContextService.BuildGroups(await _goalRepository.GetAllAsync(), settings.DailyFocusGoalContextHorizons ?? [], today)
                    : null;
                _morningWindow = new DailyFocusMorningWindow(_dailyFocusViewModel, settings.DailyFocusAskForGratitude, settings.DailyFocusAskForBig3, groups) { Owner = this };
                _morningWindow.Show();
            }

            if (_eveningPromptShownOn != today && settings.DailyFocusShowEveningReflectionAtWorkdayEnd &&
                now >= settings.EveningReviewTimeValue && day?.EveningPromptStatus == DailyFocusPromptStatus.Pending)
            {
                _eveningPromptShownOn = today;
                new DailyFocusEveningWindow(_dailyFocusViewModel) { Owner = this }.Show();
            }
        }
        catch (Exception ex)
        {
            App.LogStartupException("Daily focus check failed", ex);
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
