/*
 * Shows one goal with the chain of its ancestors as a breadcrumb, its descendants in columns by
 * horizon with completion progress, and how much of its period has passed. LoadPathAsync reloads
 * every goal and category from the repository, finds the requested goal and rebuilds the
 * breadcrumb, descendant columns and timeline from that snapshot. _allGoals, _categories and
 * _currentGoal are the shared state the Build methods read, so they are set before any of them
 * runs. Navigating, toggling completion, adding a subgoal and saving an edit all end by calling
 * LoadPathAsync again, so the window moves or refreshes in place; deleting closes it instead.
 */
using System.Windows;
using System.Windows.Controls;
using ProductivityTimesheetApp.Data;
using ProductivityTimesheetApp.Infrastructure;
using ProductivityTimesheetApp.Models;
using ProductivityTimesheetApp.Services;

namespace ProductivityTimesheetApp.Views;

public partial class GoalPathWindow : Window
{
    /// <summary>
    /// Caps both the upward walk in BuildBreadcrumb (at most 16 goals shown) and the level-by-level
    /// walk in GetDescendants (at most 16 levels), so chains deeper than that are cut off.
    /// </summary>
    private const int MaximumDepth = 16;
    private readonly IGoalRepository _repository;
    private IReadOnlyList<Goal> _allGoals = Array.Empty<Goal>();
    private IReadOnlyList<GoalCategory> _categories = Array.Empty<GoalCategory>();
    private Goal? _currentGoal;
    public GoalPathWindow(IGoalRepository repository, long goalId)
    {
        InitializeComponent(); _repository = repository;
        // Loading waits for the Loaded event, so the named controls filled in LoadPathAsync
        // already exist when it runs.
        Loaded += async (_, _) => await LoadPathAsync(goalId);
    }
    private async Task LoadPathAsync(long goalId)
    {
        // The full goal list is fetched on every load, so each rebuild works from fresh repository
        // data rather than from earlier edits held in memory.
        _allGoals = await _repository.GetAllAsync();
        _categories = await _repository.GetCategoriesAsync(true);
        _currentGoal = _allGoals.FirstOrDefault(goal => goal.Id == goalId);
        // An id not among the loaded goals closes the window; nothing else in the window is built.
        if (_currentGoal is null) { Close(); return; }
        CurrentGoalTitle.Text = _currentGoal.Title;
        // The category part falls back to "Unknown" through CategoryName when the id matches no
        // loaded category.
        CurrentGoalMeta.Text = $"{GoalHierarchyService.GetDisplayName(_currentGoal.Horizon)} · {CategoryName(_currentGoal.CategoryId)} · {_currentGoal.PeriodStartDate:dd MMM yyyy} – {_currentGoal.PeriodEndDate:dd MMM yyyy} · {(_currentGoal.IsCompleted ? "Completed" : "Open")}";
        CurrentGoalDescription.Text = _currentGoal.Description;
        CurrentGoalDescription.Visibility = string.IsNullOrWhiteSpace(_currentGoal.Description) ? Visibility.Collapsed : Visibility.Visible;
        // GetColor's string is parsed with ColorConverter into one brush, which the horizon dot
        // and the timeline bar both use.
        var currentBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(GoalHierarchyService.GetColor(_currentGoal.Horizon)));
        CurrentHorizonDot.Fill = currentBrush;
        TimeProgress.Foreground = currentBrush;
        BuildBreadcrumb();
        BuildDescendants();
        BuildTimeline();
    }

    private void BuildBreadcrumb()
    {
        BreadcrumbPanel.Children.Clear();
        // Goals without an Id are left out; ToDictionary throws if two loaded goals share an Id.
        var byId = _allGoals.Where(goal => goal.Id.HasValue).ToDictionary(goal => goal.Id!.Value);
        var path = new List<Goal>();
        // Seeded with the current goal's id so a parent chain that leads back to it stops there.
        var visited = new HashSet<long> { _currentGoal!.Id!.Value };
        Goal? cursor = _currentGoal;
        while (cursor is not null && path.Count < MaximumDepth)
        {
            path.Add(cursor);
            if (!cursor.ParentGoalId.HasValue) break;
            var parentId = cursor.ParentGoalId.Value;
            // Stops on a repeated parent id, the current goal's included, so a cycle in
            // ParentGoalId links neither loops forever nor shows a goal twice, and stops when the
            // parent is not among the loaded goals, leaving the path rooted at the last goal found.
            if (!visited.Add(parentId) || !byId.TryGetValue(parentId, out cursor)) break;
        }
        // The walk collects the current goal first and ancestors after it; reversing puts the root
        // first. A weekly goal W under M under Y is collected as [W, M, Y] and shown as Y, M, W.
        path.Reverse();
        foreach (var goal in path)
        {
            // A connector is added only once the panel already holds a button, so n buttons get
            // n−1 connectors between them.
            if (BreadcrumbPanel.Children.Count > 0) BreadcrumbPanel.Children.Add(new Border { Width = 24, Height = 1, Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(52, 59, 67)), VerticalAlignment = VerticalAlignment.Center });
            var button = new Button
            {
                Content = goal.Title,
                Tag = goal.Id,
                Style = (Style)FindResource("BreadcrumbButtonStyle"),
                Background = goal.Id == _currentGoal?.Id ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(21, 25, 29)) : System.Windows.Media.Brushes.Transparent
            };
            // Clicking a breadcrumb makes that goal the current one by reloading the whole window
            // around its id.
            button.Click += async (_, _) =>
            {
                if (button.Tag is long id) await LoadPathAsync(id);
            };
            BreadcrumbPanel.Children.Add(button);
        }
    }

    private void BuildDescendants()
    {
        DescendantColumns.Children.Clear();
        // Includes descendants at every depth, not only direct children, so the counts and columns
        // cover the whole subtree.
        var descendants = GetDescendants(_currentGoal!.Id!.Value);
        EmptyState.Visibility = descendants.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Math.Round uses banker's rounding by default: 2 of 3 gives 66.67 and shows 67%, while 1
        // of 8 gives 12.5 and shows 12%.
        var completed = descendants.Count(goal => goal.IsCompleted); var percent = descendants.Count == 0 ? 0 : (int)Math.Round(completed * 100.0 / descendants.Count);
        ProgressText.Text = $"{completed} / {descendants.Count} subgoals completed"; CompletionRingText.Text = $"{percent}%";
        DrawProgressRing(percent, new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(GoalHierarchyService.GetColor(_currentGoal.Horizon))));
        // One column per horizon found among the descendants, ordered by descending GetRank.
        foreach (var group in descendants.GroupBy(goal => goal.Horizon).OrderByDescending(group => GoalHierarchyService.GetRank(group.Key)))
        {
            // false sorts before true, so open goals come first, then by Position, then by Title.
            var columnItems = group.OrderBy(goal => goal.IsCompleted).ThenBy(goal => goal.Position).ThenBy(goal => goal.Title).ToList();
            var column = new StackPanel { Width = 230, Margin = new Thickness(0, 0, 16, 16) };
            column.Children.Add(new TextBlock { Text = GoalHierarchyService.GetDisplayName(group.Key).ToUpperInvariant(), Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(116, 123, 132)), FontSize = 10, FontWeight = FontWeights.SemiBold, Margin = new Thickness(2, 0, 0, 7) });
            // The column bar uses the unrounded fraction of that horizon's goals that are
            // completed.
            var columnProgress = new ProgressBar { Height = 4, Maximum = 100, Value = columnItems.Count == 0 ? 0 : columnItems.Count(goal => goal.IsCompleted) * 100.0 / columnItems.Count, Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(GoalHierarchyService.GetColor(group.Key))), Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(32, 37, 42)), Margin = new Thickness(0, 0, 0, 10) };
            column.Children.Add(columnProgress);
            foreach (var goal in columnItems)
            {
                var item = new Border { Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(21, 25, 29)), BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(39, 44, 50)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(10), Margin = new Thickness(0, 0, 0, 6), Opacity = goal.IsCompleted ? 0.5 : 1 };
                var row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var check = new CheckBox { IsChecked = goal.IsCompleted, DataContext = goal, Style = (Style)FindResource("RoundCompletionCheckStyle"), Width = 22, Height = 22, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 9, 0) };
                // Passes the checkbox's state after the click; the save then rebuilds every
                // column, so this control is discarded.
                check.Click += async (_, _) => await SetDescendantCompletionAsync(goal, check.IsChecked == true);
                row.Children.Add(check);
                var title = new TextBlock { Text = goal.Title, Foreground = new System.Windows.Media.SolidColorBrush(goal.IsCompleted ? System.Windows.Media.Color.FromRgb(124, 131, 142) : System.Windows.Media.Color.FromRgb(244, 245, 247)), TextDecorations = goal.IsCompleted ? TextDecorations.Strikethrough : null, TextWrapping = TextWrapping.Wrap };
                // The tooltip shows the goal's period text; clicking the title navigates to that
                // goal like a breadcrumb.
                var button = new Button { Content = title, Tag = goal.Id, Style = (Style)FindResource("BreadcrumbButtonStyle"), HorizontalContentAlignment = HorizontalAlignment.Left, ToolTip = goal.PeriodDisplayText };
                Grid.SetColumn(button, 1);
                row.Children.Add(button);
                item.Child = row;
                button.Click += async (_, _) =>
                {
                    if (button.Tag is long id) await LoadPathAsync(id);
                };
                column.Children.Add(item);
            }
            DescendantColumns.Children.Add(column);
        }
    }

    private async Task SetDescendantCompletionAsync(Goal goal, bool completed)
    {
        // Changes the Goal object held in _allGoals before saving, so it matches the stored state
        // even before the reload.
        goal.IsCompleted = completed;
        // Re-checking keeps an existing completion time; unchecking clears it.
        goal.CompletedAtUtc = completed ? goal.CompletedAtUtc ?? DateTime.UtcNow : null;
        await _repository.SaveAsync(goal);
        // Reloads the goal being viewed, not the one toggled, so the view stays where it was.
        if (_currentGoal?.Id is long currentId) await LoadPathAsync(currentId);
    }

    /// <summary>
    /// Draws on a 96×96 ring centred at (48,48) with radius 40, starting at the top (48,8) and
    /// sweeping clockwise. The angle is percent×3.6, capped at 359.99 because an arc ending where
    /// it starts draws nothing. Subtracting 90° makes 0° point up: 25% gives 90°, radians 0, end
    /// (88,48) on the right. The large-arc flag is set past 180°; 0% or less clears the geometry.
    /// </summary>
    private void DrawProgressRing(double percent,System.Windows.Media.Brush brush){ProgressArc.Stroke=brush;if(percent<=0){ProgressArc.Data=null;return;}var angle=Math.Min(359.99,percent*3.6);var radians=(angle-90)*Math.PI/180;var center=new Point(48,48);var start=new Point(48,8);var end=new Point(center.X+40*Math.Cos(radians),center.Y+40*Math.Sin(radians));var figure=new System.Windows.Media.PathFigure{StartPoint=start,IsClosed=false};figure.Segments.Add(new System.Windows.Media.ArcSegment(end,new Size(40,40),0,angle>180,System.Windows.Media.SweepDirection.Clockwise,true));ProgressArc.Data=new System.Windows.Media.PathGeometry(new[]{figure});}

    private void BuildTimeline()
    {
        if (_currentGoal is null) return;
        // Counts days inclusively: 1 to 31 January gives 30 + 1 = 31. The floor of 1 keeps the
        // divisions below from dividing by zero.
        var totalDays = Math.Max(1, (_currentGoal.PeriodEndDate - _currentGoal.PeriodStartDate).Days + 1);
        // Today counts as elapsed; a date before the start clamps to 0 and one after the end
        // clamps to totalDays.
        var elapsed = Math.Clamp((DemoMode.Today.Date - _currentGoal.PeriodStartDate).Days + 1, 0, totalDays);
        var percent = (int)Math.Round(elapsed * 100.0 / totalDays);
        var totalWeeks = Math.Max(1, (int)Math.Ceiling(totalDays / 7.0));
        // For 31 days with today on 10 January: elapsed 10, percent round(32.26) = 32, totalWeeks
        // ceil(31/7) = 5, currentWeek ceil(10/7) = 2, giving "Week 2 of 5 · 32%".
        var currentWeek = elapsed == 0 ? 0 : Math.Min(totalWeeks, (int)Math.Ceiling(elapsed / 7.0));
        TimeProgress.Value = percent;
        TimelineText.Text = $"Week {currentWeek} of {totalWeeks} · {percent}% of the time elapsed";
    }

    private List<Goal> GetDescendants(long rootId)
    {
        // Breadth-first search: level holds the ids found at the current depth. visited starts
        // with the root so a cycle cannot add the root or any goal twice. Results come out level
        // by level, in _allGoals order within each level.
        var results = new List<Goal>(); var visited = new HashSet<long> { rootId }; var level = new List<long> { rootId };
        for (var depth = 0; depth < MaximumDepth && level.Count > 0; depth++)
        {
            var next = new List<long>();
            // Each level scans all loaded goals for ones whose parent id is in the current level.
            foreach (var goal in _allGoals.Where(goal => goal.ParentGoalId is long parent && level.Contains(parent)))
                if (goal.Id is long id && visited.Add(id)) { results.Add(goal); next.Add(id); }
            level = next;
        }
        return results;
    }

    private async void AddSubgoal_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing unless a current goal with an Id is shown.
        if (_currentGoal?.Id is not long parentId) return;
        // Only horizons ranked below the current goal's horizon are offered for the new subgoal.
        var options = GoalHierarchyService.OrderedHorizons
            .Where(horizon => GoalHierarchyService.GetRank(horizon) < GoalHierarchyService.GetRank(_currentGoal.Horizon)).ToList();
        if (options.Count == 0) { MessageBox.Show(this, "Weekly goals are the shortest goal horizon and cannot contain subgoals.", "Add subgoal", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        // An exception from opening the dialog, adding the goal or reloading is logged through
        // App.LogStartupException and reported in a message box.
        try
        {
            // Preselects the immediate child horizon, or the first allowed option when there is
            // none.
            var horizon = GoalHierarchyService.GetImmediateChildHorizon(_currentGoal.Horizon) ?? options[0];
            var period = GetPeriod(horizon, _currentGoal.PeriodStartDate);
            // Only categories not archived are offered, with the parent's category preselected.
            var dialog = new GoalEditorWindow(horizon, FormatPeriod(period), _categories.Where(category => !category.IsArchived).ToList(), _currentGoal.CategoryId, parentGoalId: parentId, allGoals: _allGoals, availableParentHorizons: options, defaultPeriodStart: period.StartDate, defaultPeriodEnd: period.EndDate) { Owner = this };
            if (dialog.ShowDialog() != true || dialog.Action != GoalEditorAction.Save) return;
            // The period is recomputed from the horizon chosen in the dialog, still anchored to
            // the parent's start date; the dialog's own default dates are not read back.
            var selectedHorizon = dialog.SelectedHorizon; var actualPeriod = GetPeriod(selectedHorizon, _currentGoal.PeriodStartDate);
            // Position is one more than the number of loaded goals with the same horizon and start
            // date, placing the new goal after them. The yearly mode and value are set only for
            // yearly goals.
            var goal = new Goal { Horizon = selectedHorizon, Title = dialog.GoalTitle, Description = dialog.GoalDescription, CategoryId = dialog.CategoryId, ParentGoalId = dialog.ParentGoalId, PeriodStartDate = actualPeriod.StartDate, PeriodEndDate = actualPeriod.EndDate, YearlyPeriodMode = selectedHorizon == GoalHorizon.Yearly ? YearlyPeriodMode.CalendarYear : null, YearlyPeriodValue = selectedHorizon == GoalHorizon.Yearly ? actualPeriod.StartDate.Year : null, Position = _allGoals.Count(item => item.Horizon == selectedHorizon && item.PeriodStartDate == actualPeriod.StartDate) + 1, IsCompleted = dialog.IsCompleted, CompletedAtUtc = dialog.IsCompleted ? DateTime.UtcNow : null };
            // Reloads around the parent, so the new subgoal appears among its descendants.
            await _repository.AddAsync(goal); await LoadPathAsync(parentId);
        }
        catch (Exception exception) { App.LogStartupException("Add subgoal failed", exception); MessageBox.Show(this, "The subgoal could not be added. Your existing goals were not changed.", "Add subgoal", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private async void EditGoal_Click(object sender, RoutedEventArgs e)
    {
        if (_currentGoal?.Id is not long goalId) return;
        // Offers goals for which CanBeParent accepts the horizon pair, ordered open first, then
        // those whose period encloses the current goal's, then same category, then title ignoring
        // case.
        var parentOptions = _allGoals.Where(goal => GoalHierarchyService.CanBeParent(_currentGoal.Horizon, goal.Horizon)).OrderBy(goal => goal.IsCompleted).ThenByDescending(goal => goal.PeriodStartDate <= _currentGoal.PeriodStartDate && goal.PeriodEndDate >= _currentGoal.PeriodEndDate).ThenByDescending(goal => goal.CategoryId == _currentGoal.CategoryId).ThenBy(goal => goal.Title, StringComparer.OrdinalIgnoreCase).ToList();
        // Unlike adding a subgoal, all categories, archived ones included, are passed to the
        // dialog.
        var dialog = new GoalEditorWindow(_currentGoal.Horizon, _currentGoal.PeriodDisplayText, _categories, _currentGoal.CategoryId, _currentGoal, parentOptions) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        if (dialog.Action == GoalEditorAction.Delete)
        {
            // The count of direct subgoals shapes the warning: 1 reads "1 direct subgoal", 3 reads
            // "3 direct subgoals".
            var childCount = await _repository.GetChildCountAsync(goalId);
            var detail = childCount == 0 ? "This goal will be permanently deleted." : $"This goal will be deleted. {childCount} direct subgoal{(childCount == 1 ? "" : "s")} will remain and become unlinked.";
            if (!ConfirmDialogWindow.Show(this, "Delete goal?", detail, "Delete", "Cancel")) return;
            // The shown goal no longer exists after deletion, so the window closes instead of
            // reloading.
            await _repository.DeleteAsync(goalId); Close();
        }
        else
        {
            // Editing changes title, description, category, parent and completion; the horizon and
            // period stay as they were.
            _currentGoal.Title = dialog.GoalTitle; _currentGoal.Description = dialog.GoalDescription; _currentGoal.CategoryId = dialog.CategoryId; _currentGoal.ParentGoalId = dialog.ParentGoalId;
            // Same rule as for descendants: a goal that stays completed keeps its first completion
            // time.
            _currentGoal.IsCompleted = dialog.IsCompleted; _currentGoal.CompletedAtUtc = dialog.IsCompleted ? _currentGoal.CompletedAtUtc ?? DateTime.UtcNow : null;
            // Reloading rebuilds the breadcrumb, which changes if a different parent was chosen.
            await _repository.SaveAsync(_currentGoal); await LoadPathAsync(goalId);
        }
    }

    private string CategoryName(long id) => _categories.FirstOrDefault(category => category.Id == id)?.Name ?? "Unknown";
    private static string FormatPeriod(GoalPeriod period) => $"{period.StartDate:dd MMM yyyy} – {period.EndDate:dd MMM yyyy}";
    /// <summary>
    /// The multi-year and yearly horizons use only the year of date, anchored on 1 January;
    /// quarterly, monthly and weekly use the full date; any other horizon value falls to weekly.
    /// </summary>
    private static GoalPeriod GetPeriod(GoalHorizon horizon, DateTime date) => horizon switch
    {
        GoalHorizon.TenYear => GoalPeriodService.GetTenYearPeriod(new DateTime(date.Year, 1, 1)),
        GoalHorizon.FiveYear => GoalPeriodService.GetFiveYearPeriod(new DateTime(date.Year, 1, 1)),
        GoalHorizon.ThreeYear => GoalPeriodService.GetThreeYearPeriod(new DateTime(date.Year, 1, 1)),
        GoalHorizon.Yearly => GoalPeriodService.GetCalendarYearPeriod(date.Year),
        GoalHorizon.Quarterly => GoalPeriodService.GetQuarterlyPeriod(date),
        GoalHorizon.Monthly => GoalPeriodService.GetMonthlyPeriod(date),
        _ => GoalPeriodService.GetWeeklyPeriod(date)
    };
}
