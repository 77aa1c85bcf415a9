/*
 * Describes a goal category as a bindable object with a name, a color string, a position,
 * protected and archived flags and timestamps. Each setter raises a change notification through
 * SetProperty.
 */
using System;
using ProductivityTimesheetApp.Infrastructure;

namespace ProductivityTimesheetApp.Models;

public sealed class GoalCategory : ObservableObject
{
    private long? _id;
    private string _name = string.Empty;
    /// <summary>
    /// The default color, also stored when Color is set to null, so Color never returns null.
    /// </summary>
    private string _color = "#E5E7EB";
    private int _position;
    private bool _isProtected;
    private bool _isArchived;
    private DateTime? _createdAtUtc;
    private DateTime? _updatedAtUtc;

    public long? Id
    {
        get => _id;
        set => SetProperty(ref _id, value);
    }

    public string Name
    {
        get => _name;
        // A null name is stored as an empty string.
        set => SetProperty(ref _name, value ?? string.Empty);
    }

    public string Color
    {
        get => _color;
        set => SetProperty(ref _color, value ?? "#E5E7EB");
    }

    public int Position
    {
        get => _position;
        set => SetProperty(ref _position, value);
    }

    public bool IsProtected
    {
        get => _isProtected;
        set => SetProperty(ref _isProtected, value);
    }

    public bool IsArchived
    {
        get => _isArchived;
        set => SetProperty(ref _isArchived, value);
    }

    public DateTime? CreatedAtUtc
    {
        get => _createdAtUtc;
        set => SetProperty(ref _createdAtUtc, value);
    }

    public DateTime? UpdatedAtUtc
    {
        get => _updatedAtUtc;
        set => SetProperty(ref _updatedAtUtc, value);
    }
}
