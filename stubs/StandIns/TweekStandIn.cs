using System.Globalization;

namespace StandIns;

/// <summary>
/// Stands in for the Tweek planner's REST API (the requests TweekApiClient makes), under /tweek:
/// lists, colours and tasks of calendars kept in memory, with recurring series (frequency 1 daily,
/// 2 weekly, 3 monthly, 5 weekdays) expanded into occurrences. A request needs a bearer key
/// accepted through AcceptKey or the command-line option --TweekKey.
/// </summary>
public static class TweekStandIn
{
    private const int PageSize = 100;
    private static readonly Lock Gate = new();
    private static readonly HashSet<string> AcceptedKeys = new(StringComparer.Ordinal);
    private static readonly HashSet<string> RecurrenceRefused = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, StoredTask> Tasks = new(StringComparer.Ordinal);
    private static readonly int[] KnownFrequencies = [1, 2, 3, 5];
    private static readonly object[] Colors = [new { id = "teal", backgroundColor = "#0F766E", textColor = "#FFFFFF" }];
    private static long _created;
    private static int _failingWrites;

    private enum Scope { Task, Series, Occurrence }

    /// <summary>
    /// Lets requests with this bearer key in.
    /// </summary>
    public static void AcceptKey(string key) { lock (Gate) AcceptedKeys.Add(key); }

    /// <summary>
    /// Recurring writes in this calendar get the "recurrence not supported" answer.
    /// </summary>
    public static void RefuseRecurrence(string calendarId) { lock (Gate) RecurrenceRefused.Add(calendarId); }

    /// <summary>
    /// The next count writes answer 503, as a busy service would.
    /// </summary>
    public static void FailNextWrites(int count) { lock (Gate) _failingWrites = count; }

    public static void Map(WebApplication app)
    {
        if (app.Configuration["TweekKey"] is { Length: > 0 } key) AcceptKey(key);
        var api = app.MapGroup("/tweek").AddEndpointFilter(async (context, next) =>
        {
            var header = context.HttpContext.Request.Headers.Authorization.ToString();
            bool accepted;
            lock (Gate) accepted = header.StartsWith("Bearer ", StringComparison.Ordinal) && AcceptedKeys.Contains(header[7..]);
            return accepted ? await next(context) : Error(401, "unauthorized", "The API key was not accepted.");
        });
        api.MapGet("/calendars/{calendarId}/lists", (string calendarId) => new[] { new { id = calendarId + "-someday", name = "Someday" } });
        api.MapGet("/colors", () => Colors);
        api.MapGet("/calendars/{calendarId}/tasks", (string calendarId, string? from, string? to, string? order, int? cursor) =>
            Locked(() => ListTasks(calendarId, from, to, order, cursor ?? 0)));
        api.MapGet("/tasks/{id}", (string id) => Locked(() => Find(id) is { } task ? Results.Ok(ToAnswer(task)) : NotFound()));
        api.MapPost("/calendars/{calendarId}/tasks", (string calendarId, TaskWrite write) => Locked(() => Create(calendarId, write), true));
        api.MapPut("/tasks/{id}", (string id, TaskWrite write) => Locked(() => Update(id, write, Scope.Task), true));
        api.MapPut("/tasks/{id}/series", (string id, TaskWrite write) => Locked(() => Update(id, write, Scope.Series), true));
        api.MapPut("/tasks/{id}/occurrence", (string id, TaskWrite write) => Locked(() => Update(id, write, Scope.Occurrence), true));
        api.MapDelete("/tasks/{id}", (string id) => Locked(() => Delete(id, false), true));
        api.MapDelete("/tasks/{id}/series", (string id) => Locked(() => Delete(id, true), true));
    }

    private static IResult Locked(Func<IResult> action, bool write = false)
    {
        lock (Gate)
        {
            if (write && _failingWrites > 0)
            {
                _failingWrites--;
                return Error(503, "unavailable", "Tweek is busy; try again later.");
            }
            return action();
        }
    }

