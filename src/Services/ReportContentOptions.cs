/*
 * Holds one on/off flag per productivity report section, plus a preset and two derived checks over
 * those flags.
 */
namespace ProductivityTimesheetApp.Services;

/// <summary>
/// Productivity report content controls - which report sections to include.
/// </summary>
public sealed record ReportContentOptions(
    bool IncludeFillRate,
    bool IncludePlannedHours,
    bool IncludeActualHours,
    bool IncludeWastedTime,
    bool IncludeHpLp,
    bool IncludeTopCategories,
    bool IncludeTopProjects,
    bool IncludeTopActivities,
    bool IncludeDailyBig3)
{
    /// <summary>
    /// Despite the name, this preset leaves IncludeDailyBig3 off, so only eight of the nine
    /// sections are on.
    /// </summary>
    public static ReportContentOptions All { get; } = new(
        IncludeFillRate: true,
        IncludePlannedHours: true,
        IncludeActualHours: true,
        IncludeWastedTime: true,
        IncludeHpLp: true,
        IncludeTopCategories: true,
        IncludeTopProjects: true,
        IncludeTopActivities: true,
        IncludeDailyBig3: false);

    /// <summary>
    /// True if at least one of the nine flags is set, and false when every flag is false.
    /// </summary>
    public bool HasAnySection =>
        IncludeFillRate ||
        IncludePlannedHours ||
        IncludeActualHours ||
        IncludeWastedTime ||
        IncludeHpLp ||
        IncludeTopCategories ||
        IncludeTopProjects ||
        IncludeTopActivities ||
        IncludeDailyBig3;

    /// <summary>
    /// Checks only the first five flags, so a report with just top lists or DailyBig3 yields false
    /// here.
    /// </summary>
    public bool HasKpiSection =>
        IncludeFillRate ||
        IncludePlannedHours ||
        IncludeActualHours ||
        IncludeWastedTime ||
        IncludeHpLp;
}
