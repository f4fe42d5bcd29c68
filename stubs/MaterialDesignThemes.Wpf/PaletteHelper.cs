// Stand-in for MaterialDesignThemes.Wpf (not served here): replaces the application's primary and
// accent brushes, which the views use as dynamic resources.
using System.Windows;
using System.Windows.Media;
using MaterialDesignColors;

namespace MaterialDesignThemes.Wpf
{
    public class PaletteHelper
    {
        public const string PrimaryBrush = "PrimaryHueMidBrush";
        public const string AccentBrush = "SecondaryAccentBrush";

        public void ReplacePrimaryColor(Swatch swatch)
        {
            Replace(PrimaryBrush, swatch.PrimaryColor);
        }

        public void ReplaceAccentColor(Swatch swatch)
        {
            Replace(AccentBrush, swatch.AccentColor);
        }

        private static void Replace(string key, string color)
        {
            Application.Current.Resources[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        }
    }
}
