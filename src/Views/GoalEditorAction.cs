using System.Windows;
using ProductivityTimesheetApp.ViewModels;
using ProductivityTimesheetApp.Models;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ProductivityTimesheetApp.Views;

/// <summary>
/// Records which editor button closed the goal editor; None means neither Save nor Delete.
/// </summary>
public enum GoalEditorAction
{
    None,
    Save,
    Delete
}
