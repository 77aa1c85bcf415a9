/*
 * Code-behind for a WPF goals screen. It shows goals per time horizon (weekly through ten-year) as
 * a matrix with quick entry in each cell, as draggable overview cards with a ladder panel, and as
 * a daily Big 3 panel. Most handlers cast DataContext to WeeklyGoalsViewModel and hand the work to
 * it; when the cast fails they do nothing. Elements created by templates are reached through the
 * visual-tree helpers at the bottom, starting from the Border whose DataContext is a Goal. The
 * three drag fields are shared in order: a press arms a card, a move past 6 px starts the drag,
 * and the next mouse-up is swallowed. Modal windows are shown for editing, goal paths, categories
 * and the birthday, and goals are reloaded after most of them close.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Effects;
using ProductivityTimesheetApp.ViewModels;
using ProductivityTimesheetApp.Models;
using ProductivityTimesheetApp.Services;

namespace ProductivityTimesheetApp.Views;

public partial class WeeklyGoalsView : UserControl
{
    /// <summary>
    /// Key under which the dragged Goal is stored in the DataObject. DragOver and Drop read it back
    /// with GetData, so drag data without this format yields null and is rejected.
    /// </summary>
    private const string GoalDragFormat = "ProductivityTimesheetApp.Goal";
    /// <summary>
    /// Pointer position relative to the pressed card, recorded on press. The move handler measures
    /// the 6-pixel drag threshold from this point.
    /// </summary>
    private Point _goalDragStart;
    /// <summary>
    /// Card armed for dragging by the last press. It is null when the press landed on a checkbox,
    /// button or text box, and it is reset once a drag starts, so one press can start at most one
    /// drag.
    /// </summary>
    private Border? _goalDragSource;
    /// <summary>
    /// Set when a drag starts. It makes the next mouse-up on an overview card be swallowed instead
    /// of opening the goal path window.
    /// </summary>
    private bool _suppressGoalCardClick;

    public WeeklyGoalsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Only the Big 3 panel gets this separate view model; the rest of the control keeps the
    /// WeeklyGoalsViewModel DataContext. Until this is called, the panel inherits the control's
    /// DataContext like any other child.
    /// </summary>
    public void SetDailyFocusViewModel(DailyFocusViewModel viewModel)
    {
        TodayBig3Panel.DataContext = viewModel;
    }

    /// <summary>
    /// Because this is async void, the caller cannot await the load or observe its exceptions.
    /// Nothing happens if the DataContext is not a WeeklyGoalsViewModel.
    /// </summary>
    public async void Reload()
    {
        if (DataContext is WeeklyGoalsViewModel viewModel)
        {
            await viewModel.LoadAsync();
        }
    }

    private async void AddGoal_Click(object sender, RoutedEventArgs e)
    {
        // SelectedValue is cast with "as long?", so no category selection passes null. The inputs
        // are cleared and the editor is collapsed only when AddGoalAsync returns true, so rejected
        // input stays in the boxes for correction.
        if (DataContext is not WeeklyGoalsViewModel viewModel || !await viewModel.AddGoalAsync(NewGoalTitleBox.Text, NewGoalDescriptionBox.Text, NewGoalCategoryBox.SelectedValue as long?)) return;

        NewGoalTitleBox.Clear();
        NewGoalDescriptionBox.Clear();
        AddEditor.Visibility = Visibility.Collapsed;
        ShowAddEditorButton.Visibility = Visibility.Visible;
    }

    private void AddMatrixGoal_Click(object sender, RoutedEventArgs e)
    {
        // The plus button and its TextBox are found relative to the enclosing Border named
        // CellSurface. If the Tag is not a GoalMatrixCell or either lookup fails, nothing changes.
        if (sender is not Button button || button.Tag is not GoalMatrixCell
            || FindParent<Border>(button, border => border.Name == "CellSurface") is not { } cell
            || FindNamedChild<TextBox>(cell, "MatrixQuickEntry") is not { } editor) return;
        button.Visibility = Visibility.Collapsed;
        editor.Visibility = Visibility.Visible;
        editor.Clear();
        editor.Focus();
    }

    /// <summary>
    /// Escape clears and closes the editor. Enter with non-blank text adds a goal to the cell's
    /// horizon and category, using the raw untrimmed text and an empty description. Any other key
    /// passes through to the TextBox.
    /// </summary>
    private async void MatrixQuickEntry_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox { Tag: GoalMatrixCell cell } editor || DataContext is not WeeklyGoalsViewModel viewModel)
            return;
        if (e.Key == Key.Escape) { e.Handled = true; editor.Clear(); CloseQuickEntry(editor); return; }
        if (e.Key is not (Key.Enter or Key.Return)) return;
        e.Handled = true;
        // Enter on blank text is still marked handled, so the TextBox receives no newline, but no
        // goal is added and the editor stays open.
        if (string.IsNullOrWhiteSpace(editor.Text)) return;
        // Keep the editor open for the next item.
        if (await viewModel.AddMatrixGoalAsync(cell.Horizon, cell.CategoryId, editor.Text, string.Empty))
        {
            // After the add, the editor is looked up again by horizon and category instead of
            // reusing the local variable. Running at Loaded priority lets the lookup happen after
            // pending layout work, so it finds whichever TextBox for that cell is in the tree at
            // that point.
            await Dispatcher.InvokeAsync(() => FocusMatrixQuickEntry(cell.Horizon, cell.CategoryId), System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    private void MatrixQuickEntry_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Only an empty capture editor closes and restores its plus control.
        if (sender is TextBox editor && string.IsNullOrWhiteSpace(editor.Text))
        {
            CloseQuickEntry(editor);
        }
    }

    /// <summary>
    /// If no CellSurface ancestor is found, the button lookup gets a null root and returns null.
    /// The editor is then still collapsed, but no plus button is restored.
    /// </summary>
    private static void CloseQuickEntry(TextBox editor)
    {
        var cell = FindParent<Border>(editor, border => border.Name == "CellSurface");
        editor.Visibility = Visibility.Collapsed;
        if (FindNamedChild<Button>(cell, "AddCellGoalButton") is { } addButton)
        {
            addButton.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Searches the whole control depth-first for a MatrixQuickEntry whose GoalMatrixCell tag
    /// matches both horizon and category; the first match wins. If none is found the method returns
    /// without changing anything.
    /// </summary>
    private void FocusMatrixQuickEntry(GoalHorizon horizon, long categoryId)
    {
        var editor = FindNamedChild<TextBox>(this, "MatrixQuickEntry",
            textBox => textBox.Tag is GoalMatrixCell cell && cell.Horizon == horizon && cell.CategoryId == categoryId);
        if (editor is null) return;
        if (FindNamedChild<Button>(FindParent<Border>(editor, border => border.Name == "CellSurface"), "AddCellGoalButton") is { } addButton)
        {
            addButton.Visibility = Visibility.Collapsed;
        }
        editor.Clear();
        editor.Visibility = Visibility.Visible;
        editor.Focus();
        Keyboard.Focus(editor);
    }

    /// <summary>
    /// A single press toggles the details panel, and a second press (ClickCount 2) starts title
    /// editing. A double-click therefore first toggles the details on its first press and then
    /// opens the editor, leaving the details toggled.
    /// </summary>
    private void MatrixGoalTitle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (FindGoalRow(sender as DependencyObject) is not { } row) return;
        // Focusing the row lets its PreviewKeyDown handler receive Alt+Up/Down and F2.
        row.Focus();
        if (e.ClickCount >= 2) { BeginMatrixTitleEdit(row); e.Handled = true; return; }

        ToggleMatrixDetails(row);
        e.Handled = true;
    }

    private void MatrixGoalRow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not Border { DataContext: Goal goal } row) return;
        // With Alt held WPF reports Key.System and the pressed key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Alt+Up moves the goal by -1 and Alt+Down by +1 among the visible goals; the third
        // argument true marks this as the matrix. The returned task is discarded, so the handler
        // returns before the move finishes.
        if ((Keyboard.Modifiers & ModifierKeys.Alt) != 0 && (key == Key.Up || key == Key.Down))
        {
            e.Handled = true;
            if (DataContext is WeeklyGoalsViewModel viewModel) _ = viewModel.MoveVisibleGoalAsync(goal, key == Key.Up ? -1 : 1, true);
            return;
        }
        // F2 is compared with the raw e.Key. With Alt held, F2 arrives as Key.System, so Alt+F2
        // does not start editing.
        if (e.Key != Key.F2) return;
        BeginMatrixTitleEdit(row);
        e.Handled = true;
    }

    // Goal cards may be dragged anywhere except over interactive controls.
    private void GoalCard_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A new press ends any earlier drag, whose mouse-up the drag loop may have consumed.
        _suppressGoalCardClick = false;
        if (sender is not Border { DataContext: Goal }) return;
        if (e.OriginalSource is not DependencyObject source) return;
        // Each check walks up from the element actually hit. A press inside a checkbox, any button
        // or any text box disarms dragging, so those controls keep their normal click and typing
        // behaviour.
        if (FindParent<CheckBox>(source, _ => true) is not null
            || FindParent<System.Windows.Controls.Primitives.ButtonBase>(source, _ => true) is not null
            || FindParent<System.Windows.Controls.Primitives.TextBoxBase>(source, _ => true) is not null)
        {
            _goalDragSource = null;
            return;
        }

        _goalDragSource = sender as Border;
        _goalDragStart = e.GetPosition(sender as IInputElement);
        // Focusing the card lets its Alt+Up/Down handler receive keys.
        _goalDragSource?.Focus();
    }

    private void GoalCard_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        // A drag starts only from the card armed by the latest press, and only while the left
        // button is still down.
        if (sender is not Border card || card != _goalDragSource || card.DataContext is not Goal goal || e.LeftButton != MouseButtonState.Pressed) return;
        var position = e.GetPosition(card);
        // Both axes must move less than 6 px for the move to be ignored. For example, from a start
        // of (10,10), a move to (14,15) gives 4 and 5 and is ignored, while a move to (17,10)
        // gives 7 on X and starts the drag.
        if (Math.Abs(position.X - _goalDragStart.X) < 6 && Math.Abs(position.Y - _goalDragStart.Y) < 6) return;

        // Disarming before the drag begins stops later move events from starting a second drag
        // with the same press.
        _goalDragSource = null;
        _suppressGoalCardClick = true;
        // The original opacity is saved and restored after the drag. Math.Min keeps a card that is
        // already fainter than .78 from being brightened.
        var opacity = card.Opacity;
        card.Opacity = Math.Min(opacity, .78);
        card.Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 3, Opacity = .35, Color = Colors.Black };
        card.RenderTransform = new TranslateTransform(0, -2);
        // DoDragDrop blocks until the drop or the cancel, so the lines after it restore the card's
        // appearance in both cases.
        DragDrop.DoDragDrop(card, new DataObject(GoalDragFormat, goal), DragDropEffects.Move);
        // ClearValue removes the local values, so the effect and transform fall back to styled or
        // default values instead of being set to a fixed one.
        card.ClearValue(EffectProperty);
        card.ClearValue(RenderTransformProperty);
        card.Opacity = opacity;
    }

    private void GoalCard_DragOver(object sender, DragEventArgs e)
    {
        // Dropping is allowed only onto a different goal with the same horizon, period start and
        // end, and completion state. Matrix rows, whose Border is named GoalRow, also require the
        // same category; overview cards do not.
        if (sender is not Border target
            || target.DataContext is not Goal targetGoal
            || e.Data.GetData(GoalDragFormat) is not Goal source
            || ReferenceEquals(source, targetGoal)
            || source.Horizon != targetGoal.Horizon
            || source.PeriodStartDate != targetGoal.PeriodStartDate
            || source.PeriodEndDate != targetGoal.PeriodEndDate
            || source.IsCompleted != targetGoal.IsCompleted
            || (target.Name == "GoalRow" && source.CategoryId != targetGoal.CategoryId))
        {
            e.Effects = DragDropEffects.None;
            ClearGoalDropIndicator(sender as Border);
            e.Handled = true;
            return;
        }

        // The upper half of the target draws the marker on the top edge, and the lower half on the
        // bottom edge. For example, with ActualHeight 40, Y 15 gives top and Y 20 gives bottom,
        // because 20 is not less than 20.
        bool before = e.GetPosition(target).Y < target.ActualHeight / 2;
        // HorizonColor must be a string that ColorConverter accepts, such as a color name or hex
        // value.
        target.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(targetGoal.HorizonColor));
        target.BorderThickness = before ? new Thickness(0, 2, 0, 0) : new Thickness(0, 0, 0, 2);
        e.Effects = DragDropEffects.Move;
        e.Handled = true;
    }

    private void GoalCard_DragLeave(object sender, DragEventArgs e) => ClearGoalDropIndicator(sender as Border);

    private async void GoalCard_Drop(object sender, DragEventArgs e)
    {
        if (sender is not Border target
            || target.DataContext is not Goal targetGoal
            || e.Data.GetData(GoalDragFormat) is not Goal source
            || DataContext is not WeeklyGoalsViewModel viewModel)
            return;

        // This uses the same split as DragOver, expressed as "after" (Y at or below the midpoint),
        // so the result matches the marker the user saw.
        bool after = e.GetPosition(target).Y >= target.ActualHeight / 2;
        ClearGoalDropIndicator(target);
        e.Handled = true;
        // The Border's name decides the kind of reorder: GoalRow means a matrix row, and anything
        // else is treated as an overview card.
        if (target.Name == "GoalRow") await viewModel.ReorderMatrixGoalAsync(source, targetGoal, after);
        else await viewModel.ReorderOverviewGoalAsync(source, targetGoal, after);
    }

    /// <summary>
    /// Clearing the local brush and thickness lets the template's own border show again.
    /// </summary>
    private static void ClearGoalDropIndicator(Border? border)
    {
        if (border is null) return;
        border.ClearValue(Border.BorderBrushProperty);
        border.ClearValue(Border.BorderThicknessProperty);
    }

    /// <summary>
    /// This is the overview counterpart of the matrix Alt+Up/Down handling. It passes false as the
    /// third argument and awaits the move.
    /// </summary>
    private async void OverviewGoalCard_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if ((Keyboard.Modifiers & ModifierKeys.Alt) == 0 || key is not (Key.Up or Key.Down)
            || sender is not Border { DataContext: Goal goal } || DataContext is not WeeklyGoalsViewModel viewModel)
            return;
        e.Handled = true;
        await viewModel.MoveVisibleGoalAsync(goal, key == Key.Up ? -1 : 1, false);
    }

    /// <summary>
    /// The row must contain both named parts, or nothing happens. The editor is filled with the
    /// current title and fully selected, so typing replaces it.
    /// </summary>
    private static void BeginMatrixTitleEdit(Border row)
    {
        if (FindNamedChild<TextBlock>(row, "MatrixGoalTitle") is not { } title
            || FindNamedChild<TextBox>(row, "MatrixGoalTitleEditor") is not { } editor) return;
        editor.Text = (row.DataContext as Goal)?.Title ?? string.Empty;
        title.Visibility = Visibility.Collapsed;
        editor.Visibility = Visibility.Visible;
        editor.Focus();
        editor.SelectAll();
    }

    /// <summary>
    /// Escape discards the edit and Enter commits it; other keys go to the TextBox.
    /// </summary>
    private async void MatrixGoalTitleEditor_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox editor) return;
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            EndMatrixTitleEdit(editor, saved: false);
            return;
        }
        if (e.Key is not (Key.Enter or Key.Return)) return;
        e.Handled = true;
        await CommitMatrixTitleAsync(editor);
    }

    /// <summary>
    /// The visibility check skips the focus loss caused by EndMatrixTitleEdit, which collapses the
    /// editor before moving focus to the row. An Escape or a finished commit is therefore not saved
    /// a second time.
    /// </summary>
    private async void MatrixGoalTitleEditor_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is TextBox { Visibility: Visibility.Visible } editor) await CommitMatrixTitleAsync(editor);
    }

    /// <summary>
    /// The title is trimmed before use. An empty result keeps the editor open and refocuses it. A
    /// result equal to the stored title under ordinal comparison skips the save but still ends the
    /// edit; for example "  Plan " against "Plan" saves nothing. The description and category are
    /// passed through unchanged.
    /// </summary>
    private async Task CommitMatrixTitleAsync(TextBox editor)
    {
        if (DataContext is not WeeklyGoalsViewModel viewModel || editor.DataContext is not Goal goal) return;
        string title = editor.Text.Trim();
        if (title.Length == 0) { editor.Focus(); return; }
        if (!string.Equals(title, goal.Title, StringComparison.Ordinal))
            await viewModel.SaveMatrixGoalAsync(goal, title, goal.Description, goal.CategoryId);
        EndMatrixTitleEdit(editor, saved: true);
    }

    /// <summary>
    /// An unsaved edit puts the stored title back into the editor. Focus then returns to the row so
    /// its keyboard shortcuts work again.
    /// </summary>
    private static void EndMatrixTitleEdit(TextBox editor, bool saved)
    {
        if (FindGoalRow(editor) is not { } row) return;
        if (!saved && row.DataContext is Goal goal) editor.Text = goal.Title;
        editor.Visibility = Visibility.Collapsed;
        if (FindNamedChild<TextBlock>(row, "MatrixGoalTitle") is { } title) title.Visibility = Visibility.Visible;
        row.Focus();
    }

    /// <summary>
    /// Any state other than Visible, including Hidden, becomes Visible.
    /// </summary>
    private static void ToggleMatrixDetails(Border row)
    {
        if (FindNamedChild<Border>(row, "MatrixGoalDetails") is { } details)
        {
            details.Visibility = details.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>
    /// The description is saved when the box loses focus and the trimmed text differs ordinally
    /// from the stored one. A null stored description and an empty box count as different, so an
    /// empty string is saved.
    /// </summary>
    private async void MatrixGoalDetails_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is not TextBox editor || editor.DataContext is not Goal goal || DataContext is not WeeklyGoalsViewModel viewModel) return;
        string description = editor.Text.Trim();
        if (!string.Equals(description, goal.Description, StringComparison.Ordinal))
            await viewModel.SaveMatrixGoalAsync(goal, goal.Title, description, goal.CategoryId);
    }

    /// <summary>
    /// A new menu is built on each click and attached to the button. Its lambdas capture this goal
    /// and button. Opening is deferred to Input priority so it happens after the click has been
    /// processed.
    /// </summary>
    private void MatrixGoalMenu_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: Goal goal } button || DataContext is not WeeklyGoalsViewModel viewModel)
            return;
        var menu = new ContextMenu { Style = (Style)FindResource("DarkContextMenuStyle") };
        Style itemStyle = (Style)FindResource("DarkMenuItemStyle");

        var editTitle = new MenuItem { Header = "Edit title", Style = itemStyle };
        editTitle.Click += (_, _) => { if (FindGoalRow(button) is { } row) BeginMatrixTitleEdit(row); };
        var editDetails = new MenuItem { Header = "Edit details", Style = itemStyle };
        editDetails.Click += (_, _) => { if (FindGoalRow(button) is { } row) ToggleMatrixDetails(row); };
        var openPath = new MenuItem { Header = "Open goal path", Style = itemStyle };
        // The path window opens only for a goal that has an Id.
        openPath.Click += async (_, _) => { if (goal.Id is { } goalId) await ShowGoalPathAndRefreshAsync(viewModel, goalId); };
        // The header reflects the completion state when the menu was built, but the click reads
        // IsCompleted again and sets the opposite.
        var complete = new MenuItem { Header = goal.IsCompleted ? "Reopen" : "Complete", Style = itemStyle };
        complete.Click += async (_, _) => await viewModel.SetMatrixCompletionAsync(goal, !goal.IsCompleted);
        var delete = new MenuItem { Header = "Delete", Style = itemStyle };
        delete.Click += async (_, _) =>
        {
            // The same confirmation text as ConfirmAndDeleteGoalAsync is built here, but deletion
            // goes through DeleteMatrixGoalAsync. For example, 1 child reads "1 direct subgoal"
            // and 3 children read "3 direct subgoals".
            int childCount = await viewModel.GetDirectChildCountAsync(goal);
            string message = childCount == 0
                ? "This goal will be permanently deleted."
                : $"This goal will be permanently deleted. {childCount} direct subgoal{(childCount == 1 ? string.Empty : "s")} will remain and become unlinked.";
            if (ConfirmDialogWindow.Show(Window.GetWindow(this), "Delete goal?", message, "Delete", "Cancel"))
            {
                await viewModel.DeleteMatrixGoalAsync(goal);
            }
        };
        menu.Items.Add(editTitle);
        menu.Items.Add(editDetails);
        menu.Items.Add(openPath);
        menu.Items.Add(complete);
        menu.Items.Add(new Separator { Style = (Style)FindResource("DarkMenuSeparatorStyle") });
        menu.Items.Add(delete);
        button.ContextMenu = menu;
        menu.PlacementTarget = button;
        Dispatcher.BeginInvoke(new Action(() => menu.IsOpen = true), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// IsChecked == true turns the indeterminate state (null) into false.
    /// </summary>
    private async void MatrixGoalCompletion_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not WeeklyGoalsViewModel viewModel) return;
        if (sender is CheckBox { DataContext: Goal goal } checkBox)
            await viewModel.SetMatrixCompletionAsync(goal, checkBox.IsChecked == true);
    }

    private async void MoveMatrixGoalUp_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not WeeklyGoalsViewModel viewModel) return;
        if (sender is Button { DataContext: Goal goal }) await viewModel.MoveMatrixGoalAsync(goal, -1);
    }

    private async void MoveMatrixGoalDown_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not WeeklyGoalsViewModel viewModel) return;
        if (sender is Button { DataContext: Goal goal }) await viewModel.MoveMatrixGoalAsync(goal, 1);
    }

    /// <summary>
    /// Each horizon has three navigation buttons: -1 and +1 move relative to the matrix period
    /// shown, and current: true with offset 0 goes to the present period. All of them go through
    /// ChangeMatrixPeriodAsync.
    /// </summary>
    private async void PreviousYear_Click(object sender, RoutedEventArgs e) => await ChangeMatrixPeriodAsync(GoalHorizon.Yearly, -1);

    private async void CurrentYear_Click(object sender, RoutedEventArgs e) => await ChangeMatrixPeriodAsync(GoalHorizon.Yearly, 0, current: true);

    private async void NextYear_Click(object sender, RoutedEventArgs e) => await ChangeMatrixPeriodAsync(GoalHorizon.Yearly, 1);

    private async void PreviousMonth_Click(object sender, RoutedEventArgs e) => await ChangeMatrixPeriodAsync(GoalHorizon.Monthly, -1);

    private async void CurrentMonth_Click(object sender, RoutedEventArgs e) => await ChangeMatrixPeriodAsync(GoalHorizon.Monthly, 0, current: true);

    private async void NextMonth_Click(object sender, RoutedEventArgs e) => await ChangeMatrixPeriodAsync(GoalHorizon.Monthly, 1);

    private async void PreviousWeekMatrix_Click(object sender, RoutedEventArgs e) => await ChangeMatrixPeriodAsync(GoalHorizon.Weekly, -1);

    private async void CurrentWeekMatrix_Click(object sender, RoutedEventArgs e) => await ChangeMatrixPeriodAsync(GoalHorizon.Weekly, 0, current: true);

    private async void NextWeekMatrix_Click(object sender, RoutedEventArgs e) => await ChangeMatrixPeriodAsync(GoalHorizon.Weekly, 1);

    private async void PreviousQuarter_Click(object sender, RoutedEventArgs e) => await ChangeMatrixPeriodAsync(GoalHorizon.Quarterly, -1);

    private async void CurrentQuarter_Click(object sender, RoutedEventArgs e) => await ChangeMatrixPeriodAsync(GoalHorizon.Quarterly, 0, current: true);

    private async void NextQuarter_Click(object sender, RoutedEventArgs e) => await ChangeMatrixPeriodAsync(GoalHorizon.Quarterly, 1);

    private async void PreviousThreeYear_Click(object sender, RoutedEventArgs e) => await ChangeMatrixPeriodAsync(GoalHorizon.ThreeYear, -1);

    private async void CurrentThreeYear_Click(object sender, RoutedEventArgs e) => await ChangeMatrixPeriodAsync(GoalHorizon.ThreeYear, 0, current: true);

    private async void NextThreeYear_Click(object sender, RoutedEventArgs e) => await ChangeMatrixPeriodAsync(GoalHorizon.ThreeYear, 1);

    private async void PreviousFiveYear_Click(object sender, RoutedEventArgs e) => await ChangeMatrixPeriodAsync(GoalHorizon.FiveYear, -1);

    private async void CurrentFiveYear_Click(object sender, RoutedEventArgs e) => await ChangeMatrixPeriodAsync(GoalHorizon.FiveYear, 0, current: true);

    private async void NextFiveYear_Click(object sender, RoutedEventArgs e) => await ChangeMatrixPeriodAsync(GoalHorizon.FiveYear, 1);

    private async void PreviousTenYear_Click(object sender, RoutedEventArgs e) => await ChangeMatrixPeriodAsync(GoalHorizon.TenYear, -1);

    private async void CurrentTenYear_Click(object sender, RoutedEventArgs e) => await ChangeMatrixPeriodAsync(GoalHorizon.TenYear, 0, current: true);

    private async void NextTenYear_Click(object sender, RoutedEventArgs e) => await ChangeMatrixPeriodAsync(GoalHorizon.TenYear, 1);

    /// <summary>
    /// Horizons mode is chosen here.
    /// </summary>
    private void HorizonsView_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is WeeklyGoalsViewModel viewModel) viewModel.SwitchOverview(GoalsOverviewMode.Horizons);
    }

    /// <summary>
    /// This button selects Execution mode, the same mode ExecutionView_Click selects.
    /// </summary>
    private void MatrixView_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is WeeklyGoalsViewModel viewModel) viewModel.SwitchOverview(GoalsOverviewMode.Execution);
    }

    /// <summary>
    /// A tab whose Tag is a GoalHorizon selects that horizon; any other Tag passes null.
    /// </summary>
    private async void OverviewHorizonTab_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not WeeklyGoalsViewModel viewModel || sender is not Button button) return;
        GoalHorizon? horizon = button.Tag is GoalHorizon tagged ? tagged : null;
        await viewModel.SelectOverviewHorizonAsync(horizon);
        // After the overview selection, the main selected horizon is switched too when it differs,
        // keeping both in step.
        if (horizon is { } selectedHorizon && selectedHorizon != viewModel.SelectedHorizon)
        {
            await viewModel.SwitchHorizonAsync(selectedHorizon);
        }
    }

    /// <summary>
    /// Unlike the other completion handlers, this one writes to the goal directly and saves through
    /// the repository instead of going through a view model method.
    /// </summary>
    private async void OverviewGoalCompletion_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not WeeklyGoalsViewModel viewModel || sender is not CheckBox { DataContext: Goal goal } checkBox) return;

        // Persist and refresh so every horizon reflects the same state.
        goal.IsCompleted = checkBox.IsChecked == true;
        // An existing completion time is kept, a newly completed goal is stamped with the current
        // UTC time, and reopening clears it.
        goal.CompletedAtUtc = goal.IsCompleted ? goal.CompletedAtUtc ?? DateTime.UtcNow : null;
        await viewModel.Repository.SaveAsync(goal);
        await viewModel.ReloadGoalsAsync();
    }

    /// <summary>
    /// Ladder buttons carry the goal id in their Tag as a long.
    /// </summary>
    private async void OpenLadderGoal_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is WeeklyGoalsViewModel viewModel && sender is Button { Tag: long goalId })
        {
            await ShowGoalPathAndRefreshAsync(viewModel, goalId);
        }
    }

    /// <summary>
    /// Linking opens the same editor dialog as editing.
    /// </summary>
    private void LinkGoal_Click(object sender, RoutedEventArgs e) => EditGoal_Click(sender, e);

    private async void OverviewGoalCard_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Only the first mouse-up after a drag is swallowed; the flag is reset here and at the
        // next press, since the drag loop may consume that mouse-up.
        if (_suppressGoalCardClick)
        {
            _suppressGoalCardClick = false;
            e.Handled = true;
            return;
        }

        // Mouse-ups inside a button on the card are left to that button.
        if (FindParent<System.Windows.Controls.Primitives.ButtonBase>(e.OriginalSource as DependencyObject, _ => true) is not null) return;

        // Only a goal with an Id opens its path; the event is marked handled after the window
        // closes and goals reload.
        if (DataContext is WeeklyGoalsViewModel viewModel && sender is Border { DataContext: Goal { Id: { } goalId } })
        {
            await ShowGoalPathAndRefreshAsync(viewModel, goalId);
            e.Handled = true;
        }
    }

    private void GoalContextEdit_Click(object sender, RoutedEventArgs e) => EditGoal_Click(sender, e);

    private void GoalContextLink_Click(object sender, RoutedEventArgs e) => EditGoal_Click(sender, e);

    private async void GoalContextDelete_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is WeeklyGoalsViewModel viewModel && sender is FrameworkElement { DataContext: Goal goal })
        {
            await ConfirmAndDeleteGoalAsync(viewModel, goal);
        }
    }

    private void ExecutionView_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is WeeklyGoalsViewModel viewModel) viewModel.SwitchOverview(GoalsOverviewMode.Execution);
    }

    private void TodayView_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is WeeklyGoalsViewModel viewModel) viewModel.SwitchOverview(GoalsOverviewMode.Today);
    }

    private void DirectionView_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is WeeklyGoalsViewModel viewModel) viewModel.SwitchOverview(GoalsOverviewMode.Direction);
    }

    /// <summary>
    /// Clears the bound Big 3 item's text in place; the button's DataContext is that item.
    /// </summary>
    private void ClearTodayBig3Item_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: DailyFocusBig3Item item })
        {
            item.Text = string.Empty;
        }
    }

    /// <summary>
    /// This is the shared path for all matrix period buttons.
    /// </summary>
    private async Task ChangeMatrixPeriodAsync(GoalHorizon horizon, int offset, bool current = false)
    {
        if (DataContext is WeeklyGoalsViewModel viewModel) await viewModel.ChangeMatrixPeriodAsync(horizon, offset, current);
    }

    private void ToggleMatrixCategories_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is WeeklyGoalsViewModel viewModel) viewModel.ToggleMatrixCategories();
    }

    /// <summary>
    /// Weekly and any other value fall back to the week label.
    /// </summary>
    private static string GetMatrixPeriodLabel(WeeklyGoalsViewModel viewModel, GoalHorizon horizon) =>
        horizon switch
        {
            GoalHorizon.Yearly => viewModel.MatrixYearLabel,
            GoalHorizon.Monthly => viewModel.MatrixMonthLabel,
            GoalHorizon.Quarterly => viewModel.MatrixQuarterLabel,
            GoalHorizon.ThreeYear => viewModel.MatrixThreeYearLabel,
            GoalHorizon.FiveYear => viewModel.MatrixFiveYearLabel,
            GoalHorizon.TenYear => viewModel.MatrixTenYearLabel,
            _ => viewModel.MatrixWeekLabel
        };
    /// <summary>
    /// Opens a modal editor for a new goal, prefilled with the selected horizon, period range,
    /// active categories and all ordered horizons.
    /// </summary>
    private async void ShowAddEditor_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not WeeklyGoalsViewModel viewModel)
        {
            return;
        }

        var goals = await viewModel.GetAllGoalsAsync();
        var editor = new GoalEditorWindow(
            viewModel.SelectedHorizon,
            viewModel.PeriodRangeText,
            viewModel.ActiveCategories.ToList(),
            viewModel.OtherCategoryId,
            goals: goals,
            horizons: GoalHierarchyService.OrderedHorizons,
            suggestedPeriodStart: viewModel.SelectedPeriodStart,
            suggestedPeriodEnd: viewModel.SelectedPeriodEnd)
        {
            Owner = Window.GetWindow(this)
        };

        // For a new goal, only a confirmed Save does anything; any other action is ignored.
        if (editor.ShowDialog() == true && editor.Action == GoalEditorAction.Save)
        {
            // AddGoalAsync receives no horizon, so the view model is first switched to the horizon
            // chosen in the dialog when it differs.
            if (editor.SelectedHorizon != viewModel.SelectedHorizon)
            {
                await viewModel.SwitchHorizonAsync(editor.SelectedHorizon);
            }

            await viewModel.AddGoalAsync(editor.GoalTitle, editor.GoalDescription, editor.CategoryId, editor.ParentGoalId, editor.IsCompleted);
            await viewModel.ReloadGoalsAsync();
        }
    }

    /// <summary>
    /// Clears the inline add fields and brings back the button that shows the add editor.
    /// </summary>
    private void CancelAdd_Click(object sender, RoutedEventArgs e)
    {
        NewGoalTitleBox.Clear();
        NewGoalDescriptionBox.Clear();
        AddEditor.Visibility = Visibility.Collapsed;
        ShowAddEditorButton.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Edits an existing goal in a modal dialog limited to the goal's own horizon and period.
    /// </summary>
    private async void EditGoal_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not WeeklyGoalsViewModel viewModel || sender is not FrameworkElement { DataContext: Goal goal }) return;

        var goals = await viewModel.GetAllGoalsAsync();
        // The category list comes from GetSelectableCategories, given the goal's current category
        // id.
        var editor = new GoalEditorWindow(
            goal.Horizon,
            goal.PeriodDisplayText,
            viewModel.GetSelectableCategories(goal.CategoryId),
            goal.CategoryId,
            goal,
            goals,
            horizons: new[] { goal.Horizon },
            suggestedPeriodStart: goal.PeriodStartDate,
            suggestedPeriodEnd: goal.PeriodEndDate)
        {
            Owner = Window.GetWindow(this)
        };

        if (editor.ShowDialog() != true) return;
        if (editor.Action == GoalEditorAction.Delete)
        {
            // Deletion goes through the same confirmation as the other delete actions.
            await ConfirmAndDeleteGoalAsync(viewModel, goal);
            return;
        }

        goal.Title = editor.GoalTitle;
        goal.Description = editor.GoalDescription;
        goal.CategoryId = editor.CategoryId;
        goal.ParentGoalId = editor.ParentGoalId;
        goal.IsCompleted = editor.IsCompleted;
        // This uses the same completion timestamp rule as the overview checkbox: keep, stamp now,
        // or clear.
        goal.CompletedAtUtc = editor.IsCompleted ? goal.CompletedAtUtc ?? DateTime.UtcNow : null;
        await viewModel.SaveGoalAsync(goal);
        await viewModel.ReloadGoalsAsync();
    }

    private void CancelEdit_Click(object sender, RoutedEventArgs e)
    {
        SetGoalEditState(sender as DependencyObject, isEditing: false);
    }

    /// <summary>
    /// Inline edit save. The category box must hold a long SelectedValue, or the method returns
    /// without changing the goal.
    /// </summary>
    private async void SaveGoal_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not WeeklyGoalsViewModel viewModel || sender is not Button { DataContext: Goal goal and not null } button)
            return;

        var row = FindGoalRow(button);
        var titleBox = FindNamedChild<TextBox>(row, "EditTitleBox");
        var descriptionBox = FindNamedChild<TextBox>(row, "EditDescriptionBox");
        var categoryBox = FindNamedChild<ComboBox>(row, "EditCategoryBox");
        if (titleBox is null || descriptionBox is null || categoryBox?.SelectedValue is not long categoryId) return;

        // The previous values are kept so that when SaveGoalAsync returns false the goal object is
        // put back as it was, while the edit panels stay open.
        string oldTitle = goal.Title;
        string? oldDescription = goal.Description;
        long oldCategoryId = goal.CategoryId;
        goal.Title = titleBox.Text;
        goal.Description = descriptionBox.Text;
        goal.CategoryId = categoryId;

        if (await viewModel.SaveGoalAsync(goal))
        {
            SetGoalEditState(button, false);
        }
        else
        {
            goal.Title = oldTitle;
            goal.Description = oldDescription;
            goal.CategoryId = oldCategoryId;
        }
    }

    /// <summary>
    /// The category manager window gets the view model itself and is shown modally.
    /// </summary>
    private void ManageCategories_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not WeeklyGoalsViewModel viewModel) return;

        var window = new GoalCategoryManagerWindow(viewModel)
        {
            Owner = Window.GetWindow(this)
        };
        window.ShowDialog();
    }

    /// <summary>
    /// List-view completion goes through SetCompletionAsync; an indeterminate state counts as
    /// false.
    /// </summary>
    private async void GoalCompletion_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not WeeklyGoalsViewModel viewModel || sender is not CheckBox { DataContext: Goal goal } checkBox) return;
        await viewModel.SetCompletionAsync(goal, checkBox.IsChecked == true);
    }

    private async void DeleteGoal_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not WeeklyGoalsViewModel viewModel || sender is not Button { DataContext: Goal goal }) return;
        await ConfirmAndDeleteGoalAsync(viewModel, goal);
    }

    /// <summary>
    /// Only direct children are counted. The message says they remain and become unlinked, and
    /// cancelling the dialog deletes nothing.
    /// </summary>
    private async Task ConfirmAndDeleteGoalAsync(WeeklyGoalsViewModel viewModel, Goal goal)
    {
        int childCount = await viewModel.GetDirectChildCountAsync(goal);
        string message = childCount == 0
            ? "This goal will be permanently deleted."
            : $"This goal will be permanently deleted. {childCount} direct subgoal{(childCount == 1 ? string.Empty : "s")} will remain and become unlinked.";
        if (!ConfirmDialogWindow.Show(
            Window.GetWindow(this),
            "Delete goal?",
            message,
            "Delete",
            "Cancel")) return;

        await viewModel.DeleteGoalAsync(goal);
    }

    private async void OpenGoalPath_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is WeeklyGoalsViewModel viewModel && sender is Button { DataContext: Goal { Id: { } goalId } })
        {
            await ShowGoalPathAndRefreshAsync(viewModel, goalId);
        }
    }

    private async void OpenParentPath_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is WeeklyGoalsViewModel viewModel && sender is Button { Tag: long parentId })
        {
            await ShowGoalPathAndRefreshAsync(viewModel, parentId);
        }
    }

    /// <summary>
    /// ShowDialog blocks until the path window closes. Goals are then reloaded so changes made in
    /// that window appear.
    /// </summary>
    private async Task ShowGoalPathAndRefreshAsync(WeeklyGoalsViewModel viewModel, long goalId)
    {
        var window = new GoalPathWindow(viewModel.Repository, goalId)
        {
            Owner = Window.GetWindow(this)
        };
        window.ShowDialog();
        await viewModel.ReloadGoalsAsync();
    }

    /// <summary>
    /// Moves the goal by -1 or +1 through MoveGoalAsync, the non-matrix ordering.
    /// </summary>
    private async void MoveUp_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not WeeklyGoalsViewModel viewModel) return;
        if (sender is Button { DataContext: Goal goal }) await viewModel.MoveGoalAsync(goal, -1);
    }

    private async void MoveDown_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not WeeklyGoalsViewModel viewModel) return;
        if (sender is Button { DataContext: Goal goal }) await viewModel.MoveGoalAsync(goal, 1);
    }

    /// <summary>
    /// Week navigation delegates to the view model's previous, current and next week methods.
    /// </summary>
    private async void PreviousWeek_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is WeeklyGoalsViewModel viewModel) await viewModel.PreviousWeekAsync();
    }

    private async void WeeklyHorizon_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is WeeklyGoalsViewModel viewModel) await viewModel.SwitchHorizonAsync(GoalHorizon.Weekly);
    }

    private async void MonthlyHorizon_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is WeeklyGoalsViewModel viewModel) await viewModel.SwitchHorizonAsync(GoalHorizon.Monthly);
    }

    /// <summary>
    /// These horizon buttons go through the SwitchHorizonAsync helper; the Weekly, Monthly and
    /// Yearly buttons call the view model directly with the same effect.
    /// </summary>
    private async void QuarterlyHorizon_Click(object sender, RoutedEventArgs e) => await SwitchHorizonAsync(GoalHorizon.Quarterly);

    private async void ThreeYearHorizon_Click(object sender, RoutedEventArgs e) => await SwitchHorizonAsync(GoalHorizon.ThreeYear);

    private async void FiveYearHorizon_Click(object sender, RoutedEventArgs e) => await SwitchHorizonAsync(GoalHorizon.FiveYear);

    private async void TenYearHorizon_Click(object sender, RoutedEventArgs e) => await SwitchHorizonAsync(GoalHorizon.TenYear);

    private async Task SwitchHorizonAsync(GoalHorizon horizon)
    {
        if (DataContext is WeeklyGoalsViewModel viewModel) await viewModel.SwitchHorizonAsync(horizon);
    }

    private async void YearlyHorizon_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is WeeklyGoalsViewModel viewModel) await viewModel.SwitchHorizonAsync(GoalHorizon.Yearly);
    }

    private async void CalendarYearMode_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is WeeklyGoalsViewModel viewModel) await viewModel.SwitchYearlyModeAsync(YearlyPeriodMode.CalendarYear);
    }

    /// <summary>
    /// Age-year mode needs a birthday. If none is stored the user is asked first, and a cancelled
    /// dialog or failed save leaves the mode unchanged.
    /// </summary>
    private async void AgeYearMode_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not WeeklyGoalsViewModel viewModel) return;
        if (viewModel.Birthday is null && !await PromptForBirthdayAsync(viewModel)) return;
        await viewModel.SwitchYearlyModeAsync(YearlyPeriodMode.AgeYear);
    }

    private async void EditBirthday_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is WeeklyGoalsViewModel viewModel) await PromptForBirthdayAsync(viewModel);
    }

    /// <summary>
    /// Returns true only when the dialog is confirmed with a birthday and the save succeeds. The
    /// dialog starts from the current birthday, which may be null.
    /// </summary>
    private async Task<bool> PromptForBirthdayAsync(WeeklyGoalsViewModel viewModel)
    {
        var window = new GoalBirthdayWindow(viewModel.Birthday) { Owner = Window.GetWindow(this) };
        if (window.ShowDialog() != true || window.Birthday is not { } birthday) return false;
        try
        {
            await viewModel.SaveBirthdayAsync(birthday);
            return true;
        }
        catch (Exception exception)
        {
            // Surface save failures rather than silently continuing.
            MessageBox.Show(Window.GetWindow(this), $"The birthday could not be saved.\n\n{exception.Message}", "Birthday",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    private async void CurrentWeek_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is WeeklyGoalsViewModel viewModel) await viewModel.CurrentWeekAsync();
    }

    private async void NextWeek_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is WeeklyGoalsViewModel viewModel) await viewModel.NextWeekAsync();
    }

    /// <summary>
    /// There are three independent breakpoints: 1080 for navigation, 900 for the progress card and
    /// 1100 for the ladder panel. For example, width 1000 compacts navigation and the overview but
    /// keeps two columns, and width 850 applies all three.
    /// </summary>
    private void WeeklyGoalsView_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Below 1080 px the navigation moves under the title in row 1, spans both columns, aligns
        // left and gets a 16 px top margin. At 1080 px and above it sits in column 1, aligned
        // right.
        bool compactNavigation = e.NewSize.Width < 1080;
        Grid.SetRow(WeekNavigationPanel, compactNavigation ? 1 : 0);
        Grid.SetColumn(WeekNavigationPanel, compactNavigation ? 0 : 1);
        Grid.SetColumnSpan(WeekNavigationPanel, compactNavigation ? 2 : 1);
        CompactHeaderRow.Height = compactNavigation ? GridLength.Auto : new GridLength(0);
        WeekNavigationPanel.Margin = compactNavigation ? new Thickness(0, 16, 0, 0) : new Thickness(0);
        WeekNavigationPanel.HorizontalAlignment = compactNavigation ? HorizontalAlignment.Left : HorizontalAlignment.Right;

        // Below 900 px the 2:1 goals/progress layout collapses to one column with progress below.
        bool narrow = e.NewSize.Width < 900;
        Grid.SetColumn(ProgressCard, narrow ? 0 : 2);
        Grid.SetRow(ProgressCard, narrow ? 2 : 0);
        Grid.SetColumnSpan(ProgressCard, narrow ? 3 : 1);
        GoalsColumn.Width = narrow ? new GridLength(1, GridUnitType.Star) : new GridLength(2, GridUnitType.Star);
        ContentGapColumn.Width = narrow ? new GridLength(0) : new GridLength(16);
        ProgressColumn.Width = narrow ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        ResponsiveGapRow.Height = narrow ? new GridLength(16) : new GridLength(0);
        ResponsiveProgressRow.Height = narrow ? GridLength.Auto : new GridLength(0);

        // In the overview, the ladder panel stacks below the main content under 1,100 px.
        bool compactOverview = e.NewSize.Width < 1100;
        Grid.SetColumn(GoalLadderPanel, compactOverview ? 0 : 2);
        Grid.SetRow(GoalLadderPanel, compactOverview ? 1 : 0);
        Grid.SetColumnSpan(GoalLadderPanel, compactOverview ? 3 : 1);
        GoalLadderPanel.Margin = compactOverview ? new Thickness(0, 16, 0, 0) : new Thickness(0);
        // The overview's second row gets star height only in compact mode, giving the stacked
        // ladder panel its space; otherwise it has zero height.
        OverviewMainGrid.RowDefinitions[1].Height = compactOverview ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
    }

    /// <summary>
    /// Switches a goal row between display and edit parts by name. Missing parts are skipped, and
    /// the title box gets focus when editing starts.
    /// </summary>
    private static void SetGoalEditState(DependencyObject? source, bool isEditing)
    {
        var row = FindGoalRow(source);
        if (row is null) return;

        SetVisibility(row, "DisplayPanel", !isEditing);
        SetVisibility(row, "EditPanel", isEditing);
        SetVisibility(row, "EditButton", !isEditing);
        SetVisibility(row, "SaveButton", isEditing);
        SetVisibility(row, "CancelEditButton", isEditing);
        if (isEditing) FindNamedChild<TextBox>(row, "EditTitleBox")?.Focus();
    }

    private static void SetVisibility(DependencyObject root, string name, bool visible)
    {
        if (FindNamedChild<FrameworkElement>(root, name) is { } element)
        {
            element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Walks up from source itself. The nearest Border whose DataContext is a Goal wins, and since
    /// DataContext is inherited this is the innermost such Border, which must contain the named
    /// parts the callers look for.
    /// </summary>
    private static Border? FindGoalRow(DependencyObject? source)
    {
        for (var current = source; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is Border border && border.DataContext is Goal) return border;
        }
        return null;
    }

    /// <summary>
    /// The source itself is tested first, then each visual ancestor; the first one of type T that
    /// passes the predicate is returned.
    /// </summary>
    private static T? FindParent<T>(DependencyObject? source, Func<T, bool> predicate) where T : DependencyObject
    {
        for (var current = source; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is T match && predicate(match)) return match;
        }
        return null;
    }

    private static T? FindNamedChild<T>(DependencyObject? root, string name) where T : FrameworkElement =>
        FindNamedChild<T>(root, name, _ => true);

    /// <summary>
    /// Depth-first pre-order search of the visual tree: each child is tested before its
    /// descendants, and an earlier child's whole subtree before later siblings. A null root returns
    /// null, and content not yet in the visual tree is not found.
    /// </summary>
    private static T? FindNamedChild<T>(DependencyObject? root, string name, Func<T, bool> predicate) where T : FrameworkElement
    {
        if (root is null) return null;
        for (int index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            if (child is T match && match.Name == name && predicate(match)) return match;
            if (FindNamedChild<T>(child, name, predicate) is { } descendant) return descendant;
        }
        return null;
    }
}