    /// <summary>
    /// With order ("newest"/"oldest"): the stored tasks by creation. Otherwise the tasks dated
    /// from..to, occurrences included, and all undated tasks. Pages of 100; next is the cursor.
    /// </summary>
    private static IResult ListTasks(string calendarId, string? from, string? to, string? order, int cursor)
    {
        var stored = Tasks.Values.Where(task => task.CalendarId == calendarId && !task.Deleted);
        List<StoredTask> tasks;
        if (order is not null)
            tasks = (order == "newest" ? stored.OrderByDescending(task => task.Created) : stored.OrderBy(task => task.Created)).ToList();
        else
        {
            if (ParseDay(from) is not { } first || ParseDay(to) is not { } last)
                return Error(400, "bad_range", "from and to must be yyyy-MM-dd dates.");
            tasks = stored.Where(task => task.Date is null || (task.Date >= first && task.Date <= last)).ToList();
            foreach (var series in Tasks.Values.Where(task => task.CalendarId == calendarId && task.Frequency > 0).ToList())
                for (var day = first; day <= last; day = day.AddDays(1))
                    if (Recurs(series, day) && !Tasks.ContainsKey(OccurrenceId(series.Id, day)))
                        tasks.Add(Virtual(series, day));
            tasks = tasks.OrderBy(task => task.Date ?? DateTime.MaxValue).ThenBy(task => task.Created).ToList();
        }
        var page = tasks.Skip(cursor).Take(PageSize + 1).Select(ToAnswer).ToList();
        var next = page.Count > PageSize ? (cursor + PageSize).ToString(CultureInfo.InvariantCulture) : null;
        return Results.Ok(new { tasks = page.Take(PageSize), next });
    }

    private static IResult Create(string calendarId, TaskWrite write)
    {
        if (string.IsNullOrWhiteSpace(write.Text))
            return Error(400, "text_required", "A task needs text.");
        var task = new StoredTask { Id = Guid.NewGuid().ToString("N"), CalendarId = calendarId, Created = ++_created };
        if (write.Frequency > 0)
        {
            if (RefusesRecurrence(calendarId, write.Frequency.Value, write.Date)) return RecurrenceNotSupported();
            task.Frequency = write.Frequency;
        }
        Apply(task, write, true);
        Tasks[task.Id] = task;
        return Results.Ok(ToAnswer(task));
    }

    /// <summary>
    /// An occurrence takes text, done, note and colour; with the series scope text, note, colour
    /// and frequency also go to the whole series. A plain or base task takes every field, except
    /// with the occurrence scope; frequency 0 ends a series, a positive one starts or changes it.
    /// </summary>
    private static IResult Update(string id, TaskWrite write, Scope scope)
    {
        if (Find(id) is not { } task) return NotFound();
        if (task.IsVirtual)
        {
            task.IsVirtual = false;
            Tasks[task.Id] = task;
        }
        var series = task.RecurringTodoId is { } seriesId ? Tasks[seriesId] : task;
        var changesFrequency = scope != Scope.Occurrence && (series == task || scope == Scope.Series) && write.Frequency is not null;
        if (changesFrequency && write.Frequency > 0 && write.Frequency != series.Frequency &&
            RefusesRecurrence(task.CalendarId, write.Frequency!.Value, series.Date ?? write.Date))
            return RecurrenceNotSupported();
        Apply(task, write, series == task && scope != Scope.Occurrence);
        if (scope == Scope.Series)
            foreach (var member in Tasks.Values.Where(member => member == series || member.RecurringTodoId == series.Id))
                (member.Text, member.Note, member.ColorId) = (task.Text, task.Note, task.ColorId);
        if (changesFrequency)
            SetFrequency(series, write.Frequency!.Value);
        return Results.Ok(ToAnswer(task));
    }

    /// <summary>
    /// A single delete of a series member leaves the series going without that day.
    /// </summary>
    private static IResult Delete(string id, bool series)
    {
        if (Find(id, series) is not { } task) return NotFound();
        var seriesId = task.Frequency > 0 ? task.Id : task.RecurringTodoId;
        if (seriesId is null)
            Tasks.Remove(task.Id);
        else if (series)
            foreach (var member in Tasks.Values.Where(member => member.Id == seriesId || member.RecurringTodoId == seriesId).ToList())
                Tasks.Remove(member.Id);
        else
        {
            task.Deleted = true;
            task.IsVirtual = false;
            Tasks[task.Id] = task;
        }
        return Results.NoContent();
    }

    private static void Apply(StoredTask task, TaskWrite write, bool placement)
    {
        task.Text = string.IsNullOrWhiteSpace(write.Text) ? task.Text : write.Text;
        task.Done = write.Done;
        task.Note = write.Note;
        task.ColorId = write.ColorId;
        if (!placement) return;
        task.Date = task.Frequency > 0 && ParseDay(write.DtStart) is { } start ? start : write.Date?.Date;
        task.ListId = task.Date is null ? write.ListId : null;
    }

