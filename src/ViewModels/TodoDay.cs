using System;
using System.Collections.ObjectModel;
using System.Globalization;
using ProductivityTimesheetApp.Infrastructure;
using ProductivityTimesheetApp.Models;

namespace ProductivityTimesheetApp.ViewModels;

public sealed class TodoDay : ObservableObject
{
    public DateTime Date { get; init; }

    /// <summary>
    /// Invariant culture keeps the heading in English whatever the user's locale, e.g. "Monday 3
    /// Mar".
    /// </summary>
    public string Heading => Date.ToString("dddd d MMM", CultureInfo.InvariantCulture);

    /// <summary>
    /// Date.Date drops any time of day before comparing with DemoMode.Today.
    /// </summary>
    public bool IsToday => Date.Date == DemoMode.Today;

    public ObservableCollection<TodoItem> Items { get; } = new();
}

public sealed class TodoProjectList : ObservableObject
{
    public long Id { get; init; }

    public string? TweekListId { get; init; }

    public bool IsTweekList => !string.IsNullOrWhiteSpace(TweekListId);

    /// <summary>
    /// For example, Id 7 gives "List:7".
    /// </summary>
    public string Key => $"List:{Id}";

    private string _title = string.Empty;
    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    public ObservableCollection<TodoItem> Items { get; } = new();
}
