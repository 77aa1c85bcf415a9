/*
 * Maps one subscription record for System.Text.Json, binding the snake_case field names through
 * JsonPropertyName.
 */
using System;
using System.Text.Json.Serialization;

namespace ProductivityTimesheetApp.Models;

public sealed class SubscriptionRecord
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("user_id")]
    public string UserId { get; set; } = string.Empty;

    [JsonPropertyName("email")]
    public string Email { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, so a missing or null is_admin stays distinct from false.
    /// </summary>
    [JsonPropertyName("is_admin")]
    public bool? IsAdmin { get; set; }

    [JsonPropertyName("subscription_status")]
    public string SubscriptionStatus { get; set; } = string.Empty;

    [JsonPropertyName("updated_at")]
    public DateTimeOffset? UpdatedAt { get; set; }
}
