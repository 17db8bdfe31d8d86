// Stand-in for the WPF-UI library (not served here): applying the accent colour to the
// application's resources.
using System.Windows;
using System.Windows.Media;

namespace Wpf.Ui.Appearance;

public enum ApplicationTheme { Light, Dark }

public static class ApplicationAccentColorManager
{
    public static void Apply(Color systemAccent, ApplicationTheme applicationTheme = ApplicationTheme.Light, bool systemGlassColor = false)
    {
        if (Application.Current is not { } application)
            return;
        application.Resources["SystemAccentColor"] = systemAccent;
        application.Resources["SystemAccentColorBrush"] = new SolidColorBrush(systemAccent);
    }
}
