namespace StandIns;

/// <summary>
/// Stand-in for the update feed: serves one JSON document (version, release date, notes,
/// download address) at /update-feed.json for the version it holds, or 404 while it holds none.
/// A test sets the version with SetVersion; by hand, --update-version does.
/// </summary>
public static class UpdateFeedStandIn
{
    private static string? _version;

    public static void SetVersion(string? version) => _version = version;

    public static void Map(WebApplication app)
    {
        _version ??= app.Configuration["update-version"];
        app.MapGet("/update-feed.json", (HttpRequest request) => _version is not { } version
            ? Results.NotFound()
            : Results.Json(new
            {
                version,
                releasedAt = DateTimeOffset.UtcNow.Date,
                releaseNotes = $"Version {version}.",
                downloadUrl = $"{request.Scheme}://{request.Host}/downloads/{version}"
            }));
    }
}
