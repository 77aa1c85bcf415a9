/*
 * Shows a month as rows of weeks and lets the user pick either a single day or a whole week,
 * depending on SelectionKind. Changes to SelectedDate, DisplayDate or SelectionKind rebuild Rows
 * once the control is loaded, and each rebuild raises PropertyChanged for the computed title and
 * "this week" visibility. Every click goes through Select, which stores the date, raises
 * DateSelected and closes by setting IsOpen to false, while Escape closes and raises
 * DismissRequested. Opening resets the shown month to the selected date or DemoMode.Today. Row and
 * day objects carry ready-made brushes and font weights for binding.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ProductivityTimesheetApp.Services;
using ProductivityTimesheetApp.Infrastructure;

namespace ProductivityTimesheetApp.Views.Controls;

public partial class WeekCalendar : UserControl, System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Binds two-way by default, so the date Select writes goes back to the bound source.
    /// </summary>
    public static readonly DependencyProperty SelectedDateProperty = DependencyProperty.Register(nameof(SelectedDate), typeof(DateTime?), typeof(WeekCalendar), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnCalendarPropertyChanged));
    public static readonly DependencyProperty DisplayDateProperty = DependencyProperty.Register(nameof(DisplayDate), typeof(DateTime), typeof(WeekCalendar), new PropertyMetadata(DateTime.Today, OnCalendarPropertyChanged));
    public static readonly DependencyProperty SelectionKindProperty = DependencyProperty.Register(nameof(SelectionKind), typeof(WeekCalendarSelectionKind), typeof(WeekCalendar), new PropertyMetadata(WeekCalendarSelectionKind.Day, OnCalendarPropertyChanged));
    public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(WeekCalendar), new PropertyMetadata(false, OnIsOpenChanged));

    /// <summary>
    /// Rebuild clears and refills this same instance, so existing bindings to Rows stay valid.
    /// </summary>
    public ObservableCollection<WeekCalendarRow> Rows { get; } = new ObservableCollection<WeekCalendarRow>();

    public WeekCalendar()
    {
        InitializeComponent();
        // Property changes before load are skipped by OnCalendarPropertyChanged, so the first
        // build happens here.
        Loaded += (_, _) => Rebuild();
    }

    public event EventHandler<WeekCalendarDateSelectedEventArgs>? DateSelected;
    public event EventHandler? DismissRequested;
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public DateTime? SelectedDate { get => (DateTime?)GetValue(SelectedDateProperty); set => SetValue(SelectedDateProperty, value); }
    public DateTime DisplayDate { get => (DateTime)GetValue(DisplayDateProperty); set => SetValue(DisplayDateProperty, value); }
    public WeekCalendarSelectionKind SelectionKind { get => (WeekCalendarSelectionKind)GetValue(SelectionKindProperty); set => SetValue(SelectionKindProperty, value); }
    public bool IsOpen { get => (bool)GetValue(IsOpenProperty); set => SetValue(IsOpenProperty, value); }
    public string MonthTitle => DateFormats.Month(DisplayDate);
    public Visibility ThisWeekVisibility => SelectionKind == WeekCalendarSelectionKind.Week ? Visibility.Visible : Visibility.Collapsed;

    private static void OnCalendarPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Values set while the control is not loaded cause no rebuild; the Loaded handler builds
        // once with the final values.
        if (d is WeekCalendar calendar && calendar.IsLoaded) calendar.Rebuild();
    }

    private static void OnIsOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only reacts to opening; a change to false does nothing here.
        if (d is not WeekCalendar calendar || e.NewValue is not true) return;
        // When loaded, this DisplayDate assignment rebuilds through OnCalendarPropertyChanged, so
        // reopening returns to the selected month.
        calendar.DisplayDate = calendar.SelectedDate ?? DemoMode.Today;
        // The focus request is queued on the dispatcher and runs after this property-change
        // callback has returned.
        calendar.Dispatcher.BeginInvoke(() => calendar.Focus());
    }

    private void Rebuild()
    {
        var monthStart = new DateTime(DisplayDate.Year, DisplayDate.Month, 1);
        // In week mode a row is highlighted only when its StartDate equals this Monday at
        // midnight.
        DateTime? selectedWeekStart = SelectedDate is null ? null : StartOfWeek(SelectedDate.Value);
        Rows.Clear();
        foreach (var calendarRow in CalendarWeekService.GetMonthRows(monthStart))
        {
            var row = new WeekCalendarRow(calendarRow.StartDate, calendarRow.WeekNumber, SelectionKind == WeekCalendarSelectionKind.Week && selectedWeekStart == calendarRow.StartDate);
            // Days from neighbouring months get the dimmed foreground, and a single day is
            // highlighted only in Day mode.
            foreach (var day in calendarRow.Days)
                row.Days.Add(new WeekCalendarDay(day, day.Month == monthStart.Month, day.Date == DemoMode.Today.Date, SelectionKind == WeekCalendarSelectionKind.Day && SelectedDate?.Date == day.Date));
            Rows.Add(row);
        }
        // MonthTitle and ThisWeekVisibility are plain computed properties, so bindings learn of
        // changes only through these events.
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(MonthTitle)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ThisWeekVisibility)));
    }

    /// <summary>
    /// AddMonths clamps the day, for example 31 March minus one month is 28 or 29 February; Rebuild
    /// uses only the year and month.
    /// </summary>
    private void PreviousMonth_Click(object sender, RoutedEventArgs e) => DisplayDate = DisplayDate.AddMonths(-1);

    private void NextMonth_Click(object sender, RoutedEventArgs e) => DisplayDate = DisplayDate.AddMonths(1);

    /// <summary>
    /// The button's Tag holds the bound day object; clicks on buttons without one are ignored.
    /// </summary>
    private void Day_Click(object sender, RoutedEventArgs e) { if (sender is Button { Tag: WeekCalendarDay day }) Select(day.Date); }

    private void Week_Click(object sender, RoutedEventArgs e) { if (sender is Button { Tag: WeekCalendarRow row }) Select(row.StartDate); }

    /// <summary>
    /// Selects the Monday of the current week rather than today.
    /// </summary>
    private void ThisWeek_Click(object sender, RoutedEventArgs e) => Select(StartOfWeek(DemoMode.Today));

    private void Today_Click(object sender, RoutedEventArgs e) => Select(DemoMode.Today);

    /// <summary>
    /// SelectedDate is set before DateSelected is raised, so handlers already see the new value;
    /// closing comes last.
    /// </summary>
    private void Select(DateTime date)
    {
        SelectedDate = date.Date;
        DateSelected?.Invoke(this, new WeekCalendarDateSelectedEventArgs(date.Date));
        IsOpen = false;
    }


    private void Week_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if ((sender as Button)?.Tag is WeekCalendarRow row) row.IsWeekHovered = true;
    }

    private void Week_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if ((sender as Button)?.Tag is WeekCalendarRow row) row.IsWeekHovered = false;
    }

    private void Root_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        // Marking the key handled stops Escape from travelling further.
        e.Handled = true;
        IsOpen = false;
        DismissRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Steps back to Monday: Sunday gives (7 + 0 - 1) % 7 = 6 days back, Wednesday gives (7 + 3 -
    /// 1) % 7 = 2, and Monday gives 0.
    /// </summary>
    private static DateTime StartOfWeek(DateTime date) => date.Date.AddDays(-((7 + (int)date.DayOfWeek - (int)DayOfWeek.Monday) % 7));
}

/// <summary>
/// Carries the chosen date with its time part already removed by Select.
/// </summary>
public sealed class WeekCalendarDateSelectedEventArgs : EventArgs
{
    public WeekCalendarDateSelectedEventArgs(DateTime date) => Date = date;
    public DateTime Date { get; }
}

/// <summary>
/// Only the hover state changes after construction; the selection look is fixed when Rebuild
/// creates the row.
/// </summary>
public sealed class WeekCalendarRow : System.ComponentModel.INotifyPropertyChanged
{
    public WeekCalendarRow(DateTime startDate, int weekNumber, bool isSelected)
    {
        StartDate = startDate;
        WeekNumber = weekNumber;
        IsSelected = isSelected;
    }

    public DateTime StartDate { get; }
    public int WeekNumber { get; }
    public bool IsSelected { get; }
    /// <summary>
    /// Each read builds a new brush from the colour string.
    /// </summary>
    public Brush SelectionBackground => IsSelected ? BrushFrom("#1E242B") : Brushes.Transparent;
    public Brush WeekForeground => IsSelected ? BrushFrom("#F4F5F7") : BrushFrom("#5F666F");
    public FontWeight WeekWeight => IsSelected ? FontWeights.SemiBold : FontWeights.Normal;

    private bool _isWeekHovered;
    public Brush WeekHoverBackground => IsWeekHovered ? BrushFrom("#1B1F24") : Brushes.Transparent;
    /// <summary>
    /// Raises a notification only on a real change, and it names WeekHoverBackground, the property
    /// the view reads for hover.
    /// </summary>
    public bool IsWeekHovered { get => _isWeekHovered; set { if (_isWeekHovered != value) { _isWeekHovered = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(WeekHoverBackground))); } } }
    public ObservableCollection<WeekCalendarDay> Days { get; } = new ObservableCollection<WeekCalendarDay>();
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    private static Brush BrushFrom(string color) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
}

/// <summary>
/// A day cell whose colours, weight and today border are all fixed in the constructor; a new cell
/// is made for each rebuild.
/// </summary>
public sealed class WeekCalendarDay
{
    public WeekCalendarDay(DateTime date, bool currentMonth, bool isToday, bool isSelected)
    {
        Date = date;
        Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(currentMonth ? "#F4F5F7" : "#4A515A"));
        Weight = isToday ? FontWeights.SemiBold : FontWeights.Normal;
        TodayBorderBrush = isToday ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F4F5F7")) : Brushes.Transparent;
        // Days other than today get zero thickness, so the transparent border takes no space.
        TodayBorderThickness = isToday ? new Thickness(1.5) : new Thickness(0);
        DaySelectionBackground = isSelected ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E242B")) : Brushes.Transparent;
    }

    public DateTime Date { get; }
    public int DayNumber => Date.Day;
    public Brush Foreground { get; }
    public FontWeight Weight { get; }
    public Brush TodayBorderBrush { get; }
    public Thickness TodayBorderThickness { get; }
    public Brush DaySelectionBackground { get; }
}
