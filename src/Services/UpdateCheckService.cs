using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using ProductivityTimesheetApp.Infrastructure;

namespace ProductivityTimesheetApp.Services;

/// <summary>
/// Reads the update feed, one JSON document at the build's UpdateFeedUrl, and compares the
/// version it names with the program's own.
/// </summary>
public sealed class UpdateCheckService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly AppSettingsService _settingsService;

    public UpdateCheckService(AppSettingsService settingsService)
    {
        _settingsService = settingsService;
    }

    /// <summary>
    /// True when no check is recorded or the last one is a day old or more.
    /// </summary>
    public bool IsCheckDue(DateTimeOffset utcNow) =>
        !DateTimeOffset.TryParse(_settingsService.Current.LastUpdateCheckUtc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var lastCheck)
        || utcNow - lastCheck >= TimeSpan.FromDays(1);

    /// <summary>
    /// Any error gives Failed. A newer version the user chose to skip gives Skipped. Every check
    /// is recorded in LastUpdateCheckUtc.
    /// </summary>
    public async Task<(UpdateCheckStatus Status, UpdateInfo? Update)> CheckAsync()
    {
        (UpdateCheckStatus, UpdateInfo?) result;
        try
        {
            DemoMode.EnsureNoExternalAccess();
            var feedUrl = ApplicationInfo.GetMetadata("UpdateFeedUrl");
            if (feedUrl.Length == 0)
            {
                throw new InvalidOperationException("No update feed is configured.");
            }

            var feed = await HttpClient.GetFromJsonAsync<UpdateFeed>(feedUrl, JsonOptions)
                ?? throw new InvalidDataException("The update feed is empty.");
            var update = new UpdateInfo(feed.Version, feed.ReleasedAt, feed.ReleaseNotes, new Uri(feed.DownloadUrl));
            result = Version.Parse(feed.Version.TrimStart('v', 'V')) <= ApplicationInfo.Version
                ? (UpdateCheckStatus.UpToDate, null)
                : string.Equals(feed.Version, _settingsService.Current.SkippedUpdateVersion, StringComparison.OrdinalIgnoreCase)
                    ? (UpdateCheckStatus.Skipped, update)
                    : (UpdateCheckStatus.Available, update);
        }
        catch (Exception exception)
        {
            App.LogStartupException("Update check failed", exception);
            result = (UpdateCheckStatus.Failed, null);
        }

        _settingsService.Current.LastUpdateCheckUtc = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        await _settingsService.SaveAsync();
        return result;
    }

    private sealed record UpdateFeed(string Version, DateTimeOffset? ReleasedAt, string? ReleaseNotes, string DownloadUrl);
}
