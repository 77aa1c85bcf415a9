/*
 * The result of a Supabase sign-in: Success carries the email and a message, and Failure carries
 * only a message with Email left null. Only these factories build instances.
 */
namespace ProductivityTimesheetApp.Models;
public sealed class SupabaseAuthResult
{
    private SupabaseAuthResult(bool isValid, string message, string? email = null)
    {
        IsValid = isValid;
        Message = message;
        Email = email;
    }

    public bool IsValid { get; }
    public string Message { get; }
    public string? Email { get; }

    public static SupabaseAuthResult Success(string email, string message = "Signed in.")
        => new(true, message, email);

    public static SupabaseAuthResult Failure(string message)
        => new(false, message, null);
}
