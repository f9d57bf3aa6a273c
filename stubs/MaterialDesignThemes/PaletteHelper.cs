// Stand-in for MaterialDesignThemes.Wpf (the MaterialDesignThemes package), which is not served here.
// Only what the SystemCare app calls: PaletteHelper.GetTheme/SetTheme, a theme with a light or dark
// base and a primary colour. SetTheme puts the background, foreground and primary brushes into the
// application's resources, where the views read them through DynamicResource.
using System.Windows;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf;

public enum BaseTheme
{
    Light,
    Dark
}

public class Theme
{
    private BaseTheme _baseTheme = BaseTheme.Light;
    private Color _primaryColor = Color.FromRgb(0x67, 0x3A, 0xB7);

    public BaseTheme GetBaseTheme() => _baseTheme;
    public void SetBaseTheme(BaseTheme baseTheme) => _baseTheme = baseTheme;
    internal Color PrimaryColor => _primaryColor;
    public void SetPrimaryColor(Color color) => _primaryColor = color;

    internal Theme Copy() => (Theme)MemberwiseClone();
}

public class PaletteHelper
{
    // The theme last applied in this process; a new PaletteHelper sees it, as every helper reads the
    // one application's resources.
    private static Theme _applied = new();

    /// <summary>
    /// A copy of the applied theme: changes to it show only after SetTheme.
    /// </summary>
    public Theme GetTheme() => _applied.Copy();

    public void SetTheme(Theme theme)
    {
        _applied = theme.Copy();
        var dark = theme.GetBaseTheme() == BaseTheme.Dark;
        var resources = Application.Current.Resources;
        resources["MaterialDesignPaper"] = new SolidColorBrush(dark ? Color.FromRgb(0x30, 0x30, 0x30) : Color.FromRgb(0xFA, 0xFA, 0xFA));
        resources["MaterialDesignBody"] = new SolidColorBrush(dark ? Colors.White : Color.FromRgb(0x21, 0x21, 0x21));
        resources["PrimaryHueMidBrush"] = new SolidColorBrush(theme.PrimaryColor);
    }
}
