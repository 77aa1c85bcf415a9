/*
 * Asks for a date of birth in dd/MM/yyyy, prefilled from the given value or empty, and on Save
 * exposes it through Birthday with a true dialog result; Cancel returns false and leaves Birthday
 * null.
 */
using System.Globalization;
using System.Windows;
using ProductivityTimesheetApp.Infrastructure;

namespace ProductivityTimesheetApp.Views;

public partial class GoalBirthdayWindow : Window
{
    public GoalBirthdayWindow(DateTime? birthday)
    {
        InitializeComponent();
        BirthdayBox.Text = birthday?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? string.Empty;
        Loaded += (_, _) => BirthdayBox.Focus();
    }

    public DateTime? Birthday { get; private set; }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Visibility = Visibility.Collapsed;
        // Only the exact invariant dd/MM/yyyy form is accepted, so "5/3/1990" fails while
        // "05/03/1990" gives 5 March 1990.
        if (!DateTime.TryParseExact(BirthdayBox.Text.Trim(), "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
        {
            ErrorText.Text = "Please enter a valid date of birth.";
            ErrorText.Visibility = Visibility.Visible;
            return;
        }

        // Today itself is rejected; the date must be strictly earlier than DemoMode.Today.
        if (parsed.Date >= DemoMode.Today)
        {
            ErrorText.Text = "Date of birth must be in the past.";
            ErrorText.Visibility = Visibility.Visible;
            return;
        }

        Birthday = parsed.Date;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
