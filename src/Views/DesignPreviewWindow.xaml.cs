/*
 * Window whose code only loads its XAML layout.
 */
using System.Windows;

namespace ProductivityTimesheetApp.Views;

public partial class DesignPreviewWindow : Window
{
    public DesignPreviewWindow()
    {
        InitializeComponent();
    }
}
