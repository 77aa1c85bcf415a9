/*
 * A parent choice for a goal; ToString returns Name, so lists display it.
 */
namespace ProductivityTimesheetApp.Models;
public sealed record GoalParentOption(long? Id, string Name, string Group = "Other")
{
    public override string ToString() => Name;
}
