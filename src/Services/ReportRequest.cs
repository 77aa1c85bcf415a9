namespace ProductivityTimesheetApp.Services;

/// <summary>
/// The period a report covers, the optional period it is compared with, and its sections.
/// </summary>
public sealed record ReportRequest(
    DateTime CurrentStart,
    DateTime CurrentEnd,
    string ComparisonMode,
    DateTime? ComparisonStart,
    DateTime? ComparisonEnd,
    ReportContentOptions Sections)
{
    public bool HasComparison => ComparisonStart is not null && ComparisonEnd is not null;
}