    private static void SetFrequency(StoredTask series, int frequency)
    {
        if (frequency > 0)
        {
            series.Frequency = frequency;
            return;
        }
        // The edited occurrences of an ended series stay as plain tasks; deleted ones go.
        series.Frequency = null;
        foreach (var member in Tasks.Values.Where(member => member.RecurringTodoId == series.Id).ToList())
        {
            if (member.Deleted) Tasks.Remove(member.Id);
            member.RecurringTodoId = null;
        }
    }

    /// <summary>
    /// A stored task, or an occurrence of a series by its id "{seriesId}_{yyyyMMdd}".
    /// </summary>
    private static StoredTask? Find(string id, bool includeDeleted = false)
    {
        if (Tasks.TryGetValue(id, out var task))
            return task.Deleted && !includeDeleted ? null : task;
        var cut = id.LastIndexOf('_');
        return cut > 0 && Tasks.TryGetValue(id[..cut], out var series) &&
            DateTime.TryParseExact(id[(cut + 1)..], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day) &&
            Recurs(series, day)
                ? Virtual(series, day)
                : null;
    }

    /// <summary>
    /// The base task is the series' first occurrence; later ones fall on matching days.
    /// </summary>
    private static bool Recurs(StoredTask series, DateTime day) =>
        series.Date is { } start && day > start && series.Frequency switch
        {
            1 => true,
            2 => (day - start).Days % 7 == 0,
            3 => day.Day == start.Day,
            5 => day.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday),
            _ => false
        };

    private static StoredTask Virtual(StoredTask series, DateTime day) => new()
    {
        Id = OccurrenceId(series.Id, day), CalendarId = series.CalendarId, Text = series.Text, Note = series.Note,
        ColorId = series.ColorId, Date = day, RecurringTodoId = series.Id, IsVirtual = true, Created = series.Created
    };

    private static string OccurrenceId(string seriesId, DateTime day) => seriesId + "_" + day.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

    private static TaskAnswer ToAnswer(StoredTask task)
    {
        var series = task.Frequency > 0 ? task : task.RecurringTodoId is { } id && Tasks.TryGetValue(id, out var found) ? found : null;
        return new TaskAnswer(task.Id, task.CalendarId, task.Text, task.Done, Day(task.Date), task.ListId, task.Note, task.ColorId,
            series?.Frequency, null, Day(series?.Date), task.IsVirtual, task.RecurringTodoId, series == task, series?.Deleted == true, series is not null);
    }

    private static bool RefusesRecurrence(string calendarId, int frequency, DateTime? date) =>
        date is null || !KnownFrequencies.Contains(frequency) || RecurrenceRefused.Contains(calendarId);

    private static IResult RecurrenceNotSupported() =>
        Error(422, "recurrence_not_supported", "Tweek does not support this recurrence for the calendar.");

    private static IResult NotFound() => Error(404, "not_found", "No such task.");

    private static IResult Error(int status, string code, string message) => Results.Json(new { code, message }, statusCode: status);

    private static string? Day(DateTime? date) => date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static DateTime? ParseDay(string? value) =>
        DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day) ? day : null;

    private sealed record TaskWrite(string? CalendarId, string? Text, bool Done, DateTime? Date, string? ListId,
        string? Note, string? ColorId, int? Frequency, string? DtStart);

    private sealed record TaskAnswer(string Id, string CalendarId, string Text, bool Done, string? Date, string? ListId,
        string? Note, string? ColorId, int? Frequency, string? Recurrence, string? DtStart, bool IsVirtual,
        string? RecurringTodoId, bool IsBase, bool IsBaseDeleted, bool IsRecurring);

    private sealed class StoredTask
    {
        public required string Id { get; init; }
        public required string CalendarId { get; init; }
        public string Text { get; set; } = string.Empty;
        public bool Done { get; set; }
        public DateTime? Date { get; set; }
        public string? ListId { get; set; }
        public string? Note { get; set; }
        public string? ColorId { get; set; }
        /// <summary>
        /// Set on the base task of a series, whose Date is the series start.
        /// </summary>
        public int? Frequency { get; set; }
        /// <summary>
        /// Set on an occurrence of a series; stored occurrences are the edited or deleted ones.
        /// </summary>
        public string? RecurringTodoId { get; set; }
        public bool IsVirtual { get; set; }
        public bool Deleted { get; set; }
        public long Created { get; init; }
    }
}
