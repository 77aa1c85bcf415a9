/*
 * Hosts the dashboard and loads its DashboardViewModel the first time the control is loaded while
 * visible, and again whenever Reload is called. The close button does nothing itself and only
 * raises CloseRequested for the containing window to handle.
 */
using System.Windows;
using System.Windows.Controls;
using ProductivityTimesheetApp.ViewModels;

namespace ProductivityTimesheetApp.Views;

public partial class DashboardView : UserControl
{
    /// <summary>
    /// Defaults to true, so the close button is shown unless a host turns it off.
    /// </summary>
    public static readonly DependencyProperty ShowCloseButtonProperty =
        DependencyProperty.Register(
            nameof(ShowCloseButton),
            typeof(bool),
            typeof(DashboardView),
            new PropertyMetadata(true));

    private bool _hasLoaded;

    public DashboardView()
    {
        InitializeComponent();
        Loaded += DashboardViewOnLoaded;
    }

    public event EventHandler? CloseRequested;

    public bool ShowCloseButton
    {
        get => (bool)GetValue(ShowCloseButtonProperty);
        set => SetValue(ShowCloseButtonProperty, value);
    }

    /// <summary>
    /// Does nothing unless the DataContext is a DashboardViewModel, and as async void it cannot be
    /// awaited. Load errors appear in a message box owned by the containing window and are not
    /// passed to the caller.
    /// </summary>
    public async void Reload()
    {
        if (DataContext is not DashboardViewModel viewModel)
        {
            return;
        }

        try
        {
            await viewModel.LoadAsync();
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                Window.GetWindow(this),
                exception.Message,
                "Dashboard failed",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void DashboardViewOnLoaded(object sender, RoutedEventArgs e)
    {
        // Only the first Loaded event that finds the control visible triggers a load. If that
        // first event finds it hidden, loading waits for a later Loaded event.
        if (_hasLoaded || !IsVisible)
        {
            return;
        }

        _hasLoaded = true;
        Reload();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }
}
