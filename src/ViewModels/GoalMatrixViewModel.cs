/*
 * Shapes the data for a goal matrix view. Each row is one category holding one cell per horizon,
 * and each cell lists the goals for that horizon and category. Tab items carry a horizon's name,
 * colour, goal count and whether it is selected.
 */
using System.Collections.Generic;
using System.Linq;
using ProductivityTimesheetApp.Models;

namespace ProductivityTimesheetApp.ViewModels;

public sealed record GoalHorizonTabItem(
    GoalHorizon? Horizon,
    string Name,
    string Color,
    int Count,
    bool IsSelected);

public sealed class GoalMatrixRow
{
    public GoalMatrixRow(GoalCategory category, IReadOnlyList<GoalMatrixCell> cells)
    {
        Category = category;
        Cells = cells;
    }

    public GoalCategory Category { get; }
    public IReadOnlyList<GoalMatrixCell> Cells { get; }
}

public sealed class GoalMatrixCell
{
    public GoalMatrixCell(GoalHorizon horizon, long categoryId, IEnumerable<Goal> goals)
    {
        Horizon = horizon;
        CategoryId = categoryId;
        // ToList enumerates the source once and keeps its own list, so the cell does not rerun a
        // deferred query each time Goals is read.
        Goals = goals.ToList();
    }

    public GoalHorizon Horizon { get; }
    public long CategoryId { get; }
    public IReadOnlyList<Goal> Goals { get; }
}
