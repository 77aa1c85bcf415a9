/*
 * The outcome of a subscription check: Success gives a valid result with a fixed message, and
 * Failure gives an invalid one with the caller's message. The private constructor leaves these
 * factories as the only way to build one.
 */
namespace ProductivityTimesheetApp.Models;
public sealed class SubscriptionValidationResult
{
    private SubscriptionValidationResult(bool isValid, string message)
    {
        IsValid = isValid;
        Message = message;
    }

    public bool IsValid { get; }
    public string Message { get; }

    public static SubscriptionValidationResult Success()
        => new(true, "Subscription is active.");

    public static SubscriptionValidationResult Failure(string message)
        => new(false, message);
}
