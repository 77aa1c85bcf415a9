/*
 * Checks that the Big 3 summary returns the pair in the order (completed, total). With two items
 * given text and only the first ticked, a swapped pair would read (2, 1) instead of (1, 2).
 */
using ProductivityTimesheetApp.Data;

namespace ProductivityTimesheetApp.Tests;

public class DailyFocusRepositoryTests
{
    [Fact]
    public async Task Big3SummaryCountsCompletedAndTotalTheRightWayRound()
    {
        var repository = new DailyFocusRepository(TestEnvironment.NewDatabasePath());
        var date = new DateTime(2025, 3, 5);
        var day = await repository.GetDayAsync(date);
        day.Big3Items[0].Text = "Write the report";
        day.Big3Items[0].IsCompleted = true;
        day.Big3Items[1].Text = "Call the bank";
        await repository.SaveDayAsync(day);

        var (completed, total) = await repository.GetBig3SummaryAsync(date, date);

        Assert.Equal(1, completed);
        Assert.Equal(2, total);
    }
}
