/*
 * Asks the hosted Supabase RPC endpoint for an individual trial and maps its JSON answer to a
 * license result. A missing token or a 401 answer becomes an invalid-session result. Network,
 * timeout and JSON errors become one generic failure.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ProductivityTimesheetApp.Infrastructure;
using ProductivityTimesheetApp.Models;

namespace ProductivityTimesheetApp.Services;

/// <summary>
/// Asks the hosted service to start an individual free trial for the signed-in user. The
/// service alone decides; an unauthorised answer means the session must sign in again.
/// </summary>
public sealed class IndividualTrialService
{
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(15) };

    public async Task<LicenseValidationResult> StartTrialAsync(SupabaseAuthSession? session)
    {
        // Without a token no request is sent; the sign-in gate treats InvalidSession as a reason
        // to sign in again.
        if (session is null || string.IsNullOrWhiteSpace(session.AccessToken))
        {
            return LicenseValidationResult.InvalidSession();
        }

        try
        {
            DemoMode.EnsureNoExternalAccess();
            // The RPC takes no arguments, so the body is an empty JSON object and the bearer token
            // is the only user data sent.
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{SupabaseSubscriptionService.GetSupabaseUrl()}/rest/v1/rpc/start_individual_trial")
            {
                Content = new StringContent("{}", Encoding.UTF8, "application/json")
            };
            request.Headers.Add("apikey", SupabaseSubscriptionService.GetSupabaseAnonKey());
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
            using var response = await _httpClient.SendAsync(request);
            // Checked before the body is read, so a 401 never reaches the JSON parsing.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                return LicenseValidationResult.InvalidSession();
            }

            // A null body gives a default answer with IsValid false. Success needs both a 2xx
            // status and is_valid true: a 200 with is_valid false and an empty message yields the
            // default failure text. A body that is not JSON throws and lands in the catch.
            var answer = JsonSerializer.Deserialize<TrialAnswer>(await response.Content.ReadAsStringAsync()) ?? new TrialAnswer();
            return response.IsSuccessStatusCode && answer.IsValid
                ? LicenseValidationResult.Success(answer.Reason, answer.TrialStartedAt, answer.TrialEndsAt, answer.TrialDaysRemaining)
                : LicenseValidationResult.Failure(
                    string.IsNullOrWhiteSpace(answer.Message) ? "The free trial could not be started." : answer.Message,
                    answer.Reason,
                    answer.TrialStartedAt,
                    answer.TrialEndsAt,
                    answer.TrialDaysRemaining);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException)
        {
            return LicenseValidationResult.Failure("The free trial could not be started. Please check your internet connection and try again.");
        }
    }

    /// <summary>
    /// Mirrors the answer's snake_case fields; absent ones stay null or false.
    /// </summary>
    private sealed class TrialAnswer
    {
        [JsonPropertyName("is_valid")]
        public bool IsValid { get; set; }

        [JsonPropertyName("reason")]
        public string? Reason { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }

        [JsonPropertyName("trial_started_at")]
        public DateTimeOffset? TrialStartedAt { get; set; }

        [JsonPropertyName("trial_ends_at")]
        public DateTimeOffset? TrialEndsAt { get; set; }

        [JsonPropertyName("trial_days_remaining")]
        public int? TrialDaysRemaining { get; set; }
    }
}
