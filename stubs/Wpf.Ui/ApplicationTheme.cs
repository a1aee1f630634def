// Stand-in for the WPF-UI library (not served by the package registry here): only the theme enum
// that the program reads from its settings and hands to the title-bar theming.
namespace Wpf.Ui.Appearance;

public enum ApplicationTheme
{
    Light,
    Dark
}
