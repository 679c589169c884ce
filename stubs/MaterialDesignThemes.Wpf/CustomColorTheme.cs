// Stands in for MaterialDesignThemes.Wpf's CustomColorTheme and BaseTheme (the package is not served by the NuGet
// registry): a resource dictionary that holds the brushes of a colour theme, built from a base theme (light or dark
// paper and body text) and the primary and secondary colours. Themes/MaterialDesignTheme.Defaults.xaml styles the
// common controls with these brushes.
using System.Windows;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf
{
    public enum BaseTheme
    {
        Light,
        Dark
    }

    public class CustomColorTheme : ResourceDictionary
    {
        private BaseTheme _baseTheme;
        private Color _primaryColor;
        private Color _secondaryColor;

        public BaseTheme BaseTheme { get { return _baseTheme; } set { _baseTheme = value; Apply(); } }
        public Color PrimaryColor { get { return _primaryColor; } set { _primaryColor = value; Apply(); } }
        public Color SecondaryColor { get { return _secondaryColor; } set { _secondaryColor = value; Apply(); } }

        private void Apply()
        {
            bool dark = _baseTheme == BaseTheme.Dark;
            this["PrimaryBrush"] = new SolidColorBrush(_primaryColor);
            this["SecondaryBrush"] = new SolidColorBrush(_secondaryColor);
            this["PaperBrush"] = new SolidColorBrush(dark ? Color.FromRgb(0x30, 0x30, 0x30) : Color.FromRgb(0xFA, 0xFA, 0xFA));
            this["BodyBrush"] = new SolidColorBrush(dark ? Colors.White : Color.FromArgb(0xDD, 0, 0, 0));
        }
    }
}
