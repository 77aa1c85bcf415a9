using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ProductivityTimesheetApp.Infrastructure;
using ProductivityTimesheetApp.Models;

namespace ProductivityTimesheetApp.Services;

/// <summary>
/// The program's client for the Tweek planner's REST API. The base address is the build's
/// AssemblyMetadata item "TweekApiUrl"; the API key goes as a bearer token. JSON field names are
/// the camelCase names of the records in Models/TweekMetadata.cs and of TweekTaskWrite.
/// </summary>
public sealed class TweekApiClient
{
    private const string ApiUrlMetadataKey = "TweekApiUrl";
    /// <summary>
    /// The range query follows at most this many pages; a longer answer counts as incomplete.
    /// </summary>
    private const int MaxPages = 100;
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(30) };

    public async Task<IReadOnlyList<TweekListInfo>> GetListsAsync(string apiKey, string calendarId, CancellationToken cancellationToken)
        => await ReadAsync<List<TweekListInfo>>(HttpMethod.Get, apiKey, $"calendars/{Escape(calendarId)}/lists", null, cancellationToken);

    public async Task<IReadOnlyList<TweekColor>> GetColorsAsync(string apiKey, CancellationToken cancellationToken)
        => await ReadAsync<List<TweekColor>>(HttpMethod.Get, apiKey, "colors", null, cancellationToken);

    /// <summary>
    /// Every page of the tasks dated from..to (both included, occurrences of series among them)
    /// and of the undated tasks that sit in lists.
    /// </summary>
    public async Task<TweekTaskPage> GetTasksForRangeAsync(string apiKey, string calendarId, DateTime from, DateTime to, CancellationToken cancellationToken)
    {
        var tasks = new List<TweekTask>();
        var complete = true;
        string? cursor = null;
        for (var page = 0; page < MaxPages; page++)
        {
            var path = $"calendars/{Escape(calendarId)}/tasks?from={Day(from)}&to={Day(to)}"
                + (cursor is null ? string.Empty : "&cursor=" + Escape(cursor));
            var answer = await ReadAsync<TaskPageAnswer>(HttpMethod.Get, apiKey, path, null, cancellationToken);
            complete &= AddTasks(answer, tasks);
            cursor = answer.Next;
            if (cursor is null)
                return new TweekTaskPage(tasks, complete);
        }
        return new TweekTaskPage(tasks, false);
    }

    /// <summary>
    /// The first page of the calendar's stored tasks ordered by creation, newest first when
    /// newestFirst is set. Complete means no entry of the page had to be skipped.
    /// </summary>
    public async Task<TweekTaskPage> GetTasksPageAsync(string apiKey, string calendarId, bool newestFirst, CancellationToken cancellationToken = default)
    {
        var answer = await ReadAsync<TaskPageAnswer>(HttpMethod.Get, apiKey,
            $"calendars/{Escape(calendarId)}/tasks?order={(newestFirst ? "newest" : "oldest")}", null, cancellationToken);
        var tasks = new List<TweekTask>();
        return new TweekTaskPage(tasks, AddTasks(answer, tasks));
    }

    /// <summary>
    /// Null when the task no longer exists remotely.
    /// </summary>
    public async Task<TweekTask?> GetTaskAsync(string apiKey, string taskId, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(HttpMethod.Get, apiKey, $"tasks/{Escape(taskId)}", null, true, cancellationToken);
        return response.StatusCode == HttpStatusCode.NotFound ? null : await ReadBodyAsync<TweekTask>(response, cancellationToken);
    }

    public Task<TweekTask> CreateTaskAsync(string apiKey, TweekTaskWrite task, CancellationToken cancellationToken)
        => ReadAsync<TweekTask>(HttpMethod.Post, apiKey, $"calendars/{Escape(task.CalendarId)}/tasks", task, cancellationToken);

    public Task<TweekTask> UpdateTaskAsync(string apiKey, string taskId, TweekTaskWrite task, CancellationToken cancellationToken)
        => ReadAsync<TweekTask>(HttpMethod.Put, apiKey, $"tasks/{Escape(taskId)}", task, cancellationToken);

    /// <summary>
    /// Changes the series the task belongs to: text, note, colour and frequency for the whole
    /// series (frequency 0 ends it); done, and the start date when given, for the task itself.
    /// </summary>
    public Task<TweekTask> UpdateSeriesAsync(string apiKey, string taskId, TweekTaskWrite task, CancellationToken cancellationToken)
        => ReadAsync<TweekTask>(HttpMethod.Put, apiKey, $"tasks/{Escape(taskId)}/series", task, cancellationToken);

    /// <summary>
    /// Changes one occurrence of a series only; its date and the recurrence fields are ignored.
    /// </summary>
    public Task<TweekTask> UpdateOccurrenceAsync(string apiKey, string taskId, TweekTaskWrite task, CancellationToken cancellationToken)
        => ReadAsync<TweekTask>(HttpMethod.Put, apiKey, $"tasks/{Escape(taskId)}/occurrence", task, cancellationToken);

    /// <summary>
    /// A task that is already gone counts as deleted.
    /// </summary>
    public async Task DeleteTaskAsync(string apiKey, string taskId, CancellationToken cancellationToken)
    {
        using var _ = await SendAsync(HttpMethod.Delete, apiKey, $"tasks/{Escape(taskId)}", null, true, cancellationToken);
    }

    public async Task DeleteSeriesAsync(string apiKey, string taskId, CancellationToken cancellationToken)
    {
        using var _ = await SendAsync(HttpMethod.Delete, apiKey, $"tasks/{Escape(taskId)}/series", null, true, cancellationToken);
    }

    private async Task<T> ReadAsync<T>(HttpMethod method, string apiKey, string path, object? body, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(method, apiKey, path, body, false, cancellationToken);
        return await ReadBodyAsync<T>(response, cancellationToken);
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string apiKey, string path, object? body, bool allowNotFound, CancellationToken cancellationToken)
    {
        DemoMode.EnsureNoExternalAccess();
        using var request = new HttpRequestMessage(method, GetApiUrl() + "/" + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        if (body is not null)
            request.Content = JsonContent.Create(body, body.GetType(), options: JsonOptions);
        HttpResponseMessage response;
        try
        {
            response = await _httpClient.SendAsync(request, cancellationToken);
        }
        catch (HttpRequestException ex)
        {
            throw new TweekApiException("Tweek could not be reached: " + ex.Message);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new TweekApiException("Tweek did not answer in time.");
        }
        if (response.IsSuccessStatusCode || (allowNotFound && response.StatusCode == HttpStatusCode.NotFound))
            return response;
        using (response)
            throw await CreateErrorAsync(response, cancellationToken);
    }

    private static async Task<T> ReadBodyAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken)
                ?? throw new TweekApiException("Tweek sent an empty answer.");
        }
        catch (JsonException)
        {
            throw new TweekApiException("Tweek sent an answer this program cannot read.");
        }
    }

    /// <summary>
    /// The service's own message is kept when the error body has one. The code
    /// "recurrence_not_supported" marks a refused recurring write.
    /// </summary>
    private static async Task<TweekApiException> CreateErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        ErrorAnswer? error = null;
        try { error = await response.Content.ReadFromJsonAsync<ErrorAnswer>(JsonOptions, cancellationToken); }
        catch (Exception ex) when (ex is JsonException or NotSupportedException) { }
        var message = response.StatusCode == HttpStatusCode.Unauthorized
            ? "Tweek did not accept the API key."
            : !string.IsNullOrWhiteSpace(error?.Message) ? error.Message : $"Tweek answered {(int)response.StatusCode} ({response.ReasonPhrase}).";
        return new TweekApiException(message, string.Equals(error?.Code, "recurrence_not_supported", StringComparison.Ordinal));
    }

    /// <summary>
    /// Entries without an id, calendar or text are skipped; the result says whether any was.
    /// </summary>
    private static bool AddTasks(TaskPageAnswer answer, List<TweekTask> tasks)
    {
        var complete = true;
        foreach (var entry in answer.Tasks ?? [])
        {
            TweekTask? task = null;
            try { task = entry.Deserialize<TweekTask>(JsonOptions); }
            catch (JsonException) { }
            if (task is null || string.IsNullOrWhiteSpace(task.Id) || string.IsNullOrWhiteSpace(task.CalendarId) || task.Text is null)
                complete = false;
            else
                tasks.Add(task);
        }
        return complete;
    }

    private static string GetApiUrl()
    {
        var url = ApplicationInfo.GetMetadata(ApiUrlMetadataKey).TrimEnd('/');
        return url.Length == 0
            ? throw new TweekApiException("The Tweek API address is not configured in this build.")
            : url;
    }

    private static string Escape(string value) => Uri.EscapeDataString(value);

    private static string Day(DateTime date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private sealed record TaskPageAnswer(List<JsonElement>? Tasks, string? Next);

    private sealed record ErrorAnswer(string? Code, string? Message);
}

/// <summary>
/// Tasks from one query; IsComplete is false when part of the answer was left out or skipped.
/// </summary>
public sealed record TweekTaskPage(IReadOnlyList<TweekTask> Tasks, bool IsComplete);

/// <summary>
/// The fields a create or update sends. Frequency 0 means not recurring; DtStart is the series
/// start (yyyy-MM-dd) of a recurring task.
/// </summary>
public sealed record TweekTaskWrite(string CalendarId, string Text, bool Done, DateTime? Date, string? ListId,
    string? Note, string? ColorId, int? Frequency, string? DtStart);

/// <summary>
/// A failed Tweek request; the message is meant for the user.
/// </summary>
public sealed class TweekApiException : Exception
{
    public TweekApiException(string message, bool isRecurrenceUnsupported = false) : base(message)
    {
        IsRecurrenceUnsupported = isRecurrenceUnsupported;
    }

    /// <summary>
    /// True when Tweek refused a recurring task.
    /// </summary>
    public bool IsRecurrenceUnsupported { get; }
}
