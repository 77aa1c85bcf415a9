using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ProductivityTimesheetApp.Models;
using ProductivityTimesheetApp.ViewModels;

namespace ProductivityTimesheetApp.Views;

public partial class TodoItemControl : UserControl
{
    /// <summary>
    /// Model is a dependency property so XAML can bind the shared view model, while the item itself
    /// comes from DataContext.
    /// </summary>
    public static readonly DependencyProperty ModelProperty =
        DependencyProperty.Register(nameof(Model), typeof(TodoViewModel), typeof(TodoItemControl));

    /// <summary>
    /// Position of the last mouse-down relative to this control; it is only read while a drag is
    /// armed.
    /// </summary>
    Point _dragStart;
    /// <summary>
    /// Set on mouse-down and cleared when a drag starts, a title edit begins, the menu opens or a
    /// button is clicked, so a later mouse move cannot start a drag.
    /// </summary>
    bool _dragArmed;
    /// <summary>
    /// True while the TextBox replaces the title; it blocks drag arming and a second F2, and it
    /// makes focus-loss handling ignore the focus change made by EndTitleEdit.
    /// </summary>
    bool _isEditingTitle;
    /// <summary>
    /// Set by Escape so the edit is discarded instead of committed.
    /// </summary>
    bool _cancelTitleEdit;

    public TodoItemControl() => InitializeComponent();

    public TodoViewModel Model
    {
        get => (TodoViewModel)GetValue(ModelProperty);
        set => SetValue(ModelProperty, value);
    }

    TodoItem? Item => DataContext as TodoItem;

    async void Completed_Click(object sender, RoutedEventArgs e)
    {
        if (Item == null || Model == null || sender is not CheckBox box)
            return;

        // A null (indeterminate) check state counts as not completed.
        await RunAsync(() => Model.SetCompletedAsync(Item, box.IsChecked == true));
    }

    void Item_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // A double click only starts editing if it lands on TitleText, found by walking up the
        // visual parents from the element that was hit.
        if (e.ClickCount == 2 && e.OriginalSource is DependencyObject titleSource && FindParent<TextBlock>(titleSource) == TitleText)
        {
            BeginTitleEdit();
            e.Handled = true;
            return;
        }

        // Focusing the border lets F2 reach this control, but a click inside a text box keeps
        // focus in that text box.
        if (e.OriginalSource is DependencyObject source && FindParent<TextBoxBase>(source) == null)
            ItemBorder.Focus();

