/*
 * Signs the user in to Microsoft through MSAL and calls Microsoft Graph for one local day's
 * calendar events and for sending mail. Every Graph call goes through SendGraphAsync, which gets a
 * token silently for the account saved in settings at sign-in. The MSAL client is built lazily
 * from the settings' client id and tenant, and it is rebuilt when either changes.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensions.Msal;
using ProductivityTimesheetApp.Infrastructure;

namespace ProductivityTimesheetApp.Services;

/// <summary>
/// Microsoft sign-in through MSAL in the system browser, and the two Microsoft Graph calls the
/// program makes: one local day's calendar events and sending mail. MSAL's token cache is kept in
/// the data folder, so a restart stays signed in.
/// </summary>
public sealed class OutlookCalendarService
{
    private const string GraphBaseUrl = "https://graph.microsoft.com/v1.0";
    private const string TokenCacheFileName = "msal-token-cache.bin";
    /// <summary>
    /// The interactive and the silent call ask for the same scopes.
    /// </summary>
    private static readonly string[] Scopes = ["User.Read", "Calendars.Read", "Mail.Send"];
    private static readonly HttpClient HttpClient = new();

    private readonly AppSettingsService _settingsService;
    /// <summary>
    /// The client and the client-id/tenant key it was built for; GetClientAsync compares this key
    /// to reuse or rebuild the client.
    /// </summary>
    private IPublicClientApplication? _client;
    private string? _clientKey;

    public OutlookCalendarService(AppSettingsService settingsService)
    {
        _settingsService = settingsService;
    }

    /// <summary>
    /// Opens the Microsoft sign-in page in the system browser and stores the account's address in
    /// SignedInEmail.
    /// </summary>
    public async Task SignInAsync()
    {
        DemoMode.EnsureNoExternalAccess();
        var client = await GetClientAsync();
        var result = await client.AcquireTokenInteractive(Scopes)
            .WithUseEmbeddedWebView(false)
            .ExecuteAsync();
        // The username saved here is how GetAccessTokenAsync later picks the account among the
        // cached ones.
        _settingsService.Current.SignedInEmail = result.Account.Username;
        await _settingsService.SaveAsync();
    }

    /// <summary>
    /// Removes the cached accounts, where a client id is set, and clears SignedInEmail.
    /// </summary>
    public async Task SignOutAsync()
    {
        // Without a client id GetClientAsync would throw, so only the saved address is cleared.
        if (!string.IsNullOrWhiteSpace(_settingsService.EffectiveGraphClientId))
        {
            var client = await GetClientAsync();
            foreach (var account in await client.GetAccountsAsync())
            {
                await client.RemoveAsync(account);
            }
        }

        _settingsService.Current.SignedInEmail = string.Empty;
        await _settingsService.SaveAsync();
    }

    /// <summary>
    /// The events of the given local day, with times in local time. All-day events keep their
    /// calendar dates.
    /// </summary>
    public async Task<IReadOnlyList<OutlookCalendarEvent>> GetEventsForDateAsync(DateTime date)
    {
        // The day's bounds are local midnights turned into UTC; at UTC+2 the day starts at 22:00
        // UTC on the previous date and ends 24 hours later.
        var start = date.Date.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
        var end = date.Date.AddDays(1).ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
        string? url = $"{GraphBaseUrl}/me/calendarView?startDateTime={Uri.EscapeDataString(start)}&endDateTime={Uri.EscapeDataString(end)}&$select=id,subject,start,end,isAllDay&$top=100";
        var events = new List<OutlookCalendarEvent>();
        // Graph pages the view at up to 100 events. Each answer's @odata.nextLink is a full URL
        // for the next page, and its absence ends the loop.
        while (url is not null)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // Asks Graph for start and end in UTC, which ReadGraphTime relies on for timed events.
            request.Headers.Add("Prefer", "outlook.timezone=\"UTC\"");
            using var document = await SendGraphAsync(request);
            foreach (var item in document.RootElement.GetProperty("value").EnumerateArray())
            {
                var isAllDay = item.GetProperty("isAllDay").GetBoolean();
                events.Add(new OutlookCalendarEvent(
                    item.GetProperty("id").GetString() ?? string.Empty,
                    item.TryGetProperty("subject", out var subject) ? subject.GetString() ?? string.Empty : string.Empty,
                    ReadGraphTime(item.GetProperty("start"), isAllDay),
                    ReadGraphTime(item.GetProperty("end"), isAllDay),
                    isAllDay));
            }

            url = document.RootElement.TryGetProperty("@odata.nextLink", out var next) ? next.GetString() : null;
        }

        return events;
    }

    /// <summary>
    /// Sends an HTML mail from the signed-in account; throws when Graph refuses it.
    /// </summary>
    public async Task SendMailAsync(string recipient, string subject, string htmlBody)
    {
        var payload = new
        {
            message = new
            {
                subject,
                body = new { contentType = "HTML", content = htmlBody },
                toRecipients = new[] { new { emailAddress = new { address = recipient } } }
            },
            saveToSentItems = true
        };
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{GraphBaseUrl}/me/sendMail")
        {
            Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json")
        };
        // The answer carries nothing needed, so the parsed document is only disposed; a refusal
        // has already thrown.
        using var _ = await SendGraphAsync(request);
    }

    private async Task<JsonDocument> SendGraphAsync(HttpRequestMessage request)
    {
        DemoMode.EnsureNoExternalAccess();
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await GetAccessTokenAsync());
        using var response = await HttpClient.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            // For a 403 the message reads "Microsoft Graph answered 403: ", followed by Graph's
            // own error text or the raw body.
            throw new InvalidOperationException($"Microsoft Graph answered {(int)response.StatusCode}: {ReadGraphError(body)}");
        }

        // An empty success body parses as an empty object; the caller owns and disposes the
        // document.
        return JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
    }

    private async Task<string> GetAccessTokenAsync()
    {
        var email = _settingsService.Current.SignedInEmail;
        if (string.IsNullOrWhiteSpace(email))
        {
            throw new InvalidOperationException("No Microsoft account is signed in. Sign in with Microsoft from Settings first.");
        }

        var client = await GetClientAsync();
        var accounts = await client.GetAccountsAsync();
        // The saved address is matched case-insensitively; if no cached account matches, the first
        // cached one is used.
        var account = accounts.FirstOrDefault(candidate => string.Equals(candidate.Username, email, StringComparison.OrdinalIgnoreCase))
            ?? accounts.FirstOrDefault();
        try
        {
            var result = await client.AcquireTokenSilent(Scopes, account).ExecuteAsync();
            return result.AccessToken;
        }
        catch (MsalUiRequiredException exception)
        {
            // Only the case that needs interactive sign-in is turned into a user message; other
            // MSAL errors propagate unchanged.
            throw new InvalidOperationException("The Microsoft sign-in has expired. Sign in with Microsoft from Settings again.", exception);
        }
    }

    /// <summary>
    /// One client per client id and tenant, so a changed setting takes effect on the next call.
    /// </summary>
    private async Task<IPublicClientApplication> GetClientAsync()
    {
        var clientId = _settingsService.EffectiveGraphClientId;
        if (string.IsNullOrWhiteSpace(clientId))
        {
            throw new InvalidOperationException("No Microsoft client id is set. Enter one in Settings or set TIMESHEET_GRAPH_CLIENT_ID.");
        }

        // A blank tenant means the common endpoint, so client id abc with no tenant gets the key
        // abc|common.
        var tenant = string.IsNullOrWhiteSpace(_settingsService.Current.GraphTenantId) ? "common" : _settingsService.Current.GraphTenantId.Trim();
        var key = clientId + "|" + tenant;
        if (_client is not null && _clientKey == key)
        {
            return _client;
        }

        var client = PublicClientApplicationBuilder.Create(clientId)
            .WithAuthority(AzureCloudInstance.AzurePublic, tenant)
            .WithRedirectUri("http://localhost")
            .Build();
        // The file-backed cache is attached before the client is stored, so the first token call
        // already sees accounts saved by an earlier run.
        var cacheHelper = await MsalCacheHelper.CreateAsync(
            new StorageCreationPropertiesBuilder(TokenCacheFileName, DemoMode.DataDirectory).Build());
        cacheHelper.RegisterCache(client.UserTokenCache);
        _client = client;
        _clientKey = key;
        return client;
    }

    /// <summary>
    /// The service is asked for UTC; an all-day event's midnight is kept as its local date.
    /// </summary>
    private static DateTime ReadGraphTime(JsonElement value, bool isAllDay)
    {
        // Graph's time string has no offset, so the parsed value is of unspecified kind until the
        // next step sets it.
        var time = DateTime.Parse(value.GetProperty("dateTime").GetString()!, CultureInfo.InvariantCulture, DateTimeStyles.None);
        // All-day events keep their date unconverted, so a midnight start is not moved to the
        // previous evening west of UTC. A timed 14:00 UTC becomes 16:00 at UTC+2.
        return isAllDay
            ? DateTime.SpecifyKind(time.Date, DateTimeKind.Local)
            : DateTime.SpecifyKind(time, DateTimeKind.Utc).ToLocalTime();
    }

    private static string ReadGraphError(string body)
    {
        // Returns error.message from a Graph error body; a body that is not JSON or lacks those
        // properties is returned as it is.
        try
        {
            using var document = JsonDocument.Parse(body);
            return document.RootElement.GetProperty("error").GetProperty("message").GetString() ?? body;
        }
        catch (Exception)
        {
            return body;
        }
    }
}
