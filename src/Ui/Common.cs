/*
 * Fixed RGB colours and small factories for the code-built WPF interface. Palette holds the colour
 * constants, wraps them in brushes, lightens them and builds the window background gradient.
 * UiHelpers returns auto-sized and star-sized grid rows and columns.
 */
using System.Windows.Media;

namespace HugeLauncher.Ui
{
    internal static class Palette
    {
        public static readonly Color BgTop    = Color.FromRgb(27, 30, 39);
        public static readonly Color BgBottom = Color.FromRgb(20, 22, 29);
        public static readonly Color Panel    = Color.FromRgb(32, 35, 45);
        public static readonly Color Input    = Color.FromRgb(0, 0, 0);
        public static readonly Color Btn      = Color.FromRgb(42, 46, 58);
        public static readonly Color BtnHover = Color.FromRgb(53, 58, 73);
        public static readonly Color Text     = Color.FromRgb(232, 232, 232);
        public static readonly Color Dim      = Color.FromRgb(138, 144, 160);
        public static readonly Color Line     = Color.FromRgb(58, 63, 78);
        public static readonly Color Green    = Color.FromRgb(85, 196, 90);
        public static readonly Color Yellow   = Color.FromRgb(224, 197, 60);
        public static readonly Color Red      = Color.FromRgb(217, 83, 79);
        public static readonly Color Dark     = Color.FromRgb(20, 22, 29);

        /// <summary>
        /// Returns a new, unfrozen brush on each call, so a caller may animate or change it without
        /// affecting anyone else who uses the same colour.
        /// </summary>
        public static SolidColorBrush B(Color c) { return new SolidColorBrush(c); }

        /// <summary>
        /// Moves each channel toward 255 by the fraction f and returns an opaque colour. For Panel
        /// (32, 35, 45) with f = 0.5, red becomes 32 + 223 × 0.5 = 143.5, which the byte cast
        /// truncates to 143. f = 0 returns the colour unchanged and f = 1 gives white.
        /// </summary>
        public static Color Lighten(Color c, double f)
        {
            byte r = (byte)System.Math.Min(255, c.R + (255 - c.R) * f);
            byte g = (byte)System.Math.Min(255, c.G + (255 - c.G) * f);
            byte b = (byte)System.Math.Min(255, c.B + (255 - c.B) * f);
            return Color.FromRgb(r, g, b);
        }

        /// <summary>
        /// Builds a vertical gradient from BgTop at the top edge to BgBottom at the bottom. It uses
        /// relative coordinates, so it stretches to any element size.
        /// </summary>
        public static LinearGradientBrush WindowBg()
        {
            return new LinearGradientBrush
            {
                StartPoint = new System.Windows.Point(0, 0),
                EndPoint = new System.Windows.Point(0, 1),
                GradientStops = {
                    new GradientStop(BgTop, 0),
                    new GradientStop(BgBottom, 1)
                }
            };
        }
    }

    internal static class UiHelpers
    {
        public static System.Windows.Controls.RowDefinition AutoRow()
        {
            return new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto };
        }
        public static System.Windows.Controls.RowDefinition StarRow()
        {
            return new System.Windows.Controls.RowDefinition { Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) };
        }
        public static System.Windows.Controls.ColumnDefinition AutoCol()
        {
            return new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto };
        }
        public static System.Windows.Controls.ColumnDefinition StarCol()
        {
            return new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) };
        }
    }
}
