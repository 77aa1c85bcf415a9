/*
 * Checks how StatsService and AppSettingsService tidy stored choices: unknown card ids are
 * dropped, a card list is cut to a maximum, names are matched ignoring case and spacing with
 * duplicates removed, and a save followed by a fresh load gives back the tidied values. Tests that
 * write settings.json delete it in finally, so the tests after them load defaults.
 */
using ProductivityTimesheetApp.Services;

namespace ProductivityTimesheetApp.Tests;

public class SettingsTests
{
    [Fact]
    public void CardsSkipUnknownIdsAndKeepTheMaximum()
    {
        // The last argument is the most cards to return: the unknown id is skipped before
        // counting, so the first two known ids are kept and Big3Completion is left out.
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
            // A new AppSettingsService reads settings.json from the data folder when it is
            // constructed.
            var settings = new AppSettingsService().Current;

            // Unknown ids are dropped, "actualtime" is matched ignoring case and takes the first
            // place as ActualTime, the later exact duplicate is dropped, and TopTimeCategory is
            // not kept.
            Assert.Equal(["ActualTime", "Big3Completion", "PriorityTime", "WastedTime"], settings.DashboardKpisAdvanced);
            Assert.Equal(["TimeByCategory"], settings.DashboardSections);
            // A card selection never stored starts from its mode's default cards.
            Assert.Equal(StatsService.DefaultKpis("Simple"), settings.TimesheetStatsSimple!);
        }
        finally
        {
            TestEnvironment.WriteSettings(null);
        }
    }

    [Fact]
    public async Task SettingsAreSavedAndLoadedBackNormalized()
    {
        try
        {
            var service = AppSettingsService.CreateWithDefaults();
            service.Current.WeeklyReportDay = " friday ";
            service.Current.Categories = ["Deep Work", " deep work ", "Admin"];
            // Loading trims and capitalizes the day, drops a category equal to another once
            // trimmed and compared ignoring case, and parses the one-digit hour into a TimeSpan.
            service.Current.WorkdayStartTime = "8:30";
            await service.SaveAsync();

            var loaded = new AppSettingsService();

            // A null LoadException shows the saved file was read without error.
            Assert.Null(loaded.LoadException);
            Assert.Equal("Friday", loaded.Current.WeeklyReportDay);
            Assert.Equal(["Deep Work", "Admin"], loaded.Current.Categories);
            Assert.Equal(new TimeSpan(8, 30, 0), loaded.Current.WorkdayStartTimeValue);
        }
        finally
        {
            TestEnvironment.WriteSettings(null);
        }
    }
}
