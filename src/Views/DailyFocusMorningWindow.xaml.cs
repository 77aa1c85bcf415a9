/*
 * Shows the morning Daily Focus prompt, filled in from the view model's current day, and on Start
 * saves it through the view model, while skipping records a skip instead. Closing is gated: an
 * ordinary close request is cancelled and turned into a skip, which closes the window again once
 * it finishes, whereas CloseForApplication and manual-test mode close at once. _isSaving stops a
 * save or skip from starting while another runs, and both buttons are disabled meanwhile. A failed
 * save keeps the window open with an error, but a failed skip is only logged and the window still
 * closes.
 */
using System.Windows;
using ProductivityTimesheetApp.ViewModels;
using ProductivityTimesheetApp.Services;
using ProductivityTimesheetApp.Models;

namespace ProductivityTimesheetApp.Views;

public partial class DailyFocusMorningWindow : Window
{
    private readonly DailyFocusViewModel _viewModel;
    private readonly bool _isManualTest;
    /// <summary>
    /// Set just before a deliberate Close so the Closing handler lets it through instead of
    /// cancelling it.
    /// </summary>
    private bool _allowClose;
    private bool _isSaving;
    /// <summary>
    /// Together with _isClosed, this makes CloseForApplication do nothing once closing has begun or
    /// the window has closed.
    /// </summary>
    private bool _isClosing;
    private bool _isClosed;

    public DailyFocusMorningWindow(
        DailyFocusViewModel viewModel,
        bool showGratitude,
        bool showBig3,
        IReadOnlyList<DailyFocusGoalContextGroup>? goalContextGroups = null,
        bool isManualTest = false)
    {
        InitializeComponent();
        _viewModel = viewModel;
        _isManualTest = isManualTest;
        GratitudeSection.Visibility = showGratitude ? Visibility.Visible : Visibility.Collapsed;
        Big3Section.Visibility = showBig3 ? Visibility.Visible : Visibility.Collapsed;
        ConfigureGoalContext(goalContextGroups ?? Array.Empty<DailyFocusGoalContextGroup>());
        var day = viewModel.Today;
        GratitudeBox.Text = day?.Gratitude ?? string.Empty;
        // Items are sorted by Position and fill the boxes in that order, so items at positions 2
        // and 1 go to the first and second boxes and leave the third empty.
        var big3 = day?.Big3Items
            .OrderBy(item => item.Position)
            .ToList() ?? new List<DailyFocusBig3Item>();
        Big3FirstBox.Text = big3.ElementAtOrDefault(0)?.Text ?? string.Empty;
        Big3SecondBox.Text = big3.ElementAtOrDefault(1)?.Text ?? string.Empty;
        Big3ThirdBox.Text = big3.ElementAtOrDefault(2)?.Text ?? string.Empty;
        if (_isManualTest)
        {
            SkipButton.Content = "CLOSE";
        }

        Closing += DailyFocusMorningWindow_Closing;
        Closed += (_, _) => _isClosed = true;
        // Focuses the first visible input: the gratitude box if it is shown, otherwise the first
        // Big 3 box.
        Loaded += (_, _) => (showGratitude ? GratitudeBox : Big3FirstBox).Focus();
    }

    private void ConfigureGoalContext(IReadOnlyList<DailyFocusGoalContextGroup> groups)
    {
        GoalContextGroupsList.ItemsSource = groups;
        GoalContextSection.Visibility = groups.Count == 0
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    public void CloseForApplication()
    {
        if (_isClosing || _isClosed)
        {
            return;
        }

        _allowClose = true;
        _isClosing = true;
        Close();
    }

    private async void StartButton_Click(object sender, RoutedEventArgs e)
    {
        await CompleteAsync();
    }

    private async void SkipButton_Click(object sender, RoutedEventArgs e)
    {
        await SkipAsync();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private async void DailyFocusMorningWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Manual-test windows close freely, with no skip recorded.
        if (_allowClose || _isManualTest)
        {
            _isClosing = true;
            return;
        }

        // The close is cancelled and a skip runs, which closes the window when it ends. If a save
        // is in progress, SkipAsync returns at once, so the close request is simply refused.
        e.Cancel = true;
        await SkipAsync();
    }

    private async Task CompleteAsync()
    {
        if (_isSaving)
        {
            return;
        }

        SetSavingState(true);
        try
        {
            // All three Big 3 boxes are sent, including empty ones and those in a collapsed
            // section.
            await _viewModel.CompleteMorningPromptAsync(
                GratitudeBox.Text,
                new[] { Big3FirstBox.Text, Big3SecondBox.Text, Big3ThirdBox.Text });
            // Reached only after a successful save; on an exception the window stays open and the
            // buttons are re-enabled.
            _allowClose = true;
            Close();
        }
        catch (Exception exception)
        {
            App.LogStartupException("Morning Daily Focus save failed", exception);
            ShowError("Daily Focus could not be saved. The Timesheet remains available.");
        }
        finally
        {
            SetSavingState(false);
        }
    }

    private async Task SkipAsync()
    {
        if (_isSaving)
        {
            return;
        }

        if (_isManualTest)
        {
            _allowClose = true;
            Close();
            return;
        }

        SetSavingState(true);
        try
        {
            await _viewModel.SkipMorningPromptAsync();
        }
        catch (Exception exception)
        {
            App.LogStartupException("Morning Daily Focus skip failed", exception);
        }
        finally
        {
            // This is in finally, so the window closes even when the skip failed.
            _allowClose = true;
            Close();
        }
    }

    private void SetSavingState(bool isSaving)
    {
        _isSaving = isSaving;
        StartButton.IsEnabled = !isSaving;
        SkipButton.IsEnabled = !isSaving;
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
