/*
 * Keeps a small overlay for the current timesheet slot on screen, sized from the user's popup
 * settings and kept in a place that lies on a monitor. Setting changes, expander toggles and
 * view-model property changes feed a few Update methods that show or collapse parts of the layout.
 * Most window events go through RestoreOverlaySoon, which queues a re-show, un-minimize and
 * topmost refresh unless the user hid the window or it is closing. The position is restored on
 * load from settings or a fallback text file, then saved to both after drags, resizes, hiding and
 * closing.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ProductivityTimesheetApp.Infrastructure;
using ProductivityTimesheetApp.Models;
using ProductivityTimesheetApp.Services;
using ProductivityTimesheetApp.ViewModels;

namespace ProductivityTimesheetApp.Views;

public partial class FloatingSlotWindow : Window
{
    /// <summary>
    /// Gap kept between the popup and the right and bottom edges of the monitor work area when
    /// PositionBottomRight places it.
    /// </summary>
    private const double EdgeMargin = 12;
    private readonly AppSettingsService _settingsService;
    private readonly DailyFocusViewModel? _dailyFocusViewModel;
    /// <summary>
    /// Size preset values; these defaults equal the Small preset that ApplyUserSettings picks for
    /// any unrecognised PopupSize, so sizes are consistent even before settings are applied.
    /// </summary>
    private double _collapsedWidth = 160;
    private double _expandedWidth = 180;
    private double _baseMaxHeight = 180;
    private double _contentScale = 0.82;
    /// <summary>
    /// Set only by the hide button; while true, RestoreOverlaySoon and RestoreOverlay do nothing,
    /// so the overlay stays hidden until it becomes visible again by other means.
    /// </summary>
    private bool _hiddenByUser;
    /// <summary>
    /// _isClosing is set by Closing or CloseForApplication and _isClosed by Closed; both stop
    /// queued restores from calling Show on a window that is going away.
    /// </summary>
    private bool _isClosing;
    private bool _isClosed;
    /// <summary>
    /// False until Loaded has placed the window, which keeps SizeChanged and SavePosition from
    /// saving coordinates before the first placement.
    /// </summary>
    private bool _positionLoaded;
    private MainViewModel? _viewModel;
    /// <summary>
    /// The one slot whose PropertyChanged is hooked; tracked so the handler can be removed when the
    /// current slot or DataContext changes.
    /// </summary>
    private TimesheetSlot? _observedCurrentSlot;

    public FloatingSlotWindow()
        : this(new AppSettingsService())
    {
    }

    public FloatingSlotWindow(AppSettingsService settingsService)
        : this(settingsService, null)
    {
    }

    public FloatingSlotWindow(AppSettingsService settingsService, DailyFocusViewModel? dailyFocusViewModel)
    {
        InitializeComponent();
        _settingsService = settingsService;
        _dailyFocusViewModel = dailyFocusViewModel;
        // The Big3 elements bind to the focus view model, not to the window DataContext, which is
        // handled as a MainViewModel.
        Big3CompactText.DataContext = dailyFocusViewModel;
        Big3DetailsPanel.DataContext = dailyFocusViewModel;
        if (_dailyFocusViewModel is not null)
        {
            _dailyFocusViewModel.PropertyChanged += DailyFocusViewModelOnPropertyChanged;
        }
        Loaded += FloatingSlotWindowOnLoaded;
        SizeChanged += FloatingSlotWindowOnSizeChanged;
        StateChanged += FloatingSlotWindowOnStateChanged;
        Deactivated += FloatingSlotWindowOnDeactivated;
        Activated += FloatingSlotWindowOnActivated;
        IsVisibleChanged += FloatingSlotWindowOnIsVisibleChanged;
        DataContextChanged += FloatingSlotWindowOnDataContextChanged;
        // Saves the position while the window still has its coordinates, then sets the flag so
        // restores queued by events during closing do nothing.
        Closing += (_, _) =>
        {
            SavePosition();
            _isClosing = true;
        };
        // Unhooks from both view models and the observed slot so they stop calling into this
        // window after it has closed.
        Closed += (_, _) =>
        {
            if (_viewModel is not null)
            {
                _viewModel.PropertyChanged -= ViewModelOnPropertyChanged;
            }
            ObserveCurrentSlot(null);
            if (_dailyFocusViewModel is not null)
            {
                _dailyFocusViewModel.PropertyChanged -= DailyFocusViewModelOnPropertyChanged;
            }
            _isClosed = true;
        };
        MouseLeftButtonDown += FloatingSlotWindowOnMouseLeftButtonDown;
    }

    /// <summary>
    /// Closes at most once: repeated calls, or a call while a close is already under way, return
    /// without calling Close again.
    /// </summary>
    public void CloseForApplication()
    {
        if (_isClosing || _isClosed)
        {
            return;
        }

        _isClosing = true;
        Close();
    }

    /// <summary>
    /// With flags 0 (MONITOR_DEFAULTTONULL) MonitorFromRect returns a null handle when the
    /// rectangle, in device pixels, touches no monitor; IsCurrentPositionVisibleOnAnyMonitor relies
    /// on that.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr MonitorFromRect(ref NativeRect rect, uint flags);

    /// <summary>
    /// Field order matches the Win32 RECT layout passed to MonitorFromRect.
    /// </summary>
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Order matters: settings set the width before the initial position is computed from it, and
    /// _positionLoaded is set only after placement so the following SavePosition writes the
    /// restored or bottom-right coordinates.
    /// </summary>
    private void FloatingSlotWindowOnLoaded(object sender, RoutedEventArgs e)
    {
        _hiddenByUser = false;
        ApplyUserSettings();
        ApplyInitialPosition();
        _positionLoaded = true;
        SavePosition();
        UpdateUsePlannedAsActualButtonVisibility();
        RestoreOverlaySoon();
    }

    private void FloatingSlotWindowOnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (!_positionLoaded)
        {
            return;
        }

        // A size change can leave the window off every monitor; it is then moved back to the
        // bottom-right corner before being saved.
        EnsureVisibleOnAnyMonitor();
        SavePosition();
    }

    private void FloatingSlotWindowOnStateChanged(object? sender, EventArgs e)
    {
        if (WindowState == WindowState.Minimized)
        {
            RestoreOverlaySoon();
        }
    }

    /// <summary>
    /// Focus changes in either direction re-queue a restore, which re-applies the topmost setting.
    /// </summary>
    private void FloatingSlotWindowOnDeactivated(object? sender, EventArgs e)
    {
        RestoreOverlaySoon();
    }

    private void FloatingSlotWindowOnActivated(object? sender, EventArgs e)
    {
        RestoreOverlaySoon();
    }

    private void FloatingSlotWindowOnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Becoming visible again clears the hidden-by-user flag, so restores resume.
        if (IsVisible)
        {
            _hiddenByUser = false;
            RestoreOverlaySoon();
        }
    }

    private void HideButton_Click(object sender, RoutedEventArgs e)
    {
        SavePosition();
        // Saved before hiding, and the flag is set before Hide so the visibility and focus events
        // that hiding may raise queue no restore.
        _hiddenByUser = true;
        Hide();
    }

    private void ActualActivityTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Shift+Enter is left to the text box; plain Enter saves the current slot only when the
        // command allows, and Handled stops the text box from also processing the key.
        if (e.Key != Key.Enter || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            return;
        }

        if (DataContext is not MainViewModel viewModel || !viewModel.SaveCurrentSlotCommand.CanExecute(null))
        {
            return;
        }

        e.Handled = true;
        viewModel.SaveCurrentSlotCommand.Execute(null);
    }

    private void UsePlannedAsActualButton_Click(object sender, RoutedEventArgs e)
    {
        var slot = _viewModel?.CurrentSlot;
        // Only a slot with a planned activity and an empty actual one is copied; otherwise the
        // button was out of date and its visibility is just recomputed.
        if (slot is null || string.IsNullOrWhiteSpace(slot.PlannedActivity) || !string.IsNullOrWhiteSpace(slot.ActualActivity))
        {
            UpdateUsePlannedAsActualButtonVisibility();
            return;
        }

        // E.g. planned "Write report" with a blank actual becomes actual "Write report", the
        // button collapses, and the slot is saved if the command allows.
        slot.ActualActivity = slot.PlannedActivity;
        UpdateUsePlannedAsActualButtonVisibility();
        if (_viewModel?.SaveCurrentSlotCommand.CanExecute(null) == true)
        {
            _viewModel.SaveCurrentSlotCommand.Execute(null);
        }
    }

    private void ActualExpander_Expanded(object sender, RoutedEventArgs e)
    {
        // Expanding widens to the preset's expanded width (180 for Small) and refreshes both
        // sections, since Big3 shows its details panel only when expanded.
        Width = _expandedWidth;
        UpdateBig3Presentation();
        UpdateNextUpPresentation();
        RestoreOverlaySoon();
    }

    private void ActualExpander_Collapsed(object sender, RoutedEventArgs e)
    {
        Width = _collapsedWidth;
        UpdateBig3Presentation();
        UpdateNextUpPresentation();
        RestoreOverlaySoon();
    }


    private void DailyFocusViewModelOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only properties that affect whether and how Big3 is shown trigger a refresh.
        if (e.PropertyName is nameof(DailyFocusViewModel.HasTodayBig3Items)
            or nameof(DailyFocusViewModel.TodayPopupProgressText)
            or nameof(DailyFocusViewModel.TodayPopulatedBig3Items))
        {
            UpdateBig3Presentation();
        }
    }

    private void UpdateBig3Presentation()
    {
        // Shown only if the setting is on and today has Big3 items. MaxHeight grows by 72 scaled
        // units when expanded and 14 when collapsed: for Small (base 180, scale 0.82) that is
        // 239.04 and 191.48, and 180 when hidden.
        var show = _settingsService.Current.DailyFocusShowBig3InPopup && _dailyFocusViewModel?.HasTodayBig3Items == true;
        var expanded = show && ActualExpander.IsExpanded;
        Big3CompactText.Visibility = show && !ActualExpander.IsExpanded ? Visibility.Visible : Visibility.Collapsed;
        Big3DetailsPanel.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        MaxHeight = _baseMaxHeight + (expanded ? 72 : (show ? 14 : 0)) * _contentScale;
    }

    private void FloatingSlotWindowOnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // The old view model and its slot are unhooked before switching, so only the current
        // DataContext raises updates; a DataContext that isn't a MainViewModel leaves _viewModel
        // null and the button collapsed.
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged -= ViewModelOnPropertyChanged;
        }
        ObserveCurrentSlot(null);

        _viewModel = DataContext as MainViewModel;
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged += ViewModelOnPropertyChanged;
            ObserveCurrentSlot(_viewModel.CurrentSlot);
        }
        UpdateUsePlannedAsActualButtonVisibility();
    }

    private void ViewModelOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A new current slot moves the slot subscription to it and rechecks the button;
        // CurrentSlot also falls through to the next-up refresh below.
        if (e.PropertyName == nameof(MainViewModel.CurrentSlot))
        {
            ObserveCurrentSlot(_viewModel?.CurrentSlot);
            UpdateUsePlannedAsActualButtonVisibility();
        }

        if (e.PropertyName is nameof(MainViewModel.CurrentSlot)
            or nameof(MainViewModel.NextSlotRange)
            or nameof(MainViewModel.NextSlotPlannedText)
            or nameof(MainViewModel.HasNextSlotPlannedActivity))
        {
            UpdateNextUpPresentation();
        }
    }

    private void ObserveCurrentSlot(TimesheetSlot? slot)
    {
        // Detaching first keeps at most one slot hooked; passing null only detaches.
        if (_observedCurrentSlot is not null)
        {
            _observedCurrentSlot.PropertyChanged -= CurrentSlotOnPropertyChanged;
        }

        _observedCurrentSlot = slot;
        if (_observedCurrentSlot is not null)
        {
            _observedCurrentSlot.PropertyChanged += CurrentSlotOnPropertyChanged;
        }
    }

    private void CurrentSlotOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(TimesheetSlot.PlannedActivity) or nameof(TimesheetSlot.ActualActivity))
        {
            UpdateUsePlannedAsActualButtonVisibility();
        }
    }

    private void UpdateUsePlannedAsActualButtonVisibility()
    {
        var slot = _viewModel?.CurrentSlot;
        // Visible only for a slot with a non-blank planned activity and a blank actual one, the
        // same test the click handler applies.
        UsePlannedAsActualButton.Visibility = slot is not null
            && !string.IsNullOrWhiteSpace(slot.PlannedActivity)
            && string.IsNullOrWhiteSpace(slot.ActualActivity)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void UpdateNextUpPresentation()
    {
        var settings = _settingsService.Current;
        // The header needs both the popup and feature settings on and a planned activity in the
        // next slot; with no view model it stays collapsed.
        var showNextUpHeader = settings.PopupShowNextUp
            && settings.FeatureShowNextUp
            && _viewModel?.HasNextSlotPlannedActivity == true;

        NextUpHeaderPanel.Visibility = showNextUpHeader ? Visibility.Visible : Visibility.Collapsed;
    }

    public void ApplyUserSettings()
    {
        // Any PopupSize other than Medium or Large, including null, falls back to the Small tuple
        // of collapsed width, expanded width, content scale and base max height.
        var settings = _settingsService.Current;
        (_collapsedWidth, _expandedWidth, _contentScale, _baseMaxHeight) = settings.PopupSize switch
        {
            "Medium" => (205, 225, 1.0, 220),
            "Large" => (265, 290, 1.2, 264),
            _ => (160, 180, 0.82, 180)
        };
        MinHeight = 0;
        // Content is scaled as a whole; e.g. Large scales by 1.2 while the window width becomes
        // 265 or 290.
        PopupRoot.LayoutTransform = new ScaleTransform(_contentScale, _contentScale);
        Width = ActualExpander.IsExpanded ? _expandedWidth : _collapsedWidth;
        // A percentage setting of 85 gives Opacity 0.85.
        Opacity = settings.PopupOpacityPercent / 100.0;
        Topmost = settings.PopupAlwaysOnTop;
        StatusDot.Visibility = settings.PopupShowStatusDot ? Visibility.Visible : Visibility.Collapsed;
        UpdateNextUpPresentation();
        UpdateBig3Presentation();
        AppearanceService.Apply(this, settings, false);
        // Set after AppearanceService.Apply so the window background ends up transparent whatever
        // that call assigns.
        Background = Brushes.Transparent;

        // Before the first load ApplyInitialPosition handles placement; afterwards a settings
        // change, such as a different monitor, moves the window to that monitor's bottom-right if
        // it no longer overlaps it.
        if (_positionLoaded && !IsCurrentPositionVisibleOnSelectedMonitor())
        {
            PositionBottomRight();
            SavePosition();
        }

        RestoreOverlaySoon();
    }

    private void RestoreOverlaySoon()
    {
        if (_hiddenByUser || _isClosing || _isClosed)
        {
            return;
        }

        // Deferred to ApplicationIdle so the restore runs after the current event and pending
        // layout; several calls can queue several restores, and running one again repeats the same
        // steps.
        Dispatcher.BeginInvoke(RestoreOverlay, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    private void RestoreOverlay()
    {
        // Flags are checked again because the user may have hidden or closed the window between
        // queueing and running.
        if (_hiddenByUser || _isClosing || _isClosed)
        {
            return;
        }

        if (!IsVisible)
        {
            Show();
        }

        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        ShowInTaskbar = false;
        if (_settingsService.Current.PopupAlwaysOnTop)
        {
            // Setting Topmost false then true re-applies it even when it is already true, since
            // assigning the same value alone changes nothing.
            Topmost = false;
            Topmost = true;
        }
        else
        {
            Topmost = false;
        }

        EnsureVisibleOnAnyMonitor();
    }

    private void ApplyInitialPosition()
    {
        // Bottom-right placement is used when no saved position can be read.
        if (!TryRestoreSavedPosition())
        {
            PositionBottomRight();
        }
    }

    private bool TryRestoreSavedPosition()
    {
        try
        {
            // Settings coordinates take precedence over the legacy text file; a saved position
            // that doesn't overlap the selected monitor's work area is replaced by the
            // bottom-right corner but still counts as restored.
            if (TryGetSettingsPosition(out var left, out var top))
            {
                Left = left;
                Top = top;
                if (IsCurrentPositionVisibleOnSelectedMonitor())
                {
                    return true;
                }

                PositionBottomRight();
                return true;
            }

            if (TryGetLegacyPosition(out left, out top))
            {
                Left = left;
                Top = top;
                if (IsCurrentPositionVisibleOnSelectedMonitor())
                {
                    return true;
                }

                PositionBottomRight();
                return true;
            }

            return false;
        }
        catch
        {
            // Any failure, such as an unreadable position file, makes ApplyInitialPosition fall
            // back to bottom-right.
            return false;
        }
    }

    private void PositionBottomRight()
    {
        // Before layout ActualHeight is 0, so 70 is assumed. E.g. work area right 1920 and bottom
        // 1040 with width 160 give Left 1920 − 160 − 12 = 1748 and Top 1040 − 70 − 12 = 958.
        var width = ActualWidth > 0 ? ActualWidth : Width;
        var height = ActualHeight > 0 ? ActualHeight : 70;
        var monitor = DisplayMonitorService.GetSelectedOrPrimaryMonitor(_settingsService.Current.PopupMonitorId, this);
        var workArea = monitor.WorkArea;

        Left = workArea.Right - width - EdgeMargin;
        Top = workArea.Bottom - height - EdgeMargin;
    }

    private void EnsureVisibleOnAnyMonitor()
    {
        if (IsCurrentPositionVisibleOnAnyMonitor())
        {
            return;
        }

        PositionBottomRight();
    }

    private bool IsCurrentPositionVisibleOnAnyMonitor()
    {
        var width = ActualWidth > 0 ? ActualWidth : Width;
        var height = ActualHeight > 0 ? ActualHeight : 70;
        // NaN or non-positive sizes count as not visible, so EnsureVisibleOnAnyMonitor repositions
        // the window.
        if (double.IsNaN(Left) || double.IsNaN(Top) || double.IsNaN(width) || double.IsNaN(height) || width <= 0 || height <= 0)
        {
            return false;
        }

        var rect = ToNativeRect(Left, Top, width, height);
        // Converted to device pixels for MonitorFromRect; a non-null handle means the rectangle
        // overlaps some monitor.
        return MonitorFromRect(ref rect, 0) != IntPtr.Zero;
    }

    private bool IsCurrentPositionVisibleOnSelectedMonitor()
    {
        // Unlike the any-monitor check, this compares WPF coordinates against the selected
        // monitor's work area and needs only some overlap.
        var rect = GetCurrentWindowRect();
        if (rect.IsEmpty)
        {
            return false;
        }

        var monitor = DisplayMonitorService.GetSelectedOrPrimaryMonitor(_settingsService.Current.PopupMonitorId, this);
        return !Rect.Intersect(rect, monitor.WorkArea).IsEmpty;
    }

    private Rect GetCurrentWindowRect()
    {
        var width = ActualWidth > 0 ? ActualWidth : Width;
        var height = ActualHeight > 0 ? ActualHeight : 70;
        if (double.IsNaN(Left) || double.IsNaN(Top) || double.IsNaN(width) || double.IsNaN(height) || width <= 0 || height <= 0)
        {
            return Rect.Empty;
        }

        return new Rect(Left, Top, width, height);
    }

    private NativeRect ToNativeRect(double left, double top, double width, double height)
    {
        // Without a presentation source the identity matrix is used. At 150% scaling, Left 100 and
        // width 160 map to 150 through 390; floor and ceiling round outward so the rectangle never
        // shrinks.
        var transform = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice ?? Matrix.Identity;
        var topLeft = transform.Transform(new Point(left, top));
        var bottomRight = transform.Transform(new Point(left + width, top + height));

        return new NativeRect
        {
            Left = (int)Math.Floor(Math.Min(topLeft.X, bottomRight.X)),
            Top = (int)Math.Floor(Math.Min(topLeft.Y, bottomRight.Y)),
            Right = (int)Math.Ceiling(Math.Max(topLeft.X, bottomRight.X)),
            Bottom = (int)Math.Ceiling(Math.Max(topLeft.Y, bottomRight.Y))
        };
    }

    private void SavePosition()
    {
        // Nothing is saved before the first placement on load or while coordinates are NaN.
        if (!_positionLoaded || double.IsNaN(Left) || double.IsNaN(Top))
        {
            return;
        }

        try
        {
            _settingsService.Current.FloatingPopupLeft = Left;
            _settingsService.Current.FloatingPopupTop = Top;
            // The monitor id is taken from where the window now sits, so a drag to another screen
            // changes which monitor later placement uses.
            _settingsService.Current.PopupMonitorId = DisplayMonitorService.GetMonitorIdForRect(GetCurrentWindowRect(), this);
            // Settings are saved without awaiting; the text file below is written whatever the
            // outcome of that save.
            _ = SaveSettingsPositionAsync();

            var path = GetPositionFilePath();
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Stored as invariant-culture "left,top", e.g. "1748,958", so TryGetLegacyPosition can
            // read it under any locale.
            var content = string.Join(",",
                Left.ToString(CultureInfo.InvariantCulture),
                Top.ToString(CultureInfo.InvariantCulture));
            File.WriteAllText(path, content);
        }
        catch
        {
            // Keep floating window usable even if position persistence is unavailable.
        }
    }

    private async Task SaveSettingsPositionAsync()
    {
        try
        {
            await _settingsService.SaveAsync();
        }
        catch
        {
            // Position fallback file is still saved for the next launch.
        }
    }

    private bool TryGetSettingsPosition(out double left, out double top)
    {
        var settings = _settingsService.Current;
        // Missing values become NaN and fail the check.
        left = settings.FloatingPopupLeft ?? double.NaN;
        top = settings.FloatingPopupTop ?? double.NaN;
        return IsValidCoordinate(left) && IsValidCoordinate(top);
    }

    private static bool TryGetLegacyPosition(out double left, out double top)
    {
        left = double.NaN;
        top = double.NaN;

        var path = GetPositionFilePath();
        if (!File.Exists(path))
        {
            return false;
        }

        // Empty entries are dropped, so "100,,200" still yields two parts; anything other than
        // exactly two finite invariant-culture numbers is rejected.
        var parts = File.ReadAllText(path).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length == 2
            && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out left)
            && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out top)
            && IsValidCoordinate(left)
            && IsValidCoordinate(top);
    }

    private static bool IsValidCoordinate(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }

    private static string GetPositionFilePath()
    {
        return Path.Combine(DemoMode.DataDirectory, "floating-popup-position.txt");
    }


    private void FloatingSlotWindowOnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Presses that start on buttons, text boxes or selectors keep their own behaviour instead
        // of dragging the window.
        if (e.ButtonState != MouseButtonState.Pressed || IsDragBlocked(e.OriginalSource as DependencyObject))
        {
            return;
        }

        try
        {
            // DragMove returns when the drag ends; the window is then pulled back onto a monitor
            // if needed and saved. If the left button is no longer down it throws
            // InvalidOperationException, which is ignored.
            DragMove();
            EnsureVisibleOnAnyMonitor();
            SavePosition();
        }
        catch (InvalidOperationException)
        {
        }
    }

    private static bool IsDragBlocked(DependencyObject? source)
    {
        // Walks from the clicked element up to the root; the first blocking ancestor ends the
        // search.
        while (source is not null)
        {
            if (source is System.Windows.Controls.Primitives.ButtonBase
                or System.Windows.Controls.Primitives.TextBoxBase
                or System.Windows.Controls.Primitives.Selector)
            {
                return true;
            }

            source = GetParent(source);
        }

        return false;
    }

    private static DependencyObject? GetParent(DependencyObject source)
    {
        // The logical parent is preferred, with the visual parent as fallback; content elements
        // only have a logical parent, and VisualTreeHelper throws for objects that aren't visuals,
        // hence the catch.
        if (source is FrameworkElement frameworkElement)
        {
            return frameworkElement.Parent ?? System.Windows.Media.VisualTreeHelper.GetParent(source);
        }

        if (source is FrameworkContentElement contentElement)
        {
            return contentElement.Parent;
        }

        try
        {
            return System.Windows.Media.VisualTreeHelper.GetParent(source);
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }
}
