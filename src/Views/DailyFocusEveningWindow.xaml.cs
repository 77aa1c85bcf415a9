using System.Windows;
using ProductivityTimesheetApp.ViewModels;

namespace ProductivityTimesheetApp.Views;

/// <summary>
/// Asks for today's evening reflection; Save records it and Skip marks the prompt skipped.
/// </summary>
public partial class DailyFocusEveningWindow : Window
{
    private readonly DailyFocusViewModel _viewModel;

    public DailyFocusEveningWindow(DailyFocusViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        ReflectionBox.Text = viewModel.Today?.EveningReflection ?? string.Empty;
        Loaded += (_, _) => ReflectionBox.Focus();
    }

    /// <summary>
    /// On failure the window stays open with the error shown, so the text is not lost.
    /// </summary>
    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        SetSavingState(true);
        try
        {
            await _viewModel.CompleteEveningPromptAsync(ReflectionBox.Text);
            Close();
        }
        catch (Exception exception)
        {
            App.LogStartupException("Evening Daily Focus save failed", exception);
            ErrorText.Text = "The reflection could not be saved.";
            ErrorText.Visibility = Visibility.Visible;
            SetSavingState(false);
        }
    }

    /// <summary>
    /// The window closes even if the skip fails to save; the failure is only logged.
    /// </summary>
    private async void SkipButton_Click(object sender, RoutedEventArgs e)
    {
        SetSavingState(true);
        try
        {
            await _viewModel.SkipEveningPromptAsync();
        }
        catch (Exception exception)
        {
            App.LogStartupException("Evening Daily Focus skip failed", exception);
        }
        finally
        {
            Close();
        }
    }

    private void SetSavingState(bool isSaving)
    {
        SaveButton.IsEnabled = !isSaving;
        SkipButton.IsEnabled = !isSaving;
    }
}
