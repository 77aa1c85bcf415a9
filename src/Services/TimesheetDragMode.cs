using ProductivityTimesheetApp.Models;

namespace ProductivityTimesheetApp.Services;

public enum TimesheetDragColumn
{
    Planned,
    Actual
}

/// <summary>
/// Move relocates the dragged entries, while Fill copies them across the dragged range.
/// </summary>
public enum TimesheetDragMode
{
    Move,
    Fill
}
