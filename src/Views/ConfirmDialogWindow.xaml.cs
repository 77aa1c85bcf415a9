using System.Windows;

namespace ProductivityTimesheetApp.Views;

public partial class ConfirmDialogWindow : Window
{
    private ConfirmDialogWindow(string title, string message, string confirmText, string cancelText)
    {
        InitializeComponent();
        Title = title;
        MessageText.Text = message;
        ConfirmButton.Content = confirmText;
        CancelButton.Content = cancelText;
    }

    /// <summary>
    /// Returns true only when the confirm button was pressed; Esc or closing the window cancels.
    /// </summary>
    public static bool Show(Window? owner, string title, string message, string confirmText, string cancelText)
    {
        var dialog = new ConfirmDialogWindow(title, message, confirmText, cancelText) { Owner = owner };
        return dialog.ShowDialog() == true;
    }

    private void Confirm_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
