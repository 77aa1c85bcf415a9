using ProductivityTimesheetApp.Data;
using ProductivityTimesheetApp.Models;
using ProductivityTimesheetApp.Services;

namespace ProductivityTimesheetApp.Tests;

public class TimesheetTests
{
    private static readonly DateTime Day = new(2025, 3, 5);

    private static async Task<TimesheetRepository> NewRepositoryAsync()
    {
        var repository = new TimesheetRepository(TestEnvironment.NewDatabasePath());
        await repository.InitializeAsync();
        return repository;
    }

    private static TimesheetSlot At(IReadOnlyList<TimesheetSlot> slots, int hour, int minute = 0) =>
        slots.Single(slot => slot.StartTime == new TimeSpan(hour, minute, 0));

    [Fact]
    public async Task ADaySlotsAreSavedAndReadBack()
    {
        var repository = await NewRepositoryAsync();
        var saved = new List<TimesheetSlot>();
        // SlotSaved is raised once for each slot written, so saving a whole day raises it 96
        // times.
        repository.SlotSaved += saved.Add;
        // A day with nothing stored still comes back as 96 quarter-hour slots.
        var slots = await repository.GetDayAsync(Day);
        var nine = At(slots, 9);
        nine.PlannedActivity = "Report";
        nine.ActualActivity = "Report";
        nine.Project = "Alpha";
        nine.Category = "Action 1";
        nine.EnergyLevel = "HP";
        nine.Status = "Done";
        await repository.SaveDayAsync(slots);

        // A second repository on the same file shows the values came from the database and not
        // from objects held in memory.
        var reloaded = await new TimesheetRepository(repository.DatabasePath).GetDayAsync(Day);

        Assert.Equal(96, reloaded.Count);
        Assert.Equal(96, saved.Count);
        var again = At(reloaded, 9);
        Assert.Equal(("Report", "Report", "Alpha", "Action 1", "HP", "Done"), (again.PlannedActivity, again.ActualActivity, again.Project, again.Category, again.EnergyLevel, again.Status));
        // The last slot ends at 24:00, expressed as one whole day rather than zero.
        Assert.Equal(TimeSpan.FromDays(1), reloaded[^1].EndTime);
    }

    [Fact]
    public async Task ADayExportedToCsvImportsBackIntoTheRepository()
    {
        var repository = await NewRepositoryAsync();
        var slots = await repository.GetDayAsync(Day);
        // A comma and quotes inside a field must survive CSV quoting and come back unchanged.
        At(slots, 10).PlannedActivity = "Call, \"urgent\"";
        // A field starting with "=" is changed on export so a spreadsheet reads it as text; the
        // formula text itself is kept.
        At(slots, 10).ActualActivity = "=SUM(A1)";
        var csv = new CsvTimesheetService();
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".csv");
        await csv.ExportDayAsync(path, slots);

        var imported = await csv.ImportAsync(path);
        var target = await NewRepositoryAsync();
        // Imported slots carry their own date, so saving them into a different database puts them
        // on Day there.
        await target.SaveDayAsync(imported);
        var ten = At(await target.GetDayAsync(Day), 10);

