using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
namespace ProductivityTimesheetApp.Views.Controls;

/// <summary>
/// Whether a calendar selection covers a single day or a whole week.
/// </summary>
public enum WeekCalendarSelectionKind
{
    Day,
    Week
}
