/*
 * Writes timesheet slots to CSV with a fixed header and reads such files back into slots. Export
 * sorts slots by date then start time and sanitizes each field before quoting it. Import parses
 * with its own quote-aware parser, drops rows that are entirely blank, skips a leading header
 * whose first two cells are date and start_time, and accepts rows either with or without the
 * project column.
 */
using System.Globalization;
using System.IO;
using System.Text;
using ProductivityTimesheetApp.Infrastructure;
using ProductivityTimesheetApp.Models;

namespace ProductivityTimesheetApp.Services;

public sealed class CsvTimesheetService
{
    /// <summary>
    /// Column order for export and import; on import the project column at index 5 may be absent,
    /// shifting the later columns one place left.
    /// </summary>
    private static readonly string[] Headers = ["date", "start_time", "end_time", "planned_activity", "actual_activity", "project", "category", "hp_lp", "status"];

    public async Task ExportDayAsync(string filePath, IEnumerable<TimesheetSlot> slots)
    {
        var builder = new StringBuilder();
        AppendRow(builder, Headers);

        foreach (var slot in slots.OrderBy(slot => slot.Date).ThenBy(slot => slot.StartTime))
        {
            AppendRow(builder,
            [
                SlotTime.FormatDate(slot.Date),
                SlotTime.Format(slot.StartTime),
                SlotTime.Format(slot.EndTime),
                slot.PlannedActivity,
                slot.ActualActivity,
                slot.Project,
                slot.Category,
                slot.EnergyLevel,
                slot.Status
            ]);
        }

        // Encoding.UTF8 writes a byte-order mark, which ReadAllTextAsync detects and strips on
        // import.
        await File.WriteAllTextAsync(filePath, builder.ToString(), Encoding.UTF8);
    }

    public async Task<IReadOnlyList<TimesheetSlot>> ImportAsync(string filePath)
    {
        var rows = ParseCsv(await File.ReadAllTextAsync(filePath, Encoding.UTF8))
            .Where(row => row.Count > 0 && row.Any(field => !string.IsNullOrWhiteSpace(field)))
            .ToList();

        if (rows.Count == 0)
            return Array.Empty<TimesheetSlot>();

        var hasHeader = LooksLikeHeader(rows[0]);
        var slots = new List<TimesheetSlot>();

        for (var rowIndex = hasHeader ? 1 : 0; rowIndex < rows.Count; rowIndex++)
        {
            var row = rows[rowIndex];
            // Decided per row: a row with nine or more cells has a project column unless a header
            // is present and its sixth cell is not project. For example, with an eight-column
            // header and a nine-cell row, cell 5 is read as category and the last cell is ignored.
            var hasProjectColumn = HasProjectColumn(rows[0], row);
            var expectedCount = hasProjectColumn
                ? Headers.Length
                : Headers.Length - 1;

            // The reported row number counts only non-blank rows, starting at 1, so it can differ
            // from the line in the file.
            if (row.Count < expectedCount)
                throw new InvalidDataException($"CSV row {rowIndex + 1} has {row.Count} columns. Expected at least {expectedCount} columns.");

            var startTime = SlotTime.Parse(row[1].Trim());
            // A blank end time defaults to 15 minutes after the start.
            var endTime = string.IsNullOrWhiteSpace(row[2])
                ? startTime.Add(TimeSpan.FromMinutes(15))
                : SlotTime.Parse(row[2].Trim());

            slots.Add(new TimesheetSlot
            {
                Date = DateTime.ParseExact(row[0].Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                StartTime = startTime,
                EndTime = endTime,
                PlannedActivity = row[3],
                ActualActivity = row[4],
                Project = hasProjectColumn ? row[5] : string.Empty,
                Category = hasProjectColumn ? row[6] : row[5],
                EnergyLevel = hasProjectColumn ? row[7] : row[6],
                Status = hasProjectColumn ? row[8] : row[7]
            });
        }

        return slots;
    }

    private static void AppendRow(StringBuilder builder, IReadOnlyList<string> fields)
    {
        for (var index = 0; index < fields.Count; index++)
        {
            if (index > 0)
                builder.Append(',');

            builder.Append(Escape(SanitizeForCsvExport(fields[index])));
        }

        builder.AppendLine();
    }

    /// <summary>
    /// Wraps the value in quotes and doubles inner quotes only if it holds a comma, quote, CR or
    /// LF; for example, a "b",c becomes "a ""b"",c".
    /// </summary>
    internal static string Escape(string value)
    {
        if (!value.Contains(',') && !value.Contains('"') && !value.Contains('\n') && !value.Contains('\r'))
            return value;

        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Prefixes an apostrophe to values starting with =, +, -, @, tab or CR so spreadsheet programs
    /// treat them as text rather than formulas; import does not remove the apostrophe.
    /// </summary>
    internal static string SanitizeForCsvExport(string value)
    {
        if (string.IsNullOrEmpty(value))
            return value;

        return value[0] is '=' or '+' or '-' or '@' or '\t' or '\r'
            ? "'" + value
            : value;
    }

    private static bool LooksLikeHeader(IReadOnlyList<string> row)
        => row.Count >= 2
           && string.Equals(row[0], Headers[0], StringComparison.OrdinalIgnoreCase)
           && string.Equals(row[1], Headers[1], StringComparison.OrdinalIgnoreCase);

    private static bool HasProjectColumn(IReadOnlyList<string> headerRow, IReadOnlyList<string> row)
        => row.Count >= Headers.Length && (!LooksLikeHeader(headerRow) || headerRow.Count > 5 && string.Equals(headerRow[5], Headers[5], StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Splits the text into rows of fields, treating commas and line breaks inside quotes as data;
    /// throws InvalidDataException if the text ends inside quotes.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<string>> ParseCsv(string content)
    {
        var rows = new List<IReadOnlyList<string>>();
        var row = new List<string>();
        var field = new StringBuilder();

        void AddRow()
        {
            row.Add(field.ToString());
            field.Clear();
            rows.Add(row);
            row = [];
        }

        var inQuotes = false;
        for (var index = 0; index < content.Length; index++)
        {
            var character = content[index];
            if (inQuotes)
            {
                if (character == '"')
                {
                    // A doubled quote inside a quoted field stands for one literal quote.
                    if (index + 1 < content.Length && content[index + 1] == '"')
                    {
                        field.Append('"');
                        index++;
                    }
                    else
                    {
                        inQuotes = false;
                    }
                }
                else
                {
                    field.Append(character);
                }

                continue;
            }

            // A quote opens quoted mode even in the middle of a field, and text after the closing
            // quote joins the same field: a"b,c"d becomes the single field ab,cd.
            if (character == '"')
            {
                inQuotes = true;
                continue;
            }

            if (character == ',')
            {
                row.Add(field.ToString());
                field.Clear();
                continue;
            }

            // CRLF is consumed as one break, and a lone CR also ends a row.
            if (character == '\r')
            {
                if (index + 1 < content.Length && content[index + 1] == '\n')
                    index++;

                AddRow();
                continue;
            }

            if (character == '\n')
            {
                AddRow();
                continue;
            }

            field.Append(character);
        }

        if (inQuotes)
            throw new InvalidDataException("CSV ended inside a quoted field.");

        // Adds a last row that has no trailing line break; text ending in a newline adds no extra
        // empty row.
        if (field.Length > 0 || row.Count > 0)
            AddRow();

        return rows;
    }
}
