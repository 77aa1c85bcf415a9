using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ProductivityTimesheetApp.Models;
using ProductivityTimesheetApp.ViewModels;

namespace ProductivityTimesheetApp.Views;

public partial class TodoView : UserControl
{
    public TodoView() => InitializeComponent();

    private TodoViewModel? Model => DataContext as TodoViewModel;

    private async void PreviousWeek_Click(object sender, RoutedEventArgs e)
    {
        if (Model == null) return;
        // Passes -1 to step one week back, while the next-week handler passes 1.
        await RunAsync(() => Model.ChangeWeekAsync(-1));
    }

    private async void NextWeek_Click(object sender, RoutedEventArgs e)
    {
        if (Model == null) return;
        await RunAsync(() => Model.ChangeWeekAsync(1));
    }

    private async void CurrentWeek_Click(object sender, RoutedEventArgs e)
    {
        if (Model == null) return;
        await RunAsync(Model.GoToCurrentWeekAsync);
    }

    private void OpenWeekPicker_Click(object sender, RoutedEventArgs e)
    {
        if (Model == null || sender is not Button button) return;
        // Anchors the popup to whichever button was clicked.
        WeekPickerPopup.PlacementTarget = button;
        WeekPickerPopup.IsOpen = true;
    }

    private void WeekPickerPopup_Opened(object? sender, EventArgs e)
    {
        if (Model == null) return;
        // Seeds the calendar with the shown week's start as both its selection and display date,
        // so the picker opens on the current view.
        TodoWeekCalendar.SelectedDate = Model.WeekStart;
        TodoWeekCalendar.DisplayDate = Model.WeekStart;
        TodoWeekCalendar.IsOpen = true;
    }

    private async void TodoWeekCalendar_DateSelected(object? sender, Controls.WeekCalendarDateSelectedEventArgs e)
        => await SelectWeekAsync(e.Date);

    private void TodoWeekCalendar_DismissRequested(object? sender, EventArgs e)
        => WeekPickerPopup.IsOpen = false;

    private async Task SelectWeekAsync(DateTime date)
    {
        if (Model == null) return;
        // The popup closes before the week is loaded, so it is gone even if GoToWeekAsync throws.
        WeekPickerPopup.IsOpen = false;
        await RunAsync(() => Model.GoToWeekAsync(date));
    }

    private async void MoveYesterday_Click(object sender, RoutedEventArgs e)
    {
        if (Model == null) return;
        await RunAsync(Model.MoveYesterdayUnfinishedToTodayAsync);
    }

    private async void Undo_Click(object sender, RoutedEventArgs e)
    {
        if (Model == null) return;
        await RunAsync(Model.UndoAsync);
    }

    private async void AddProjectList_Click(object sender, RoutedEventArgs e)
    {
        if (Model == null) return;
        await RunAsync(Model.AddProjectListAsync);
    }

    private async void SyncWithTweek_Click(object sender, RoutedEventArgs e)
    {
        if (Model == null) return;
        await RunAsync(async () =>
        {
            // Text typed into quick-entry boxes but not yet submitted is added first, so those
            // tasks exist before the sync runs.
            await CommitPendingQuickEntriesAsync();
            await Model.SyncWithTweekAsync();
        });
    }

    private async Task CommitPendingQuickEntriesAsync()
    {
        if (Model == null) return;
        // Quick-entry boxes are recognised by their tooltip text. ToList reads every box's text
        // before the first task is added. A box tagged with a day yields Day set and
        // ProjectListKey null, and a box tagged with a list yields the reverse.
        var entries = FindElements<TextBox>(this)
            .Where(entry =>
                Equals(entry.ToolTip, "Enter to add; Esc to clear") &&
                !string.IsNullOrWhiteSpace(entry.Text))
            .Select(entry => (
                Box: entry,
                Text: entry.Text,
                Day: entry.Tag as DateTime?,
                ProjectListKey: entry.Tag is TodoProjectList list
                    ? list.Key : null))
            .ToList();

        // Each box is cleared once its task is added, so a later sync does not add it again.
        foreach (var entry in entries)
        {
            // If AddAsync throws, the loop stops: earlier boxes are already cleared, later ones
            // keep their text, and RunAsync reports the error without calling SyncWithTweekAsync.
            await Model.AddAsync(entry.Text, entry.Day, entry.ProjectListKey);
            entry.Box.Clear();
        }
    }

