using ProductivityTimesheetApp.Models;
using ProductivityTimesheetApp.Services;
using Wpf.Ui.Controls;

namespace ProductivityTimesheetApp.Views;

/// <summary>
/// Choices offered when sign-in succeeds but a subscription is required.
/// </summary>
public enum SubscriptionRequiredAction
{
    StartTrial,
    BackToSignIn,
    Exit
}

/// <summary>
/// Skip is distinct from Later and maps to the Skipped check status.
/// </summary>
public enum UpdateDialogAction
{
    Later,
    Download,
    Skip
}
