using System.Windows;
using System.Windows.Controls;
namespace ProductivityTimesheetApp.Views.Controls;

/// <summary>
/// Whether a calendar selection covers a single day or a whole week.
/// </summary>
public enum WeekCalendarSelectionKind
{
    Day,
    Week
}
