/*
 * Carries the outcome of a license check: validity, a message, a trimmed reason code and optional
 * trial dates and day count. Instances come only from the Success, Failure and InvalidSession
 * factories. The trial properties read the reason and dates to tell whether a trial is running or
 * has expired. GetIndividualTrialStatusText turns the remaining days into a short label, and it
 * computes the days from TrialEndsAt when no count was given.
 */
using System;

namespace ProductivityTimesheetApp.Models;

public sealed class LicenseValidationResult
{
    private LicenseValidationResult(
        bool isValid,
        string message,
        bool isInvalidSession = false,
        string? reason = null,
        DateTimeOffset? trialStartedAt = null,
        DateTimeOffset? trialEndsAt = null,
        int? trialDaysRemaining = null)
    {
        IsValid = isValid;
        Message = message;
        IsInvalidSession = isInvalidSession;
        // Trimmed and never null, so the case-insensitive comparisons below still match reason
        // codes that carry stray whitespace.
        Reason = reason?.Trim() ?? string.Empty;
        TrialStartedAt = trialStartedAt;
        TrialEndsAt = trialEndsAt;
        TrialDaysRemaining = trialDaysRemaining;
    }

    public bool IsValid { get; }
    public string Message { get; }
    public bool IsInvalidSession { get; }
    public string Reason { get; }
    public DateTimeOffset? TrialStartedAt { get; }
    public DateTimeOffset? TrialEndsAt { get; }
    public int? TrialDaysRemaining { get; }

    public bool IsIndividualTrial =>
        IsValid &&
        string.Equals(Reason, "individual_trial", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Applies only to invalid results. It counts as expired for either expired reason code, or
    /// when the end time has passed and the reason is the trial code or a start time is also set.
    /// It reads the clock, so the answer can change between calls.
    /// </summary>
    public bool IsIndividualTrialExpired =>
        !IsValid &&
        (
            string.Equals(Reason, "individual_trial_expired", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(Reason, "trial_expired", StringComparison.OrdinalIgnoreCase) ||
            (
                string.Equals(Reason, "individual_trial", StringComparison.OrdinalIgnoreCase) &&
                TrialEndsAt.HasValue &&
                TrialEndsAt.Value <= DateTimeOffset.UtcNow
            ) ||
            (
                TrialStartedAt.HasValue &&
                TrialEndsAt.HasValue &&
                TrialEndsAt.Value <= DateTimeOffset.UtcNow
            )
        );

    public string GetIndividualTrialStatusText(
        DateTimeOffset? utcNow = null)
    {
        if (!IsIndividualTrial)
        {
            return string.Empty;
        }

        // A supplied day count wins and is clamped at 0, so -2 shows as 0. Otherwise the days are
        // computed from TrialEndsAt, and a null end time leads to the plain label.
        int? displayDaysRemaining =
            TrialDaysRemaining is not null
                ? Math.Max(0, TrialDaysRemaining.Value)
                : CalculateDaysRemaining(
                    TrialEndsAt,
                    utcNow ?? DateTimeOffset.UtcNow);

        // Order matters: 0 and 1 match first, { } catches any other non-null count, and _ is left
        // only for null.
        return displayDaysRemaining switch
        {
            0 => "Free Trial · Ends today",
            1 => "Free Trial · 1 day left",
            { } days => $"Free Trial · {days} days left",
            _ => "Free Trial"
        };
    }

    public static LicenseValidationResult Success(
        string? reason = null,
        DateTimeOffset? trialStartedAt = null,
        DateTimeOffset? trialEndsAt = null,
        int? trialDaysRemaining = null)
        => new(
            isValid: true,
            message: "License verified.",
            reason: reason,
            trialStartedAt: trialStartedAt,
            trialEndsAt: trialEndsAt,
            trialDaysRemaining: trialDaysRemaining);

    public static LicenseValidationResult Failure(
        string message,
        string? reason = null,
        DateTimeOffset? trialStartedAt = null,
        DateTimeOffset? trialEndsAt = null,
        int? trialDaysRemaining = null)
        => new(
            isValid: false,
            message: message,
            reason: reason,
            trialStartedAt: trialStartedAt,
            trialEndsAt: trialEndsAt,
            trialDaysRemaining: trialDaysRemaining);

    /// <summary>
    /// Marks the session as invalid and sets a fixed reason code, so callers can tell a sign-in
    /// problem from other failures.
    /// </summary>
    public static LicenseValidationResult InvalidSession()
        => new(
            false,
            "Please sign in again.",
            true,
            "invalid_session");

    private static int? CalculateDaysRemaining(
        DateTimeOffset? trialEndsAt,
        DateTimeOffset utcNow)
    {
        if (!trialEndsAt.HasValue)
        {
            return null;
        }

        // Both sides are converted to UTC, so differing offsets in the inputs don't change the
        // difference.
        TimeSpan remainingTime = trialEndsAt.Value.ToUniversalTime() - utcNow.ToUniversalTime();

        // Anything up to a full day counts as ending today, including a time already past: 20
        // hours left gives 0.
        if (remainingTime <= TimeSpan.FromDays(1))
        {
            return 0;
        }

        // Partial days round up: 1.2 days gives 2 and 3.0 days gives 3.
        return Math.Max(0, (int)Math.Ceiling(remainingTime.TotalDays));
    }
}
