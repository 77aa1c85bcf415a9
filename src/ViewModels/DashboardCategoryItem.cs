/*
 * Holds one dashboard category row: name, hours, share and brush, with display text such as "2.5
 * h" and "40%".
 */
using System.Windows.Media;
using ProductivityTimesheetApp.Models;

namespace ProductivityTimesheetApp.ViewModels;

public sealed class DashboardCategoryItem
{
    public string Name { get; init; } = string.Empty;
    public double Hours { get; init; }
    public double Percentage { get; init; }
    public Brush Brush { get; init; } = Brushes.SlateGray;
    public string HoursText => $"{Hours:0.##} h";
    public string PercentageText => $"{Percentage:0}%";
}
