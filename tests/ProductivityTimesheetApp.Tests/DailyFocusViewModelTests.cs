/*
 * Drives DailyFocusViewModel against a fresh database per test and checks what reaches the
 * repository. The tests cover the morning and evening prompts, Big 3 edits that are saved only
 * after a debounce, and moving the journal to another day. A last test checks dashboard figures
 * that StatsService computes from saved timesheet slots and Big 3 items. Work the view model
 * finishes in the background is awaited by polling with WaitUntilAsync, not by reading once.
 */
using ProductivityTimesheetApp.Data;
using ProductivityTimesheetApp.Infrastructure;
using ProductivityTimesheetApp.Models;
using ProductivityTimesheetApp.Services;
using ProductivityTimesheetApp.ViewModels;

namespace ProductivityTimesheetApp.Tests;

public class DailyFocusViewModelTests
{
    private static async Task<(DailyFocusRepository Repository, DailyFocusViewModel ViewModel)> StartAsync()
    {
        var repository = new DailyFocusRepository(TestEnvironment.NewDatabasePath());
        var viewModel = new DailyFocusViewModel(repository);
        await viewModel.InitializeAsync();
        return (repository, viewModel);
    }

    /// <summary>
    /// Polls up to 100 times, 50 ms apart (about five seconds), then asserts once more, so a
    /// timeout fails the test instead of passing silently.
    /// </summary>
    private static async Task WaitUntilAsync(Func<Task<bool>> condition)
    {
        for (var attempt = 0; attempt < 100 && !await condition(); attempt++)
            await Task.Delay(50);
        Assert.True(await condition());
    }

    [Fact]
    public async Task MorningPromptCompletedOrSkippedIsSaved()
    {
        var (repository, viewModel) = await StartAsync();
        // Only two texts are given for three positions, so the third item is saved with empty
        // text.
        await viewModel.CompleteMorningPromptAsync("Sunshine", ["Plan", "Build"]);

        var saved = await repository.GetDayAsync(DemoMode.Today);
        Assert.Equal("Sunshine", saved.Gratitude);
        Assert.Equal(["Plan", "Build", ""], saved.Big3Items.OrderBy(item => item.Position).Select(item => item.Text));
        Assert.Equal(DailyFocusPromptStatus.Completed, saved.MorningPromptStatus);

        // A second view model on its own database shows that skipping is recorded as its own
        // status.
        var (otherRepository, other) = await StartAsync();
        await other.SkipMorningPromptAsync();
        Assert.Equal(DailyFocusPromptStatus.Skipped, (await otherRepository.GetDayAsync(DemoMode.Today)).MorningPromptStatus);
    }

    [Fact]
    public async Task Big3TextSavesAfterTheDebounceAndABlankItemCannotBeTicked()
    {
        var (repository, viewModel) = await StartAsync();
        viewModel.TodayBig3Items![0].Text = "Focus block";
        // Item 1 has no text, so the tick is undone at once; this is checked before any waiting.
        viewModel.TodayBig3Items[1].IsCompleted = true;

        Assert.False(viewModel.TodayBig3Items[1].IsCompleted);
        // The text reaches the database only after the debounce, so it is polled for rather than
        // read straight away.
        await WaitUntilAsync(async () => (await repository.GetDayAsync(DemoMode.Today)).Big3Items.Any(item => item.Text == "Focus block"));
        viewModel.Dispose();
    }

    [Fact]
    public async Task EveningReflectionIsSaved()
    {
        var (repository, viewModel) = await StartAsync();
        await viewModel.CompleteEveningPromptAsync("Good day");

        var saved = await repository.GetDayAsync(DemoMode.Today);
        Assert.Equal(("Good day", DailyFocusPromptStatus.Completed), (saved.EveningReflection, saved.EveningPromptStatus));
    }

    [Fact]
    public async Task JournalMovedToAnotherDateLoadsThatDay()
    {
        var (repository, viewModel) = await StartAsync();
        var yesterday = await repository.GetDayAsync(DemoMode.Today.AddDays(-1));
        yesterday.Gratitude = "Rain";
        await repository.SaveDayAsync(yesterday);

        // The command loads the previous day in the background. The wait ends only when the saved
        // "Rain" shows and loading has finished.
        viewModel.PreviousJournalDayCommand.Execute(null);

        await WaitUntilAsync(() => Task.FromResult(viewModel.JournalDay?.Gratitude == "Rain" && !viewModel.IsLoadingJournal));
        Assert.Equal(DemoMode.Today.AddDays(-1), viewModel.JournalDate);
    }

    [Fact]
    public async Task DashboardFiguresForARangeComeFromSavedSlotsAndBig3()
    {
        // Both repositories share one database file, so the stats can combine slots and Big 3
        // items from the same store.
        var path = TestEnvironment.NewDatabasePath();
        var timesheet = new TimesheetRepository(path);
        var focus = new DailyFocusRepository(path);
        var start = new DateTime(2025, 3, 3);
        for (var day = start; day <= start.AddDays(1); day = day.AddDays(1))
        {
            var slots = await timesheet.GetDayAsync(day);
            slots[36].ActualActivity = "Report";
            slots[36].EnergyLevel = "HP";
            await timesheet.SaveDayAsync(slots);
            var focusDay = await focus.GetDayAsync(day);
            focusDay.Big3Items[0].Text = "Ship";
            // The item is ticked only on the first day, so the week's Big 3 completion reads "1 /
            // 2".
            focusDay.Big3Items[0].IsCompleted = day == start;
            await focus.SaveDayAsync(focusDay);
        }

        var rangeSlots = new List<TimesheetSlot>();
        // Slots are read for all seven days although only two were saved, so days never saved come
        // back as empty slots.
        for (var day = start; day <= start.AddDays(6); day = day.AddDays(1))
            rangeSlots.AddRange(await timesheet.GetDayAsync(day));
        var stats = StatsService.Calculate(rangeSlots, await focus.GetBig3ItemsAsync(start, start.AddDays(6)));

        Assert.Equal("1 / 2", StatsService.Card(StatsService.Big3Completion, stats).Value);
        // Every slot with an actual activity carries energy level "HP", and the priority-time card
        // is expected to show "100%".
        Assert.Equal("100%", StatsService.Card(StatsService.PriorityTime, stats).Value);
        // Days with no slots saved are still read as empty days, and the history lists only days with Big 3.
        Assert.Equal(2, StatsService.Section(StatsService.Big3Section, stats).Rows.Count);
    }
}
