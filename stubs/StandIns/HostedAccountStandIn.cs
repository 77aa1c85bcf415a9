/*
 * Answers the sign-in, logout, subscription and trial requests from in-memory tables, so every
 * user, token and subscription is lost when the process ends. A subscription row is returned only
 * when the query filters with "eq." on the caller's own user id or email. Any other filter gives
 * an empty list. Each refresh token works once, because it is removed when used.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace StandIns;

/// <summary>
/// Stand-in for the hosted sign-in and subscription service: the users it holds (added with
/// --user email:password or by a test's call to AddUser), password sign-in with random tokens that
/// expire after an hour, refresh and logout, a subscriptions table that has no row (unpaid)
/// unless a test's own call to AddSubscription adds one, and a trial start that always refuses.
/// </summary>
public static class HostedAccountStandIn
{
    private static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(1);
    private static readonly ConcurrentDictionary<string, (string Id, string Password)> Users = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, (string Email, DateTimeOffset ExpiresAt)> AccessTokens = new();
    private static readonly ConcurrentDictionary<string, string> RefreshTokens = new();
    private static readonly ConcurrentDictionary<string, string> Subscriptions = new(StringComparer.OrdinalIgnoreCase);

    public static void AddUser(string email, string password) => Users[email] = (Guid.NewGuid().ToString(), password);

    public static void AddSubscription(string email, string status) => Subscriptions[email] = status;

    public static void Map(WebApplication app)
    {
        if (app.Configuration["user"]?.Split(':', 2) is [var email, var password])
            AddUser(email, password);

        app.MapPost("/auth/v1/token", async (HttpRequest request, string grant_type) =>
        {
            var body = await request.ReadFromJsonAsync<JsonObject>() ?? [];
            if (grant_type == "password")
            {
                var email = (string?)body["email"] ?? string.Empty;
                return Users.TryGetValue(email, out var user) && user.Password == (string?)body["password"]
                    ? IssueTokens(email)
                    : Error(400, "invalid_grant", "Invalid login credentials");
            }

            return grant_type == "refresh_token" && RefreshTokens.TryRemove((string?)body["refresh_token"] ?? string.Empty, out var owner)
                ? IssueTokens(owner)
                : Error(400, "invalid_grant", "Invalid Refresh Token");
        });

        app.MapPost("/auth/v1/logout", (HttpRequest request) =>
        {
            if (Authenticate(request) is null)
                return Error(401, "unauthorized", "Invalid token");
            AccessTokens.TryRemove(BearerToken(request), out _);
            return Results.NoContent();
        });

        app.MapGet("/rest/v1/subscriptions", (HttpRequest request) =>
        {
            var email = Authenticate(request);
            if (email is null)
                return Error(401, "unauthorized", "Invalid token");
            var userId = Users[email].Id;
            var filter = request.Query["user_id"].ToString() is { Length: > 0 } byId ? byId == "eq." + userId : request.Query["email"].ToString() == "eq." + email;
            return Results.Json(filter && Subscriptions.TryGetValue(email, out var status)
                ? new[] { new { id = "1", user_id = userId, email, subscription_status = status, is_admin = false, updated_at = DateTimeOffset.UtcNow } }
                : []);
        });

        app.MapPost("/rest/v1/rpc/start_individual_trial", (HttpRequest request) =>
            Authenticate(request) is null
                ? Error(401, "unauthorized", "Invalid token")
                : Results.Json(new { is_valid = false, reason = "trial_unavailable", message = "A free trial cannot be started for this account." }, statusCode: 403));
    }

    private static IResult IssueTokens(string email)
    {
        var accessToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var refreshToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        AccessTokens[accessToken] = (email, DateTimeOffset.UtcNow.Add(TokenLifetime));
        RefreshTokens[refreshToken] = email;
        return Results.Json(new
        {
            access_token = accessToken,
            refresh_token = refreshToken,
            token_type = "bearer",
            expires_in = (int)TokenLifetime.TotalSeconds,
            user = new { id = Users[email].Id, email }
        });
    }

    /// <summary>
    /// The signed-in user's email, or null without an apikey or a live access token.
    /// </summary>
    private static string? Authenticate(HttpRequest request) =>
        request.Headers.ContainsKey("apikey") &&
        AccessTokens.TryGetValue(BearerToken(request), out var token) &&
        token.ExpiresAt > DateTimeOffset.UtcNow
            ? token.Email
            : null;

    private static string BearerToken(HttpRequest request) =>
        request.Headers.Authorization.ToString() is var value && value.StartsWith("Bearer ", StringComparison.Ordinal) ? value[7..] : string.Empty;

    private static IResult Error(int status, string error, string description) =>
        Results.Json(new { error, error_description = description }, statusCode: status);
}