        Assert.Equal(96, imported.Count);
        Assert.Equal("Call, \"urgent\"", ten.PlannedActivity);
        // Formula-like text is defused on export and stays text.
        Assert.NotEqual("=SUM(A1)", ten.ActualActivity);
        Assert.Contains("SUM(A1)", ten.ActualActivity);
    }

    [Fact]
    public async Task CsvImportRejectsShortRowsAndBadTimes()
    {
        var csv = new CsvTimesheetService();
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".csv");
        // A row with only three fields raises InvalidDataException.
        await File.WriteAllTextAsync(path, "date,start_time,end_time\n2025-03-05,09:00,09:15\n");
        await Assert.ThrowsAsync<InvalidDataException>(() => csv.ImportAsync(path));

        // A row with enough fields but a start time of "9am" fails parsing with FormatException.
        await File.WriteAllTextAsync(path, "2025-03-05,9am,,Plan,Actual,Cat,HP,Done\n");
        await Assert.ThrowsAsync<FormatException>(() => csv.ImportAsync(path));
    }

    [Fact]
    public async Task DragMoveSwapAndFillAreSavedWithTheMovedTodo()
    {
        var repository = await NewRepositoryAsync();
        var todos = new TodoRepository(repository.DatabasePath);
        var todo = new TodoItem { Title = "Write tests", AssignedDate = Day };
        await todos.SaveAsync(todo);
        var slots = await repository.GetDayAsync(Day);
        At(slots, 9).PlannedActivity = "Email";
        At(slots, 10).PlannedActivity = "Gym";

        // Dragging 9:00 onto the filled 10:00 in the Planned column swaps the two texts;
        // ChangedSlots holds the slots to write.
        var move = TimesheetDragService.ApplyMoveOrSwap(At(slots, 9), At(slots, 10), TimesheetDragColumn.Planned);
        // Filling copies the source slot's text, Email after the swap, into the listed slots.
        var fill = TimesheetDragService.ApplyFill(At(slots, 10), [At(slots, 10, 15), At(slots, 10, 30)], TimesheetDragColumn.Planned);
        var todoChange = TimesheetDragService.MoveTodo(todo, At(slots, 14));
        At(slots, 14).PlannedActivity = todo.Title;
        await repository.SaveDragAsync(move.ChangedSlots.Concat(fill.ChangedSlots).Append(At(slots, 14)), [todoChange]);

        var reloaded = await repository.GetDayAsync(Day);
        // Traced: after the swap 9:00 holds Gym and 10:00 holds Email, and the fill copies Email
        // to 10:15 and 10:30.
        Assert.Equal(["Gym", "Email", "Email", "Email"], new[] { (9, 0), (10, 0), (10, 15), (10, 30) }.Select(time => At(reloaded, time.Item1, time.Item2).PlannedActivity));
        Assert.Equal("Write tests", At(reloaded, 14).PlannedActivity);
        var scheduled = await todos.GetByIdAsync(todo.Id);
        Assert.Equal((Day, new TimeSpan(14, 0, 0), "Write tests"), (scheduled!.ScheduledDate, scheduled.ScheduledTime, scheduled.ScheduledTitle));
    }

    [Fact]
    public void OutlookAndRecurringPlannedEntriesCannotBeDragged()
    {
        var outlook = new TimesheetSlot { OutlookEventId = "event-1" };
        var recurring = new TimesheetSlot { PlannedActivitySource = TimesheetDragService.RecurringSource };

        // Outlook-linked and recurring planned entries return a reason for blocking the move,
        // while the Outlook slot can still be moved in the Actual column.
        Assert.NotNull(TimesheetDragService.GetMoveBlockReason(outlook, TimesheetDragColumn.Planned));
        Assert.NotNull(TimesheetDragService.GetMoveBlockReason(recurring, TimesheetDragColumn.Planned));
        Assert.Null(TimesheetDragService.GetMoveBlockReason(outlook, TimesheetDragColumn.Actual));
    }

    [Fact]
    public void RecurringRulesAreNormalizedWhenSettingsLoad()
    {
        TestEnvironment.WriteSettings("""
            { "RecurringPlannedActivities": [
                { "ActivityTitle": " Standup ", "StartTime": "09:00", "EndTime": "09:15", "DaysOfWeek": ["monday", "Funday", "Monday"] },
                { "ActivityTitle": "Backwards", "StartTime": "10:00", "EndTime": "09:00", "DaysOfWeek": ["Tuesday"] },
                { "ActivityTitle": "No days", "StartTime": "11:00", "EndTime": "11:30", "DaysOfWeek": [] } ] }
            """);
        try
        {
            // Only Standup is kept: Backwards ends before it starts and No days has no days.
            var rule = Assert.Single(new AppSettingsService().Current.RecurringPlannedActivities!);
            Assert.Equal("Standup", rule.ActivityTitle);
            // Day names are matched ignoring case, unknown names are dropped and the duplicate
            // Monday is removed.
            Assert.Equal(["Monday"], rule.DaysOfWeek);
        }
        finally
        {
            TestEnvironment.WriteSettings(null);
        }
    }

    [Fact]
    public async Task StatsCardsOfALoggedDay()
    {
        var repository = await NewRepositoryAsync();
        var slots = await repository.GetDayAsync(Day);
        (At(slots, 9).PlannedActivity, At(slots, 9).ActualActivity, At(slots, 9).EnergyLevel) = ("Report", "report", "HP");
        (At(slots, 9, 15).PlannedActivity, At(slots, 9, 15).ActualActivity, At(slots, 9, 15).Category) = ("Report", "Scrolling", "Wasted Time");
        At(slots, 9, 30).PlannedActivity = "Gym";
        await repository.SaveDayAsync(slots);

        var stats = StatsService.Calculate(await repository.GetDayAsync(Day));
        var cards = StatsService.Cards([StatsService.PlannedVsActual, StatsService.WastedTime, StatsService.ActualTime], stats).ToDictionary(card => card.Id);

        // Three slots are planned and one matches, so 1 of 3 gives 33%.
        Assert.Equal("33%", cards[StatsService.PlannedVsActual].Value);
        // One of the two slots with an actual activity is wasted, giving 50%.
        Assert.Equal("50%", cards[StatsService.WastedTime].Detail);
        // Two quarter-hour slots have an actual activity, making 30 minutes.
        Assert.Equal(30, stats.ActualMinutes);
    }

    [Fact]
    public void PlanAndActualAreMatchedIgnoringCaseAndSpacing()
    {
        // Runs of spaces are collapsed and case is ignored before planned and actual are compared.
        Assert.Equal(PlanActualClassification.Matched, PlanActualMatcher.Classify(new TimesheetSlot { PlannedActivity = "Deep  Work", ActualActivity = "deep work" }));
        Assert.Equal(PlanActualClassification.Different, PlanActualMatcher.Classify(new TimesheetSlot { PlannedActivity = "Gym", ActualActivity = "Email" }));
        // A plan with no actual counts as Missed, and an actual with no plan as Unplanned.
        Assert.Equal(PlanActualClassification.Missed, PlanActualMatcher.Classify(new TimesheetSlot { PlannedActivity = "Gym" }));
        Assert.Equal(PlanActualClassification.Unplanned, PlanActualMatcher.Classify(new TimesheetSlot { ActualActivity = "Email" }));
    }

    [Fact]
    public async Task WeeklyReportIsBuiltFromAWeekOfSlotsAndBig3()
    {
        var repository = await NewRepositoryAsync();
        var monday = new DateTime(2025, 3, 3);
        // Fills the 9:00 slot of each day from Monday to Friday, five slots in all.
        for (var day = monday; day < monday.AddDays(5); day = day.AddDays(1))
        {
            var slots = await repository.GetDayAsync(day);
            (At(slots, 9).PlannedActivity, At(slots, 9).ActualActivity, At(slots, 9).Category) = ("Report", "Report", "Action 1");
            await repository.SaveDayAsync(slots);
        }
        var focus = new DailyFocusRepository(repository.DatabasePath);
        var focusDay = await focus.GetDayAsync(monday);
        focusDay.Big3Items[0].Text = "Ship it";
        focusDay.Big3Items[0].IsCompleted = true;
        await focus.SaveDayAsync(focusDay);
        var settings = AppSettingsService.CreateWithDefaults();
        // The Outlook service here has no sign-in, and the preview below is still built from the
        // slots and Big3 items.
        var report = new WeeklyPerformanceReportService(repository, new OutlookCalendarService(settings), settings);

        var text = await report.BuildReportPreviewAsync(monday, monday.AddDays(6));

        Assert.Contains("Total actual logged hours", text);
        // Five quarter-hour slots make 1.25 hours.
        Assert.Contains("1.25", text);
        Assert.Contains("Action 1", text);
    }
}
