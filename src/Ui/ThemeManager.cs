/*
 * Holds the global theme state: the shared Accent brush, the current accent colour and name, the
 * glass toggle and an animation speed factor. ApplyTheme and ApplyGlass update this state and then
 * raise ColorChanged or GlassChanged. The animation helpers divide every duration by Speed and
 * fall back to instant changes when Speed is near zero.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace HugeLauncher.Ui
{
    internal static class ThemeManager
    {
        /// <summary>
        /// Controls that paint with this one shared brush follow theme changes without needing an
        /// event.
        /// </summary>
        public static readonly SolidColorBrush Accent = new SolidColorBrush(Palette.Green);
        public static Color CurrentColor = Palette.Green;
        public static string CurrentName = "绿";
        public static double Speed = 1.0;

        public static bool LiquidGlass { get { return Glass.On; } }

        public static event EventHandler GlassChanged;

        public static void ApplyGlass(bool on)
        {
            // Setting the same value again raises no event.
            if (Glass.On == on) return;
            Glass.On = on;
            var h = GlassChanged;
            if (h != null) h(null, EventArgs.Empty);
        }

        public static event EventHandler ColorChanged;

        // 控件订阅主题事件：在界面上时挂着，卸下即退订（静态事件不再把控件留在内存里）；
        // 重新装上时再订阅，并补上卸下期间错过的玻璃 / 主题色切换。
        public static void SubscribeWhileLoaded(FrameworkElement el, EventHandler onGlass, EventHandler onColor)
        {
            GlassChanged += onGlass; ColorChanged += onColor;
            // away stays false until the first Unloaded, so a Loaded arriving before any unload
            // does not add the handlers a second time. The glass state and colour captured at
            // unload are later compared with the current ones.
            bool away = false, awayGlass = false;
            Color awayColor = CurrentColor;
            el.Unloaded += delegate
            {
                GlassChanged -= onGlass; ColorChanged -= onColor;
                away = true; awayGlass = Glass.On; awayColor = CurrentColor;
            };
            el.Loaded += delegate
            {
                if (!away) return;
                away = false;
                GlassChanged += onGlass; ColorChanged += onColor;
                if (onGlass != null && awayGlass != Glass.On) onGlass(null, EventArgs.Empty);
                if (onColor != null && awayColor != CurrentColor) onColor(null, EventArgs.Empty);
            };
        }

        public static bool IsValidHex(string s)
        {
            // Accepts exactly "#RRGGBB" with hex digits in either case; alpha and the three-digit
            // form are rejected.
            if (string.IsNullOrEmpty(s) || s.Length != 7 || s[0] != '#') return false;
            for (int i = 1; i < 7; i++) if (!Uri.IsHexDigit(s[i])) return false;
            return true;
        }

        /// <summary>
        /// Hex strings win over names: "#4F8FDF" gives (79, 143, 223). Unknown names, null and
        /// empty fall through to green.
        /// </summary>
        public static Color ColorFor(string name)
        {
            if (IsValidHex(name))
                return Color.FromRgb(System.Convert.ToByte(name.Substring(1, 2), 16),
                                     System.Convert.ToByte(name.Substring(3, 2), 16),
                                     System.Convert.ToByte(name.Substring(5, 2), 16));
            switch (name)
            {
                case "蓝": return Color.FromRgb(79, 143, 223);
                case "紫": return Color.FromRgb(155, 107, 211);
                case "橙": return Color.FromRgb(224, 138, 60);
                case "红": return Palette.Red;
                case "白": return Color.FromRgb(232, 232, 232);
                default:   return Palette.Green;
            }
        }

        public static void ApplyTheme(string name)
        {
            CurrentName = name;
            CurrentColor = ColorFor(name);
            // CurrentColor changes at once, even while Accent is still animating toward it.
            if (AnimOn)
            {
                var a = new ColorAnimation(CurrentColor, Dur(300));
                Accent.BeginAnimation(SolidColorBrush.ColorProperty, a);
            }
            else
            {
                Accent.BeginAnimation(SolidColorBrush.ColorProperty, null); // 先放掉上次动画保持的值
                Accent.Color = CurrentColor;
            }
            var h = ColorChanged;
            if (h != null) h(null, EventArgs.Empty);
        }

        public static bool AnimOn { get { return Speed > 0.01; } }

        public static Duration Dur(double ms)
        {
            if (!AnimOn) return new Duration(TimeSpan.Zero);
            // Speed divides the base time: with Speed 2, Dur(300) lasts 150 ms. With animation
            // off, every duration is zero.
            return new Duration(TimeSpan.FromMilliseconds(ms / Speed));
        }

        public static void AnimateColor(SolidColorBrush brush, Color to, double ms)
        {
            // Frozen brushes can be neither changed nor animated, so they are left as they are.
            if (brush.IsFrozen) return;
            if (!AnimOn || ms <= 0)
            {
                brush.BeginAnimation(SolidColorBrush.ColorProperty, null);
                brush.Color = to;
                return;
            }
            brush.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation(to, Dur(ms)));
        }

        public static void AnimateDouble(System.Windows.DependencyObject target,
            System.Windows.DependencyProperty prop, double to, double ms)
        {
            var an = target as System.Windows.Media.Animation.IAnimatable;
            // Targets that cannot run animations are skipped without an error.
            if (an == null) return;
            if (!AnimOn || ms <= 0)
            {
                an.BeginAnimation(prop, null);
                target.SetValue(prop, to);
                return;
            }
            an.BeginAnimation(prop, new DoubleAnimation(to, Dur(ms)));
        }
    }
}
