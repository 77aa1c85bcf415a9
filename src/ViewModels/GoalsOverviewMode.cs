using Microsoft.Win32;
using ProductivityTimesheetApp.Models;
using ProductivityTimesheetApp.Services;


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
