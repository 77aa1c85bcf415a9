using ProductivityTimesheetApp.Infrastructure;

namespace ProductivityTimesheetApp;

/// <summary>
/// The start-up log; free of WPF so the tests compile it. Both methods are called from catch
/// blocks and never throw.
/// </summary>
public partial class App
{
    public static void LogStartupException(string context, Exception exception) =>
        AppendStartupLog($"{context}: {exception}");

    public static void LogStartupCheckpoint(string message) => AppendStartupLog(message);

    private static void AppendStartupLog(string text)
    {
        try
        {
            Directory.CreateDirectory(DemoMode.DataDirectory);
            File.AppendAllText(
                Path.Combine(DemoMode.DataDirectory, "startup.log"),
                DateTimeOffset.Now.ToString("O") + " " + text + Environment.NewLine);
        }
        catch
        {
            // Logging is best-effort.
        }
    }
}
