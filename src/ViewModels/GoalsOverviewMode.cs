using Microsoft.Win32;
using ProductivityTimesheetApp.Models;
using ProductivityTimesheetApp.Services;
using Wpf.Ui.Controls;


namespace ProductivityTimesheetApp.ViewModels;

/// <summary>
/// Selects which overview of goals is shown.
/// </summary>
public enum GoalsOverviewMode
{
    Today,
    Horizons,
    Execution,
    Direction
}
