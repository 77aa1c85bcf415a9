using System.Windows;
using ProductivityTimesheetApp.Models;

namespace ProductivityTimesheetApp.Views;

/// <summary>
/// Edits a to-do's additional info note. InfoText is set only when the user saves.
/// </summary>
public partial class TodoInfoWindow : Window
{
    public TodoInfoWindow(TodoItem item)
    {
        InitializeComponent();
        TitleText.Text = item.Title;
        InfoBox.Text = item.AdditionalInfo ?? string.Empty;
        Loaded += (_, _) =>
        {
            InfoBox.Focus();
            InfoBox.CaretIndex = InfoBox.Text.Length;
        };
    }

    /// <summary>
    /// The raw text; blank text is turned into "no info" by the caller's save.
    /// </summary>
    public string? InfoText { get; private set; }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        InfoText = InfoBox.Text;
        DialogResult = true;
    }
}
