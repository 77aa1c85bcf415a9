namespace ProductivityTimesheetApp.Services;

public interface IFileDialogService
{
    string? ShowOpenCsvDialog();
    /// <summary>
    /// The date is passed so the save dialog can work from the day being exported.
    /// </summary>
    string? ShowSaveCsvDialog(DateTime date);
    void ShowMessage(string title, string message);
    void ShowError(string title, string message);
    /// <summary>
    /// Returns true only when the user confirms.
    /// </summary>
    bool Confirm(string title, string message);
}

/// <summary>
/// Result of comparing a planned slot with its actual slot.
/// </summary>
public enum PlanActualClassification
{
    Irrelevant,
    Matched,
    Different,
    Missed,
    Unplanned
}