        // A drag is armed only outside title editing and only if the press did not land on a check
        // box, button, text box or combo box, so those controls keep their normal clicks.
        _dragArmed = !_isEditingTitle
            && (e.OriginalSource is not DependencyObject armSource
                || (FindParent<CheckBox>(armSource) == null
                    && FindParent<ButtonBase>(armSource) == null
                    && FindParent<TextBoxBase>(armSource) == null
                    && FindParent<ComboBox>(armSource) == null));
        _dragStart = e.GetPosition(this);

    }

    void Item_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_dragArmed || Item == null || e.LeftButton != MouseButtonState.Pressed)
            return;

        var position = e.GetPosition(this);
        // The drag waits until either axis reaches the system minimum; with a threshold of 4, a
        // move of 3 across and 2 down is ignored, while 5 across starts the drag.
        if (Math.Abs(position.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(position.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;

        // The drag is disarmed first because DoDragDrop blocks until the drop ends, so moves that
        // follow cannot start a second drag.
        _dragArmed = false;
        DragDrop.DoDragDrop(this, new DataObject(TodoViewModel.DragFormat, Item), DragDropEffects.Copy | DragDropEffects.Move);
    }

    void Item_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.F2 || _isEditingTitle)
            return;

        BeginTitleEdit();
        e.Handled = true;
    }

    void BeginTitleEdit()
    {
        if (Item == null)
            return;

        _dragArmed = false;
        _isEditingTitle = true;
        _cancelTitleEdit = false;
        // The editor is refilled from the current title each time, which discards any earlier
        // unsaved text.
        TitleEditor.Text = Item.Title;
        TitleText.Visibility = Visibility.Collapsed;
        TitleEditor.Visibility = Visibility.Visible;
        TitleEditor.Focus();
        TitleEditor.SelectAll();
    }

    async void TitleEditor_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // EndTitleEdit clears _isEditingTitle, so the focus loss it causes returns early and
            // does not commit the text.
            _cancelTitleEdit = true;
            EndTitleEdit();
            e.Handled = true;
            return;
        }

        if (e.Key != Key.Enter)
            return;

        e.Handled = true;
        await CommitTitleEditAsync();
    }

    async void TitleEditor_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Focus loss after EndTitleEdit, from either a commit or a cancel, stops here.
        if (!_isEditingTitle)
            return;

        if (_cancelTitleEdit)
        {
            EndTitleEdit();
            return;
        }

        await CommitTitleEditAsync();
    }

    async System.Threading.Tasks.Task CommitTitleEditAsync()
    {
        if (!_isEditingTitle || Item == null || Model == null)
            return;

        // Surrounding spaces are trimmed, so "  Buy milk " is saved as "Buy milk"; an empty or
        // blank title restores the old text and keeps the editor open.
        var title = TitleEditor.Text.Trim();
        if (title.Length == 0)
        {
            TitleEditor.Text = Item.Title;
            TitleEditor.Focus();
            return;
        }

        // The editor is closed before the rename is awaited, so the focus loss this causes finds
        // no edit in progress.
        EndTitleEdit();
        await RunAsync(() => Model.RenameAsync(Item, title));
    }

    void EndTitleEdit()
    {
        _isEditingTitle = false;
        TitleEditor.Visibility = Visibility.Collapsed;
        TitleText.Visibility = Visibility.Visible;
        ItemBorder.Focus();
    }

    void Item_DragOver(object sender, DragEventArgs e)
    {
        // Data that is not a to-do, or an item dragged over itself, gets no drop effect and no
        // indicator.
        if (!e.Data.GetDataPresent(TodoViewModel.DragFormat)
            || e.Data.GetData(TodoViewModel.DragFormat) is not TodoItem source
            || Item == null
            || ReferenceEquals(source, Item))
        {
            e.Effects = DragDropEffects.None;
            ClearDropIndicator();
            e.Handled = true;
            return;
        }

        e.Effects = DragDropEffects.Move;
        // The lower half means insert after; with a height of 40, Y 25 inserts after and Y 10
        // inserts before.
        var insertAfter = e.GetPosition(ItemBorder).Y >= ItemBorder.ActualHeight / 2;
        SetDropIndicator(insertAfter);
        e.Handled = true;
    }

    void Item_DragLeave(object sender, DragEventArgs e)
    {
        ClearDropIndicator();
    }

    async void Item_Drop(object sender, DragEventArgs e)
    {
        // The same half-height rule is applied to the drop point, before the indicator is cleared
        // and the checks run.
        var insertAfter = e.GetPosition(ItemBorder).Y >= ItemBorder.ActualHeight / 2;
        ClearDropIndicator();
        e.Handled = true;

        if (Model == null || Item == null
            || e.Data.GetData(TodoViewModel.DragFormat) is not TodoItem source)
            return;

        if (ReferenceEquals(source, Item))
            return;

        // The dragged item takes the target's date and list, placed next to the target's Id.
        await RunAsync(() => Model.MoveAsync(source, Item.AssignedDate, Item.ListKey, Item.Id, insertAfter));
    }

    /// <summary>
    /// A 2px lighter line on the top or bottom edge shows which side the item will be inserted on.
    /// </summary>
    void SetDropIndicator(bool insertAfter)
    {
        ItemBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(191, 197, 204));
        ItemBorder.BorderThickness = insertAfter
            ? new Thickness(0, 0, 0, 2)
            : new Thickness(0, 2, 0, 0);
    }

    /// <summary>
    /// Returns the border to a 1px bottom line in the darker colour.
    /// </summary>
    void ClearDropIndicator()
    {
        ItemBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(32, 37, 42));
        ItemBorder.BorderThickness = new Thickness(0, 0, 0, 1);
    }

    void Item_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (sender is not Border
            {
                ContextMenu: { } menu
            } || Item is not { } item || Model == null)
            return;

        _dragArmed = false;

        // The menu is rebuilt on every opening, so headers and check marks match the item's
        // current state.
        menu.Items.Clear();
        var itemStyle = (Style)FindResource("DarkMenuItemStyle");
        var separatorStyle = (Style)FindResource("DarkMenuSeparatorStyle");
        menu.Style = (Style)FindResource("DarkContextMenuStyle");

        var addToToday = new MenuItem { Header = "Add to Today's Big 3", Style = itemStyle };
        // This call is neither awaited nor wrapped in RunAsync.
        addToToday.Click += (_, _) => Model.RequestAddToBig3(item);
        menu.Items.Add(addToToday);

        var setCategory = new MenuItem { Header = "Set / Change Category", Style = itemStyle };
        var clearCategory = new MenuItem { Header = "None", Style = itemStyle };
        // Choosing "None" passes null to clear the category.
        clearCategory.Click += async (_, _) => await RunAsync(() => Model.SetCategoryAsync(item, null));
        setCategory.Items.Add(clearCategory);
        foreach (var category in Model.Categories)
        {
            var option = new MenuItem { Header = category, Style = itemStyle };
            option.Click += async (_, _) => await RunAsync(() => Model.SetCategoryAsync(item, category));
            setCategory.Items.Add(option);
        }
        menu.Items.Add(setCategory);
        menu.Items.Add(new Separator { Style = separatorStyle });

        var infoMenuItem = new MenuItem
        {
            Header = item.HasAdditionalInfo ? "Edit Info" : "Add Info",
            Style = itemStyle
        };
        infoMenuItem.Click += async (_, _) => await OpenInfoWindowAsync();
        menu.Items.Add(infoMenuItem);

        var color = new MenuItem { Header = "Color", Style = itemStyle };
        var noColor = new MenuItem { Header = "None", Style = itemStyle };
        noColor.Click += async (_, _) => await RunAsync(() => Model.SetTweekColorAsync(item, null));
        color.Items.Add(noColor);
        // Colours that share an Id appear once, and the first entry in TweekColors wins.
        var distinctColors = Model.TweekColors
            .GroupBy(value => value.Id)
            .Select(group => group.First());

        foreach (var value in distinctColors)
        {
            var colorItem = new MenuItem
            {
                Header = value.Id,
                Style = itemStyle,
                IsCheckable = true,
                IsChecked = item.TweekColorId == value.Id
            };
            colorItem.Click += async (_, _) => await RunAsync(() => Model.SetTweekColorAsync(item, value.Id));
            color.Items.Add(colorItem);
        }
        menu.Items.Add(color);

        // Only items that are not completed can be moved to tomorrow.
        if (!item.IsCompleted)
        {
            var moveMenuItem = new MenuItem { Header = "Move to tomorrow", Style = itemStyle };
            moveMenuItem.Click += async (_, _) => await RunAsync(() => Model.MoveToTomorrowAsync(item));
            menu.Items.Add(moveMenuItem);
        }
        var repeat = new MenuItem { Header = "Repeat", Style = itemStyle };
        // The current recurrence is checked by case-insensitive match, and choosing an option
        // passes its header text as written here.
        foreach (var recurrence in new[] { "Never", "Daily", "Weekdays", "Weekly", "Monthly" })
        {
            var option = new MenuItem
            {
                Header = recurrence,
                IsCheckable = true,
                IsChecked = string.Equals(item.RecurrenceType, recurrence, StringComparison.OrdinalIgnoreCase),
                Style = itemStyle
            };
            option.Click += async (_, _) => await RunAsync(() => Model.SetRecurrenceAsync(item, recurrence));
            repeat.Items.Add(option);
        }
        menu.Items.Add(repeat);
        menu.Items.Add(new Separator { Style = separatorStyle });

        var deleteMenuItem = new MenuItem { Header = "Delete", Style = itemStyle };
        deleteMenuItem.Click += async (_, _) => await RunAsync(() => Model.DeleteAsync(item));
        menu.Items.Add(deleteMenuItem);

        // The series delete option is offered only for recurring items.
        if (item.IsTweekRecurring)
        {
            var deleteSeriesMenuItem = new MenuItem { Header = "Delete series", Style = itemStyle };
            deleteSeriesMenuItem.Click += async (_, _) => await RunAsync(() => Model.DeleteSeriesAsync(item));
            menu.Items.Add(deleteSeriesMenuItem);
        }

    }

    async void InfoToggle_Click(object sender, RoutedEventArgs e)
    {
        _dragArmed = false;
        e.Handled = true;
        await OpenInfoWindowAsync();
    }

    async System.Threading.Tasks.Task OpenInfoWindowAsync()
    {
        if (Item == null || Model == null)
            return;

        _dragArmed = false;

        // The dialog is modal and owned by the window that contains this control; the info is
        // saved only when ShowDialog returns true.
        var dialog = new TodoInfoWindow(Item)
        {
            Owner = Window.GetWindow(this)
        };

        if (dialog.ShowDialog() == true)
            await RunAsync(() => Model.SetAdditionalInfoAsync(Item, dialog.InfoText));

        // Focus returns to the border whether the dialog was saved or cancelled.
        ItemBorder.Focus();
    }

    async void Delete_Click(object sender, RoutedEventArgs e)
    {
        _dragArmed = false;
        e.Handled = true;
        if (Item != null && Model != null)
            await RunAsync(() => Model.DeleteAsync(Item));
    }

    /// <summary>
    /// Any exception from the action is caught and its message shown, so failures in the async void
    /// handlers that call this do not escape them.
    /// </summary>
    async System.Threading.Tasks.Task RunAsync(Func<System.Threading.Tasks.Task> action)
    {
        try { await action(); }
        catch (Exception ex) { MessageBox.Show(Window.GetWindow(this), ex.Message, "To-Dos", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Starts at source itself and walks up the visual parents, returning the first T found, or
    /// null after the root.
    /// </summary>
    static T? FindParent<T>(DependencyObject source) where T : DependencyObject
    {
        for (var current = source; current != null; current = System.Windows.Media.VisualTreeHelper.GetParent(current))
        {
            if (current is T result)
                return result;
        }

        return null;
    }
}
