namespace ProductivityTimesheetApp.Models;

/// <summary>
/// A goal of the legacy WeeklyGoals table, ordered within its week by Position.
/// </summary>
public sealed class WeeklyGoal
{
    public long? Id { get; set; }
    public DateTime WeekStartDate { get; set; }
    public int Position { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool IsCompleted { get; set; }
    public DateTime? CompletedAtUtc { get; set; }
    public DateTime? CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
}
