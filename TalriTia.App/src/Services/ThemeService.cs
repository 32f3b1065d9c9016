using System.Windows;
using System.Windows.Media;

namespace TalriTia.App.Services;

/// <summary>
/// Light or dark colours. The current brushes are written into the application's resources, so
/// windows and views take them through {DynamicResource Brush.*}.
/// </summary>
public static class ThemeService
{
    /// <summary>"Light" (at start) or "Dark".</summary>
    public static string Current { get; private set; } = "Light";

    /// <summary>Raised after the theme has switched.</summary>
    public static event Action? ThemeChanged;

    /// <summary>Writes the current brushes into the application's resources; safe before any window.</summary>
    public static void Initialize() => ApplyResources();

    public static void Toggle()
    {
        Current = Current == "Dark" ? "Light" : "Dark";
        ApplyResources();
        ThemeChanged?.Invoke();
    }

    /// <summary>Application.Current is null outside a running App, so then nothing is written.</summary>
    private static void ApplyResources()
    {
        var resources = Application.Current?.Resources;
        if (resources is null)
            return;
        var dark = Current == "Dark";
        resources["Brush.Background"] = Brush(dark ? "#1E1E1E" : "#F5F5F5");
        resources["Brush.Panel"] = Brush(dark ? "#2B2B2B" : "#FFFFFF");
        resources["Brush.Foreground"] = Brush(dark ? "#E6E6E6" : "#1A1A1A");
        resources["Brush.Accent"] = Brush(dark ? "#4FA3E0" : "#1565C0");
        resources["Brush.Border"] = Brush(dark ? "#444444" : "#D0D0D0");
        resources["Brush.Error"] = Brush(dark ? "#FF6E6E" : "#C62828");
    }

    private static SolidColorBrush Brush(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }
}
