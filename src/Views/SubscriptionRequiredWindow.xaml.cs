using System.Windows;

namespace ProductivityTimesheetApp.Views;

/// <summary>
/// Shown when the sign-in succeeded but no subscription allows the program; closing the window
/// counts as Exit.
/// </summary>
public partial class SubscriptionRequiredWindow : Window
{
    public SubscriptionRequiredWindow(string message)
    {
        InitializeComponent();
        MessageText.Text = message;
    }

    public SubscriptionRequiredAction SelectedAction { get; private set; } = SubscriptionRequiredAction.Exit;

    private void Choice_Click(object sender, RoutedEventArgs e)
    {
        SelectedAction = (SubscriptionRequiredAction)((FrameworkElement)sender).Tag;
        DialogResult = true;
    }
}