    /// <summary>
    /// Depth-first, pre-order walk that lazily yields every descendant of type T, not including
    /// parent itself.
    /// </summary>
    private static IEnumerable<T> FindElements<T>(DependencyObject parent) where T : DependencyObject
    {
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is T typed)
                yield return typed;

            foreach (var descendant in FindElements<T>(child))
                yield return descendant;
        }
    }

    private void ProjectListMenu_Click(object sender, RoutedEventArgs e)
    {
        // Opens the button's context menu on a normal click, placed at the button.
        if (sender is not Button button || button.ContextMenu == null) return;
        button.ContextMenu.PlacementTarget = button;
        button.ContextMenu.IsOpen = true;
    }

    private void RenameProjectListMenu_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as MenuItem)?.DataContext is TodoProjectList list)
            BeginProjectTitleEdit(list);
    }

    private async void DeleteProjectListMenu_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as MenuItem)?.DataContext is not TodoProjectList list || Model == null) return;
        await RunAsync(async () =>
        {
            // Confirmation is asked only when the list holds tasks; an empty list is removed at
            // once. For example, 1 gives "task" and 3 gives "tasks" in the message.
            var taskCount = await Model.GetProjectListTaskCountAsync(list);
            if (taskCount > 0)
            {
                var owner = Window.GetWindow(this);
                // Cancelling returns from the lambda, so removal is skipped without raising an
                // error.
                if (!ConfirmDialogWindow.Show(owner, "Delete list?",
                    $"'{list.Title}' and its {taskCount} contained task{(taskCount == 1 ? string.Empty : "s")} will be permanently deleted.",
                    "Delete", "Cancel")) return;
            }
            await Model.RemoveProjectListAsync(list);
        });
    }

    /// <summary>
    /// Offered only on Tweek lists, which RemoveProjectListAsync archives, so nothing is lost and
    /// there is no confirmation.
    /// </summary>
    private async void HideProjectListMenu_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as MenuItem)?.DataContext is not TodoProjectList list || Model == null) return;
        await RunAsync(() => Model.RemoveProjectListAsync(list));
    }

    private async void AddTodo_KeyDown(object sender, KeyEventArgs e)
    {
        // Escape clears the box and Enter submits it; any other key passes through unhandled.
        if (sender is not TextBox box || Model == null) return;
        if (e.Key == Key.Escape)
        {
            box.Clear();
            e.Handled = true;
            return;
        }
        if (e.Key != Key.Enter) return;
        // Enter is marked handled even when the text is blank, so nothing else reacts to it.
        e.Handled = true;
        var title = box.Text;
        if (string.IsNullOrWhiteSpace(title)) return;
        var list = box.Tag as TodoProjectList;
        var day = box.Tag is DateTime value ? value : (DateTime?)null;
        // Handles its own errors instead of using RunAsync, so the box keeps its text when
        // AddAsync fails.
        try
        {
            await Model.AddAsync(title, day, list?.Key);
            box.Clear();
            // At Loaded priority, the box carrying the same Tag is searched for again rather than
            // focusing box directly, so focus goes to whichever matching box is in the tree at
            // that point.
            await Dispatcher.InvokeAsync(() => FindQuickEntry(this, box.Tag)?.Focus(),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this), ex.Message, "To-Dos", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Depth-first search that returns the first quick-entry box whose Tag matches, or null.
    /// </summary>
    private static TextBox? FindQuickEntry(DependencyObject parent, object? tag)
    {
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is TextBox box && TagsMatch(box.Tag, tag) &&
                Equals(box.ToolTip, "Enter to add; Esc to clear"))
                return box;

            var nested = FindQuickEntry(child, tag);
            if (nested != null) return nested;
        }
        return null;
    }

    private static bool TagsMatch(object? left, object? right)
    {
        if (left is TodoProjectList leftList && right is TodoProjectList rightList)
            return leftList.Id == rightList.Id;
        return Equals(left, right);
    }

    private void Day_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(TodoViewModel.DragFormat) ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    private async void Day_Drop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        if (Model == null || e.Data.GetData(TodoViewModel.DragFormat) is not TodoItem item) return;
        var date = (sender as FrameworkElement)?.DataContext is TodoDay day ? day.Date : default(DateTime?);
        await RunAsync(() => Model.MoveAsync(item, date));
    }

    private void ProjectList_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(TodoViewModel.DragFormat) ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    private async void ProjectList_Drop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        if (Model == null ||
            e.Data.GetData(TodoViewModel.DragFormat) is not TodoItem item ||
            (sender as FrameworkElement)?.DataContext is not TodoProjectList list)
            return;
        // Dropping on a list passes a null date together with the list's key.
        await RunAsync(() => Model.MoveAsync(item, null, list.Key));
    }

    private void ProjectTitle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only a double-click on the title of a list that is not a Tweek list, inside a Grid,
        // starts editing.
        if (e.ClickCount != 2 || sender is not TextBlock text ||
            text.Tag is not TodoProjectList list || list.IsTweekList ||
            text.Parent is not Grid grid)
            return;

        var editor = grid.Children.OfType<TextBox>().FirstOrDefault();
        if (editor == null) return;

        // The click is marked handled only once an editor was found and editing starts.
        e.Handled = true;
        editor.Text = list.Title;
        text.Visibility = Visibility.Collapsed;
        editor.Visibility = Visibility.Visible;
        editor.Focus();
        editor.SelectAll();
    }

    private void BeginProjectTitleEdit(TodoProjectList list)
    {
        // The context menu has no reference to the title element, so the TextBlock is found by
        // matching the list's Id.
        var text = FindElement<TextBlock>(this, element =>
            element.Tag is TodoProjectList candidate && candidate.Id == list.Id);
        if (text?.Parent is not Grid grid) return;

        var editor = grid.Children.OfType<TextBox>().FirstOrDefault();
        if (editor == null) return;

        editor.Text = list.Title;
        text.Visibility = Visibility.Collapsed;
        editor.Visibility = Visibility.Visible;
        editor.Focus();
        editor.SelectAll();
    }

    /// <summary>
    /// Depth-first search returning the first T that satisfies predicate, or null.
    /// </summary>
    private static T? FindElement<T>(DependencyObject parent, Func<T, bool> predicate) where T : DependencyObject
    {
        var childCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < childCount; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is T typed && predicate(typed))
                return typed;

            var result = FindElement(child, predicate);
            if (result != null) return result;
        }
        return null;
    }

    private async void ProjectTitleEditor_KeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox editor) return;
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            EndProjectTitleEdit(editor);
            return;
        }
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        await CommitProjectTitleEditAsync(editor);
    }

    /// <summary>
    /// Commits only while the editor is visible. After Enter or Escape, EndProjectTitleEdit has
    /// already collapsed it, so a later focus loss neither commits twice nor overrides an Escape
    /// cancel.
    /// </summary>
    private async void ProjectTitleEditor_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is TextBox editor && editor.Visibility == Visibility.Visible)
            await CommitProjectTitleEditAsync(editor);
    }

    private async Task CommitProjectTitleEditAsync(TextBox editor)
    {
        var list = editor.Tag as TodoProjectList;
        var title = editor.Text;
        // Title and list are read first, then the edit ends before the await. This restores the
        // TextBlock even if the rename fails, and the collapsed editor makes the focus-loss
        // handler skip a second commit.
        EndProjectTitleEdit(editor);
        if (list != null && Model != null)
            await RunAsync(() => Model.RenameProjectListAsync(list, title));
    }

    private static void EndProjectTitleEdit(TextBox editor)
    {
        editor.Visibility = Visibility.Collapsed;
        if (editor.Parent is Grid grid)
        {
            // The first TextBlock in the same Grid is shown again as the title.
            var text = grid.Children.OfType<TextBlock>().FirstOrDefault();
            if (text != null) text.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// All handlers calling this are async void. Catching here shows the message in a box owned by
    /// the window instead of letting the exception leave the handler.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        try { await action(); }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this), ex.Message, "To-Dos", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
