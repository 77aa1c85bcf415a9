/*
 * Decides whether a signed-in user may use the app by reading their row from the Supabase
 * subscriptions table through the REST API, authorized with the user's access token.
 * ValidateSubscriptionAsync checks the session, QuerySubscriptionsAsync sends a single GET built
 * by BuildSubscriptionQueryUrl, and the first returned record decides the result. The URL and key
 * come from assembly metadata, falling back to the constants.
 */
namespace ProductivityTimesheetApp.Services;

using System.Net.Http.Headers;
using System.Reflection;
using System.Text.Json;
using ProductivityTimesheetApp.Infrastructure;
using ProductivityTimesheetApp.Models;

public sealed class SupabaseSubscriptionService
{
    private const string DefaultSupabaseUrl = "https://țzpemopauttpptokheej.supabase.co";
    private const string DefaultSupabaseAnonKey = "sb_publishable_EV7CqH5NaN5cwANrJ_UW6A_Qc68KqkQ";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _httpClient;

    public SupabaseSubscriptionService()
        : this(new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
    {
    }

    public SupabaseSubscriptionService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a session fails only when it is null, has no access
    /// token, or lacks both a user id and an email.
    /// </summary>
    public async Task<SubscriptionValidationResult> ValidateSubscriptionAsync(SupabaseAuthSession? session)
    {
        if (session is null ||
            string.IsNullOrWhiteSpace(session.AccessToken) ||
            string.IsNullOrWhiteSpace(session.UserId) && string.IsNullOrWhiteSpace(session.Email))
        {
            return SubscriptionValidationResult.Failure("Please sign in again before checking your subscription.");
        }

        try
        {
            var subscriptions = await QuerySubscriptionsAsync(session);
            var subscription = subscriptions.FirstOrDefault();
            if (subscription is null)
            {
                return SubscriptionValidationResult.Failure("No active subscription was found for this account.");
            }

            // IsAdmin is nullable; only an explicit true bypasses the status check, and a null
            // value falls through to it.
            return subscription.IsAdmin == true || IsAllowedStatus(subscription.SubscriptionStatus)
                ? SubscriptionValidationResult.Success()
                : SubscriptionValidationResult.Failure("Your subscription is not active.");
        }
        catch (TaskCanceledException)
        {
            return SubscriptionValidationResult.Failure("Subscription check timed out. Please check your internet connection and try again.");
        }
        catch (HttpRequestException)
        {
            return SubscriptionValidationResult.Failure("Subscription could not be verified. Please check your internet connection and try again.");
        }
        catch (Exception exception)
        {
            // Other failures, such as malformed JSON or a DemoMode guard exception, are reported
            // with their own message.
            return SubscriptionValidationResult.Failure($"Subscription check failed: {exception.Message}");
        }
    }

    private async Task<IReadOnlyList<SubscriptionRecord>> QuerySubscriptionsAsync(SupabaseAuthSession session)
    {
        DemoMode.EnsureNoExternalAccess();
        using var request = new HttpRequestMessage(HttpMethod.Get, BuildSubscriptionQueryUrl(session));
        request.Headers.Add("apikey", GetSupabaseAnonKey());
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        using var response = await _httpClient.SendAsync(request);
        var responseContent = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"Supabase returned {(int)response.StatusCode}: {responseContent}");
        }

        // A JSON null body becomes an empty list, which the caller reports as no subscription
        // found.
        return JsonSerializer.Deserialize<List<SubscriptionRecord>>(responseContent, JsonOptions)
            ?? new List<SubscriptionRecord>();
    }

    /// <summary>
    /// Filters by user_id when one is known and otherwise by email; values are escaped. For
    /// example, UserId "abc" gives user_id=eq.abc. limit=1 means at most one row comes back.
    /// </summary>
    private static string BuildSubscriptionQueryUrl(SupabaseAuthSession session)
    {
        var filter = !string.IsNullOrWhiteSpace(session.UserId)
            ? $"user_id=eq.{Uri.EscapeDataString(session.UserId)}"
            : $"email=eq.{Uri.EscapeDataString(session.Email)}";
        var select = Uri.EscapeDataString("id,user_id,email,subscription_status,is_admin,updated_at");
        return $"{GetSupabaseUrl()}/rest/v1/subscriptions" +
            $"?select={select}&{filter}" +
            "&limit=1";
    }

    /// <summary>
    /// Only active and trialing pass; the comparison trims and ignores case, and a null status
    /// fails.
    /// </summary>
    private static bool IsAllowedStatus(string status)
    {
        return string.Equals(status?.Trim(), "active", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(status?.Trim(), "trialing", StringComparison.OrdinalIgnoreCase);
    }

    internal static string GetSupabaseUrl()
    {
        return GetAssemblyMetadata("SupabaseUrl", DefaultSupabaseUrl).TrimEnd('/');
    }

    internal static string GetSupabaseAnonKey()
    {
        return GetAssemblyMetadata("SupabaseAnonKey", DefaultSupabaseAnonKey);
    }

    private static string GetAssemblyMetadata(string key, string fallback)
    {
        return Assembly.GetExecutingAssembly()
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => string.Equals(attribute.Key, key, StringComparison.Ordinal))
            ?.Value
            ?.Trim()
            ?? fallback;
    }
}
