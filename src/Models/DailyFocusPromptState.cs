using System.ComponentModel;using System.Runtime.CompilerServices;
namespace ProductivityTimesheetApp.Models;

/// <summary>
/// Members are not declared in horizon length order, so their numeric values cannot be used to
/// compare horizons.
/// </summary>
public enum GoalHorizon
{
    ThreeYear,
    Yearly,
    Monthly,
    Quarterly,
    Weekly,
    FiveYear,
    TenYear
}

public enum YearlyPeriodMode
{
    CalendarYear,
    AgeYear
}

public enum DailyFocusPromptStatus
{
    Pending,
    Completed,
    Skipped
}
