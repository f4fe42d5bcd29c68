// Stand-in for MaterialDesignColors (not served here): named swatches whose colours are kept as
// text, so that reading them loads no WPF type.
using System.Collections.Generic;

namespace MaterialDesignColors
{
    public class Swatch
    {
        public Swatch(string name, string primaryColor, string accentColor)
        {
            Name = name;
            PrimaryColor = primaryColor;
            AccentColor = accentColor;
        }

        public string Name { get; }

        /// <summary>The primary colour as "#RRGGBB".</summary>
        public string PrimaryColor { get; }

        /// <summary>The accent colour as "#RRGGBB".</summary>
        public string AccentColor { get; }
    }

    public class SwatchesProvider
    {
        public IEnumerable<Swatch> Swatches { get; } = new[]
        {
            new Swatch("red", "#F44336", "#FF5252"),
            new Swatch("pink", "#E91E63", "#FF4081"),
            new Swatch("purple", "#9C27B0", "#E040FB"),
            new Swatch("indigo", "#3F51B5", "#536DFE"),
            new Swatch("blue", "#2196F3", "#448AFF"),
            new Swatch("teal", "#009688", "#64FFDA"),
            new Swatch("green", "#4CAF50", "#69F0AE"),
            new Swatch("amber", "#FFC107", "#FFD740"),
            new Swatch("orange", "#FF9800", "#FFAB40"),
            new Swatch("grey", "#9E9E9E", "#BDBDBD")
        };
    }
}
