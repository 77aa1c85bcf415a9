using ProductivityTimesheetApp.Services;

namespace ProductivityTimesheetApp.Tests;

public class StatsSelectionTests
{
    [Fact]
    public void CardsSkipUnknownIdsAndKeepTheMaximum()
    {
        var cards = StatsService.Cards(["Nope", StatsService.ActualTime, StatsService.WastedTime, StatsService.Big3Completion], new StatsSnapshot(), 2).ToList();

        Assert.Equal([StatsService.ActualTime, StatsService.WastedTime], cards.Select(card => card.Id));
    }

    [Fact]
    public void StoredSelectionsComeBackNormalized()
    {
        TestEnvironment.WriteSettings("""
            {
              "DashboardKpisAdvanced": ["Unknown", "actualtime", "Big3Completion", "ActualTime", "PriorityTime", "WastedTime", "TopTimeCategory"],
              "DashboardSections": ["TimeByCategory", "Missing"]
            }
            """);
        try
        {
            var settings = new AppSettingsService().Current;

            Assert.Equal(["ActualTime", "Big3Completion", "PriorityTime", "WastedTime"], settings.DashboardKpisAdvanced);
            Assert.Equal(["TimeByCategory"], settings.DashboardSections);
            // A selection never stored gets the first ids, up to its maximum.
            Assert.Equal(StatsService.KpiIds.Take(5), settings.TimesheetStatsAdvanced!);
        }
        finally
        {
            TestEnvironment.WriteSettings(null);
        }
    }
}
