/*
 * Holds a signed-in Supabase session: user id, email, access and refresh tokens, expiry time and
 * save time. These are plain properties with no notifications.
 */
using System;
using System.Text.Json.Serialization;

namespace ProductivityTimesheetApp.Models;
public sealed class SupabaseAuthSession
{
    public string UserId { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string AccessToken { get; set; } = string.Empty;
    public string RefreshToken { get; set; } = string.Empty;
    public DateTimeOffset ExpiresAtUtc { get; set; }
    public DateTimeOffset SavedAtUtc { get; set; }
}
