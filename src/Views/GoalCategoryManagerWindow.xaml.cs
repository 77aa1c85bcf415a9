/*
 * Passes the selected category and the name box text to WeeklyGoalsViewModel for each edit, and
 * enables the rename, archive and move buttons from its CanManageCategory answer. Each change
 * handler notes the selected id before awaiting the view model and afterwards selects the category
 * with that id again. Selecting a category copies its name into the name box, which Rename then
 * sends.
 */
using System.Windows;
using System.Windows.Controls;
using ProductivityTimesheetApp.Models;
using ProductivityTimesheetApp.ViewModels;

namespace ProductivityTimesheetApp.Views;

/// <summary>
/// Adds, renames, archives and orders goal categories through the goals view model.
/// </summary>
public partial class GoalCategoryManagerWindow : Window
{
    private readonly WeeklyGoalsViewModel _viewModel;

    public GoalCategoryManagerWindow(WeeklyGoalsViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        UpdateButtons();
    }

    /// <summary>
    /// Null when nothing is selected; the handlers pass that null on to the view model unchanged.
    /// </summary>
    private GoalCategory? SelectedCategory => CategoryList.SelectedItem as GoalCategory;

    private void CategoryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection leaves the name box text as it was.
        if (SelectedCategory is { } category) NameBox.Text = category.Name;
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        // Add is left alone because adding needs no selected category.
        bool canManage = _viewModel.CanManageCategory(SelectedCategory);
        RenameButton.IsEnabled = canManage;
        ArchiveButton.IsEnabled = canManage;
        MoveUpButton.IsEnabled = canManage;
        MoveDownButton.IsEnabled = canManage;
    }

    private async void Add_Click(object sender, RoutedEventArgs e)
    {
        // The text is cleared only when the view model returns true, so a refused name stays for
        // editing.
        if (await _viewModel.AddCategoryAsync(NameBox.Text)) NameBox.Clear();
    }

    private async void Rename_Click(object sender, RoutedEventArgs e)
    {
        long? id = SelectedCategory?.Id;
        await _viewModel.RenameCategoryAsync(SelectedCategory, NameBox.Text);
        Reselect(id);
    }

    private async void Archive_Click(object sender, RoutedEventArgs e)
    {
        long? id = SelectedCategory?.Id;
        await _viewModel.ArchiveCategoryAsync(SelectedCategory);
        Reselect(id);
    }

    private async void MoveUp_Click(object sender, RoutedEventArgs e) => await MoveAsync(-1);

    private async void MoveDown_Click(object sender, RoutedEventArgs e) => await MoveAsync(1);

    private async Task MoveAsync(int offset)
    {
        long? id = SelectedCategory?.Id;
        await _viewModel.MoveCategoryAsync(SelectedCategory, offset);
        Reselect(id);
    }

    /// <summary>
    /// The view model reloads its categories after each change, so the selection is found again by id.
    /// </summary>
    private void Reselect(long? id) =>
        CategoryList.SelectedItem = _viewModel.AllCategories.FirstOrDefault(category => category.Id == id);
}
