using System.Windows;
using ProductivityTimesheetApp.Services;

namespace ProductivityTimesheetApp.Views;

/// <summary>
/// Asks for the hosted account's email and password until the sign-in succeeds (DialogResult
/// true) or the window is closed.
/// </summary>
public partial class SignInWindow : Window
{
    private readonly SupabaseAuthService _authService;

    public SignInWindow(SupabaseAuthService authService, string message)
    {
        _authService = authService;
        InitializeComponent();
        MessageText.Text = message;
        Loaded += (_, _) => EmailBox.Focus();
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        SignInButton.IsEnabled = false;
        var result = await _authService.SignInAsync(EmailBox.Text, PasswordBox.Password);
        SignInButton.IsEnabled = true;
        if (result.IsValid)
        {
            DialogResult = true;
            return;
        }

        MessageText.Text = result.Message;
    }
}
