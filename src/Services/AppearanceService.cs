/*
 * Sets a window's base font size from the settings (Small 12, Large 15, anything else 13), but
 * only when scaleFonts is true. It always paints a fixed light background and writes "Light" back
 * into settings.Theme. If anything throws, it falls back to a white background.
 */
using System.Windows;
using System.Windows.Media;

namespace ProductivityTimesheetApp.Services;

public static class AppearanceService
{
    public static void Apply(Window window, AppSettings settings, bool scaleFonts = true)
    {
        try
        {
            var baseFontSize = settings.FontSize switch
            {
                "Small" => 12,
                "Large" => 15,
                _ => 13
            };

            if (scaleFonts)
            {
                window.FontSize = baseFontSize;
            }

            window.Background = BrushFrom("#F7F8FA");
            settings.Theme = "Light";
        }
        catch
        {
            settings.Theme = "Light";
            window.Background = Brushes.White;
        }
    }

    private static Brush BrushFrom(string color)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        // Freezing makes the brush read-only, so it can be shared without change notifications.
        brush.Freeze();
        return brush;
    }
}
