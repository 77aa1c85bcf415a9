using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ClosedXML.Excel;
using ProductivityTimesheetApp.Infrastructure;
using ProductivityTimesheetApp.Models;

namespace ProductivityTimesheetApp.Services
{
    /// <summary>
    /// Writes Daily Focus days as one row per day, in date order, to CSV or an Excel workbook.
    /// </summary>
    public sealed class DailyFocusExportService
    {
        private const int Big3Columns = 3;

        public async Task ExportCsvAsync(string path, IReadOnlyList<DailyFocusDay> days, DailyFocusExportOptions options)
        {
            var builder = new StringBuilder();
            foreach (var row in BuildRows(days, options))
            {
                builder.AppendJoin(',', row.Select(value => CsvTimesheetService.Escape(CsvTimesheetService.SanitizeForCsvExport(value))));
                builder.AppendLine();
            }

            await File.WriteAllTextAsync(path, builder.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// Cells are written as text, except the Date column, which holds real dates.
        /// </summary>
        public async Task ExportExcelAsync(string path, IReadOnlyList<DailyFocusDay> days, DailyFocusExportOptions options)
        {
            var rows = BuildRows(days, options);
            using var workbook = new XLWorkbook();
            var sheet = workbook.AddWorksheet("Daily Focus");
            for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
            {
                for (var columnIndex = 0; columnIndex < rows[rowIndex].Count; columnIndex++)
                {
                    var cell = sheet.Cell(rowIndex + 1, columnIndex + 1);
                    if (rowIndex > 0 && columnIndex == 0)
                    {
                        cell.Value = DateTime.ParseExact(rows[rowIndex][0], SlotTime.DateFormat, CultureInfo.InvariantCulture);
                        cell.Style.DateFormat.Format = "yyyy-mm-dd";
                    }
                    else
                    {
                        cell.Value = rows[rowIndex][columnIndex];
                    }
                }
            }

            // ClosedXML saves synchronously, so the workbook goes to memory first and the file is
            // written asynchronously.
            using var stream = new MemoryStream();
            workbook.SaveAs(stream);
            await File.WriteAllBytesAsync(path, stream.ToArray());
        }

        /// <summary>
        /// Totals over all days; Big 3 items with blank text are not counted.
        /// </summary>
        public static DailyFocusCompletionSummary CalculateCompletion(IReadOnlyList<DailyFocusDay> days)
        {
            var items = days.SelectMany(PopulatedBig3Items).ToList();
            return new DailyFocusCompletionSummary(items.Count(item => item.IsCompleted), items.Count);
        }

        private static List<IReadOnlyList<string>> BuildRows(IReadOnlyList<DailyFocusDay> days, DailyFocusExportOptions options)
        {
            var header = new List<string> { "Date" };
            if (options.IncludeGratitude) header.Add("Gratitude");
            if (options.IncludeBig3) header.AddRange(Enumerable.Range(1, Big3Columns).Select(number => $"Big 3 #{number}"));
            if (options.IncludeBig3Completion) header.Add("Big 3 Completion");
            if (options.IncludeEveningReflection) header.Add("Evening Reflection");
            var rows = new List<IReadOnlyList<string>> { header };

            foreach (var day in days.OrderBy(day => day.FocusDate))
            {
                var row = new List<string> { SlotTime.FormatDate(day.FocusDate) };
                if (options.IncludeGratitude) row.Add(day.Gratitude);
                if (options.IncludeBig3)
                {
                    // Columns follow Position order; a day with fewer than three items leaves the
                    // rest blank.
                    var items = day.Big3Items.OrderBy(item => item.Position).ToList();
                    row.AddRange(Enumerable.Range(0, Big3Columns).Select(index => items.ElementAtOrDefault(index)?.Text ?? string.Empty));
                }
                if (options.IncludeBig3Completion)
                {
                    var populated = PopulatedBig3Items(day).ToList();
                    row.Add($"{populated.Count(item => item.IsCompleted)}/{populated.Count}");
                }
                if (options.IncludeEveningReflection) row.Add(day.EveningReflection);
                rows.Add(row);
            }

            return rows;
        }

        private static IEnumerable<DailyFocusBig3Item> PopulatedBig3Items(DailyFocusDay day) =>
            day.Big3Items.Where(item => !string.IsNullOrWhiteSpace(item.Text));
    }

    /// <summary>
    /// Controls which sections appear in the Daily Focus export payload.
    /// </summary>
    public sealed record DailyFocusExportOptions(
        bool IncludeGratitude,
        bool IncludeBig3,
        bool IncludeBig3Completion,
        bool IncludeEveningReflection)
    {
        /// <summary>
        /// Indicates whether the export would include any section.
        /// </summary>
        public bool HasContent => IncludeGratitude || IncludeBig3 || IncludeBig3Completion || IncludeEveningReflection;
    }

    /// <summary>
    /// Describes daily completion metrics for optional Daily Focus export sections.
    /// </summary>
    public sealed record DailyFocusCompletionSummary(int Completed, int Total)
    {
        /// <summary>
        /// Completion percentage (0–100). Returns null when there are no planned items.
        /// </summary>
        public double? Percentage => Total <= 0 ? null : Completed * 100d / Total;
    }
}
