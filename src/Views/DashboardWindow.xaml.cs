/*
 * Window that closes itself when its dashboard view raises CloseRequested.
 */
using System.Windows;

namespace ProductivityTimesheetApp.Views;

public partial class DashboardWindow : Window
{
    public DashboardWindow()
    {
        InitializeComponent();
    }

    private void DashboardView_CloseRequested(object? sender, EventArgs e)
    {
        Close();
    }
}
