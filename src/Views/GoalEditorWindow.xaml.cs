using System.Windows;
using System.Windows.Controls;
using ProductivityTimesheetApp.Models;
using ProductivityTimesheetApp.Services;

namespace ProductivityTimesheetApp.Views;

/// <summary>
/// Adds or edits one goal. The caller reads Action and the chosen values after ShowDialog; Delete
/// only reports the choice, the caller confirms and deletes.
/// </summary>
public partial class GoalEditorWindow : Window
{
    private readonly Goal? _goal;
    private readonly GoalHorizon _initialHorizon;
    private readonly IReadOnlyList<Goal> _candidates;

    /// <summary>
    /// goals are the parent candidates before filtering; when a period is given, goals whose period
    /// covers it are listed first, as the view model orders parent candidates.
    /// </summary>
    public GoalEditorWindow(
        GoalHorizon horizon,
        string periodText,
        IReadOnlyList<GoalCategory> categories,
        long categoryId,
        Goal? goal = null,
        IReadOnlyList<Goal>? goals = null,
        IReadOnlyList<GoalHorizon>? horizons = null,
        DateTime? suggestedPeriodStart = null,
        DateTime? suggestedPeriodEnd = null)
    {
        InitializeComponent();
        _goal = goal;
        _initialHorizon = horizon;
        SelectedHorizon = horizon;
        CategoryId = categoryId;
        _candidates = suggestedPeriodStart is DateTime start && suggestedPeriodEnd is DateTime end
            ? [.. (goals ?? []).OrderBy(candidate => candidate.IsCompleted)
                .ThenByDescending(candidate => candidate.PeriodStartDate <= start && candidate.PeriodEndDate >= end)
                .ThenByDescending(candidate => candidate.CategoryId == categoryId)
                .ThenBy(candidate => candidate.Title, StringComparer.OrdinalIgnoreCase)]
            : goals ?? [];

        Title = goal is null ? "Add goal" : "Edit goal";
        PeriodLabel.Text = periodText;
        List<GoalHorizonOption> horizonOptions = [.. (horizons ?? [horizon]).Select(item => new GoalHorizonOption(item, GoalHierarchyService.GetDisplayName(item)))];
        HorizonBox.ItemsSource = horizonOptions;
        HorizonBox.SelectedItem = horizonOptions.FirstOrDefault(option => option.Horizon == horizon) ?? horizonOptions.FirstOrDefault();
        CategoryBox.ItemsSource = categories;
        CategoryBox.SelectedValue = categoryId;
        if (CategoryBox.SelectedItem is null && categories.Count > 0) CategoryBox.SelectedIndex = 0;
        TitleBox.Text = goal?.Title ?? string.Empty;
        DescriptionBox.Text = goal?.Description ?? string.Empty;
        CompletedBox.IsChecked = goal?.IsCompleted == true;
        DeleteButton.Visibility = goal is null ? Visibility.Collapsed : Visibility.Visible;
        RefreshParents(goal?.ParentGoalId);
        Loaded += (_, _) => TitleBox.Focus();
    }

    /// <summary>
    /// Opens the editor for a new subgoal with parentGoalId preselected.
    /// </summary>
    public GoalEditorWindow(
        GoalHorizon horizon,
        string periodText,
        IReadOnlyList<GoalCategory> categories,
        long categoryId,
        long? parentGoalId,
        IReadOnlyList<Goal> allGoals,
        IReadOnlyList<GoalHorizon> availableParentHorizons,
        DateTime defaultPeriodStart,
        DateTime defaultPeriodEnd)
        : this(horizon, periodText, categories, categoryId, (Goal?)null, allGoals, availableParentHorizons, defaultPeriodStart, defaultPeriodEnd)
    {
        RefreshParents(parentGoalId);
    }

    public GoalEditorAction Action { get; private set; }
    public GoalHorizon SelectedHorizon { get; private set; }
    public string GoalTitle { get; private set; } = string.Empty;
    public string GoalDescription { get; private set; } = string.Empty;
    public long CategoryId { get; private set; }
    public long? ParentGoalId { get; private set; }
    public bool IsCompleted { get; private set; }

    private GoalHorizon ChosenHorizon => HorizonBox.SelectedValue is GoalHorizon horizon ? horizon : _initialHorizon;

    private void HorizonBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The period text was worked out for the horizon passed in, so it is hidden for any other.
        PeriodLabel.Visibility = ChosenHorizon == _initialHorizon ? Visibility.Visible : Visibility.Collapsed;
        RefreshParents(ParentBox.SelectedValue as long?);
    }

    /// <summary>
    /// Lists "No parent" and the candidates that may parent the chosen horizon, never the goal
    /// itself; keeps selectedId when it is still listed.
    /// </summary>
    private void RefreshParents(long? selectedId)
    {
        List<GoalParentOption> options = [new GoalParentOption(null, "No parent", string.Empty)];
        options.AddRange(_candidates
            .Where(candidate => candidate.Id is not null && candidate.Id != _goal?.Id
                && GoalHierarchyService.CanBeParent(ChosenHorizon, candidate.Horizon))
            .Select(candidate => new GoalParentOption(candidate.Id, candidate.Title, GoalHierarchyService.GetDisplayName(candidate.Horizon))));
        ParentBox.ItemsSource = options;
        ParentBox.SelectedItem = options.FirstOrDefault(option => option.Id == selectedId) ?? options[0];
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(TitleBox.Text))
        {
            ErrorText.Text = "Enter a goal title.";
            ErrorText.Visibility = Visibility.Visible;
            TitleBox.Focus();
            return;
        }

        Action = GoalEditorAction.Save;
        SelectedHorizon = ChosenHorizon;
        GoalTitle = TitleBox.Text.Trim();
        GoalDescription = DescriptionBox.Text.Trim();
        CategoryId = CategoryBox.SelectedValue as long? ?? CategoryId;
        ParentGoalId = ParentBox.SelectedValue as long?;
        IsCompleted = CompletedBox.IsChecked == true;
        DialogResult = true;
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        Action = GoalEditorAction.Delete;
        DialogResult = true;
    }
}
