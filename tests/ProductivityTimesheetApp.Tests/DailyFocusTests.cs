/*
 * Saves two days of daily-focus entries, reads them back for March and checks the exact CSV and
 * Excel output. Both exports use that one list, and so does CalculateCompletion. The second test
 * checks that no days, or only a day with a whitespace item, give zero counts and a null
 * percentage.
 */
using ClosedXML.Excel;
using ProductivityTimesheetApp.Data;
using ProductivityTimesheetApp.Infrastructure;
using ProductivityTimesheetApp.Models;
using ProductivityTimesheetApp.Services;

namespace ProductivityTimesheetApp.Tests;

public class DailyFocusTests
{
    /// <summary>
    /// As the CSV header shows, the four flags switch on gratitude, the three Big 3 texts,
    /// completion and evening reflection; the date column is always written.
    /// </summary>
    private static readonly DailyFocusExportOptions AllColumns = new(true, true, true, true);

    [Fact]
    public async Task RangeExportsToCsvAndExcelWithCompletionOverNonBlankItems()
    {
        var repository = new DailyFocusRepository(TestEnvironment.NewDatabasePath());
        var first = await repository.GetDayAsync(new DateTime(2025, 3, 3));
        first.Gratitude = "Sun, coffee";
        first.Big3Items[0].Text = "Write report";
        first.Big3Items[0].IsCompleted = true;
        first.Big3Items[1].Text = "+1 call";
        first.EveningReflection = "Calm day";
        await repository.SaveDayAsync(first);
        var second = await repository.GetDayAsync(new DateTime(2025, 3, 5));
        second.Big3Items[0].Text = "Review";
        second.Big3Items[0].IsCompleted = true;
        await repository.SaveDayAsync(second);
        var days = await repository.GetRangeAsync(new DateTime(2025, 3, 1), new DateTime(2025, 3, 31));
        var service = new DailyFocusExportService();

        var csvPath = Path.Combine(DemoMode.DataDirectory, Guid.NewGuid().ToString("N") + ".csv");
        await service.ExportCsvAsync(csvPath, days, AllColumns);
        // The gratitude containing a comma is quoted, and "+1 call" is written with a leading
        // apostrophe. Completion counts ticked items over items with text: 1/2 on the first day
        // and 1/1 on the second.
        Assert.Equal(
            [
                "Date,Gratitude,Big 3 #1,Big 3 #2,Big 3 #3,Big 3 Completion,Evening Reflection",
                "2025-03-03,\"Sun, coffee\",Write report,'+1 call,,1/2,Calm day",
                "2025-03-05,,Review,,,1/1,"
            ],
            await File.ReadAllLinesAsync(csvPath));

        var xlsxPath = Path.ChangeExtension(csvPath, ".xlsx");
        // With gratitude and the Big 3 texts switched off, three columns remain; the date cell
        // must read back as a real date, not as text.
        await service.ExportExcelAsync(xlsxPath, days, new DailyFocusExportOptions(false, false, true, true));
        using (var workbook = new XLWorkbook(xlsxPath))
        {
            var sheet = workbook.Worksheet(1);
            Assert.Equal(3, sheet.LastRowUsed()!.RowNumber());
            Assert.Equal(["Date", "Big 3 Completion", "Evening Reflection"], sheet.Row(1).CellsUsed().Select(cell => cell.GetString()));
            Assert.Equal(new DateTime(2025, 3, 3), sheet.Cell(2, 1).GetDateTime());
            Assert.Equal("1/2", sheet.Cell(2, 2).GetString());
            Assert.Equal("Calm day", sheet.Cell(2, 3).GetString());
            Assert.Equal("1/1", sheet.Cell(3, 2).GetString());
        }

        // Over both days, 1 + 1 ticked items out of 2 + 1 items with text gives (2, 3).
        var completion = DailyFocusExportService.CalculateCompletion(days);
        Assert.Equal((2, 3), (completion.Completed, completion.Total));
    }

    [Fact]
    public void CompletionWithoutItemsHasNoPercentage()
    {
        var blankDay = new DailyFocusDay { FocusDate = new DateTime(2025, 3, 3) };
        // A whitespace-only item counts as blank even though it is ticked, so this day must give
        // the same result as no days at all.
        blankDay.Big3Items.Add(new DailyFocusBig3Item { Position = 1, Text = " ", IsCompleted = true });

        foreach (var days in new[] { Array.Empty<DailyFocusDay>(), [blankDay] })
        {
            var completion = DailyFocusExportService.CalculateCompletion(days);
            Assert.Equal((0, 0), (completion.Completed, completion.Total));
            Assert.Null(completion.Percentage);
        }
    }
}
