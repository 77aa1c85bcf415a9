using System.Text.Json;
using System.Text.Json.Serialization;

namespace ProductivityTimesheetApp.Services
{
    /// <summary>
    /// Controls which sections appear in the Daily Focus export payload.
    /// </summary>
    public sealed record DailyFocusExportOptions(
        bool IncludeGratitude,
        bool IncludeBig3,
        bool IncludeBig3Completion,
        bool IncludeEveningReflection)
    {
        /// <summary>
        /// Indicates whether the export would include any section.
        /// </summary>
        public bool HasContent => IncludeGratitude || IncludeBig3 || IncludeBig3Completion || IncludeEveningReflection;
    }

    /// <summary>
    /// Describes daily completion metrics for optional Daily Focus export sections.
    /// </summary>
    public sealed record DailyFocusCompletionSummary(int Completed, int Total)
    {
        /// <summary>
        /// Completion percentage (0–100). Returns null when there are no planned items.
        /// </summary>
        public double? Percentage => Total <= 0 ? null : Completed * 100d / Total;
    }
}
