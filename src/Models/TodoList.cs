/*
 * Observable list record in which only Name raises change notifications; the id, sort order,
 * optional TweekListId link, archive flag and timestamps are plain values.
 */
using System;
using ProductivityTimesheetApp.Infrastructure;

namespace ProductivityTimesheetApp.Models;

public sealed class TodoList : ObservableObject
{
    private string _name = string.Empty;

    public long Id { get; set; }

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public int SortOrder { get; set; }

    public string? TweekListId { get; set; }

    public bool IsArchived { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}
