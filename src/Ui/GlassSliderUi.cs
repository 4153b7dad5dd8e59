/*
 * Three WPF controls are defined here: a scroll viewer that eases wheel scrolling and springs its
 * content past the ends, a horizontal slider whose thumb is animated by springs, and a tab strip
 * with underline headers. The scroll viewer and the slider pass a target and an apply callback to
 * SpringEngine.Go, and the callback writes the value it receives into transforms or sizes.
 * ThemeManager.AnimOn and Glass.On pick between plain and animated or glass behavior at run time.
 * The slider and the tabs take their colors from ThemeManager and Palette.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace HugeLauncher.Ui
{
    /// <summary>
    /// A wheel notch only moves targetOffset, and a 15 ms timer then closes part of the gap to it
    /// on each tick.
    /// </summary>
    internal class SmoothScrollViewer : ScrollViewer
    {
        /// <summary>
        /// Each wheel event and each ScrollChanged while the timer is idle overwrites this with
        /// VerticalOffset, so -1 is never scrolled to.
        /// </summary>
        private double targetOffset = -1;
        private System.Windows.Threading.DispatcherTimer timer;

        public SmoothScrollViewer()
        {
            // Rubber-band beyond the edges.
            rubber = new Spring(0) { Stiffness = 190, Damping = 14 };
            timer = new System.Windows.Threading.DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(15);
            timer.Tick += OnTick;
            rubberIdle = new System.Windows.Threading.DispatcherTimer();
            rubberIdle.Interval = TimeSpan.FromMilliseconds(140);
            rubberIdle.Tick += (s, e) => { rubberIdle.Stop(); SpringEngine.Go(rubber, 0, ApplyRubber); };
            // Keeps the target in step with scrolls that do not come from the wheel, such as
            // scrollbar drags. It also lowers the target when the content shrinks, because OnTick
            // could otherwise never get within half a pixel of an offset it cannot reach, and the
            // timer would keep running.
            ScrollChanged += (s, e) =>
            {
                if (!timer.IsEnabled) targetOffset = VerticalOffset;
                if (targetOffset > ScrollableHeight) targetOffset = ScrollableHeight;
            };
        }

        private Spring rubber;
        private TranslateTransform rubberTf;
        private System.Windows.Threading.DispatcherTimer rubberIdle;
        /// <summary>
        /// Shifts the content by -v, so a positive spring value (overscroll past the bottom) lifts
        /// the content. A transform is created only when the content has none, and any other
        /// transform already on the content is left in place.
        /// </summary>
        private void ApplyRubber(double v, double velocity)
        {
            FrameworkElement fe = Content as FrameworkElement;
            if (fe == null) return;
            TranslateTransform tt = fe.RenderTransform as TranslateTransform;
            if (tt == null)
            {
                if (fe.RenderTransform != null) return;
                tt = new TranslateTransform();
                rubberTf = tt;
                fe.RenderTransform = tt;
            }
            tt.Y = -v;
        }

        /// <summary>
        /// Each unit of Delta moves the target 0.6 px, so a notch of 120 scrolls 72 px, upward for
        /// a positive Delta.
        /// </summary>
        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            if (!ThemeManager.AnimOn) { base.OnMouseWheel(e); return; }
            e.Handled = true;
            if (!timer.IsEnabled) targetOffset = VerticalOffset;

            double raw = targetOffset - e.Delta * 0.6;
            double clamped = raw;
            if (clamped < 0) clamped = 0;
            if (clamped > ScrollableHeight) clamped = ScrollableHeight;
            targetOffset = clamped;

            // Overscroll adds 35% of the overshoot to the current rubber target. At the top, a raw
            // target of -40 gives a push of -14, and repeated notches pile up until the ±48 cap.
            if (Glass.On && raw != clamped)
            {
                double push = (raw - clamped) * 0.35;
                double t = rubber.Target + push;
                if (t > 48) t = 48;
                if (t < -48) t = -48;
                SpringEngine.Go(rubber, t, ApplyRubber);
                rubberIdle.Stop(); rubberIdle.Start();
            }

            timer.Start();
        }

        /// <summary>
        /// Each tick covers 22% of the remaining distance. A gap of 72 px shrinks to 56.16 after
        /// one tick. Once the gap is under 0.5 px, the tick lands exactly on the target and stops
        /// the timer.
        /// </summary>
        private void OnTick(object sender, EventArgs e)
        {
            double diff = targetOffset - VerticalOffset;
            if (Math.Abs(diff) < .5)
            {
                ScrollToVerticalOffset(targetOffset);
                timer.Stop();
            }
            else
            {
                ScrollToVerticalOffset(VerticalOffset + diff * 0.22);
            }
        }
    }

    // Horizontal slider with a liquid-glass thumb. Works unthemed too, so
    // Liquid Glass can be layered in and out with an instant theme switch.
    internal class GlassSlider : UserControl
    {
        /// <summary>
        /// Both sizes are in device-independent pixels. The thumb moves over the control width
        /// minus ThumbD.
        /// </summary>
        private const double ThumbD = 22, TrackH = 4;
        /// <summary>
        /// The value as it was rounded and clamped when set. Later changes to Minimum or Maximum do
        /// not re-clamp it.
        /// </summary>
        private double val;
        public event EventHandler ValueChanged;

        /// <summary>
        /// Plain auto properties. Changing the range or tick settings neither moves the thumb nor
        /// raises ValueChanged until Value is set again or the control is resized.
        /// </summary>
        public double Minimum
        {
            get;
            set;
        }
        public double Maximum
        {
            get;
            set;
        }
        public double TickFrequency
        {
            get;
            set;
        }
        public bool IsSnapToTickEnabled
        {
            get;
            set;
        }

        private readonly Canvas canvas;
        private readonly SquircleBorder track, fill;
        private readonly SolidColorBrush fillBrush;
        private readonly Border thumb;
        private readonly SolidColorBrush thumbBrush;
        private Border thumbRings;
        private readonly TranslateTransform thumbTf;
        private readonly ScaleTransform thumbScale;
        /// <summary>
        /// posSpring holds the thumb's left offset in pixels. sizeSpring holds its scale, which is
        /// 1 at rest and 1.22 while pressed.
        /// </summary>
        private readonly Spring posSpring, sizeSpring;
        private bool dragging, thumbGlass;
        /// <summary>
        /// sizeK follows sizeSpring and the jelly terms follow drag velocity. ComposeThumbScale
        /// adds them together.
        /// </summary>
        private double sizeK = 1, jellyKx = 0, jellyKy = 0;

        public GlassSlider()
        {
            Minimum = 0; Maximum = 100; TickFrequency = 0; IsSnapToTickEnabled = false;
            Height = 28;
            posSpring = new Spring(0) { Stiffness = 210, Damping = 17 };
            sizeSpring = new Spring(1) { Stiffness = 320, Damping = 13 };

            canvas = new Canvas();
            canvas.ClipToBounds = false;
            track = new SquircleBorder();
            track.Height = TrackH;
            track.CornerRadius = new CornerRadius(TrackH / 2);
            fill = new SquircleBorder();
            fill.Height = TrackH;
            fill.CornerRadius = new CornerRadius(TrackH / 2);
            fill.HorizontalAlignment = HorizontalAlignment.Left;
            fillBrush = Palette.B(ThemeManager.CurrentColor);
            // Light theme handler that only retints the fill, using 215 alpha in glass mode and
            // the plain theme color otherwise.
            EventHandler recolor = (s, e) =>
            {
                Color c = ThemeManager.CurrentColor;
                fillBrush.Color = Glass.On ? Color.FromArgb(215, c.R, c.G, c.B) : c;
            };

            thumb = new Border();
            thumb.Width = ThumbD;
            thumb.Height = ThumbD;
            thumb.CornerRadius = new CornerRadius(ThumbD / 2);
            thumbTf = new TranslateTransform(0, 0);
            thumbScale = new ScaleTransform(1, 1);
            TransformGroup tg = new TransformGroup();
            tg.Children.Add(thumbScale);
            tg.Children.Add(thumbTf);
            thumb.RenderTransform = tg;
            thumb.RenderTransformOrigin = new Point(.5, .5);
            thumb.Cursor = Cursors.Hand;
            thumbBrush = Palette.B(Colors.White);
            thumb.Background = thumbBrush;
            // Turns the glass press look on. The same press then bubbles to OnDown on the control,
            // and OnUp turns the look off.
            thumb.MouseLeftButtonDown += (s, e) => SetThumbGlass(true);
            BuildFace();

            // The thumb sits on its own unclipped canvas in the same Grid cell as the track
            // canvas, so it draws above the track and can overhang the ends.
            Canvas thumbLayer = new Canvas(); thumbLayer.ClipToBounds = false;
            Grid host = new Grid();
            host.Children.Add(canvas);
            host.Children.Add(thumbLayer);
            canvas.Children.Add(track);
            canvas.Children.Add(fill);
            thumbLayer.Children.Add(thumb);
            Content = host;
            // The first handler rebuilds the whole face, while recolor only retints the fill.
            ThemeManager.SubscribeWhileLoaded(this, (s, e) =>
            {
                BuildFace();
            }, recolor);
            // A new width changes Travel, so the thumb jumps to its new spot without animating.
            SizeChanged += (s, e) =>
            {
                LayoutFace();
                SnapThumb();
            };
            MouseLeftButtonDown += OnDown;
            MouseMove += OnMove;
            MouseLeftButtonUp += OnUp;
            MouseWheel += OnWheel;
        }

        /// <summary>
        /// In glass mode the thumb shows the lens rings from Glass.LensRings over a white backing,
        /// and its own background is cleared. In plain mode it is a solid disc in the text color.
        /// Both paths reset the press state and the borders, then lay out again.
        /// </summary>
        private void BuildFace()
        {
            if (Glass.On)
            {
                track.Background = Glass.SimulatedFace(.05);
                track.BorderBrush = Glass.Edge();
                track.BorderThickness = new Thickness(1);
                Color c = ThemeManager.CurrentColor;
                fillBrush.Color = Color.FromArgb(215, c.R, c.G, c.B);
                thumbBrush.Color = Colors.White;
                Grid faceHost;
                thumbRings = Glass.LensRings(canvas, 100, TrackH, out faceHost);
                if (thumbRings != null)
                {
                    SquircleBorder backing = new SquircleBorder();
                    backing.CornerRadius = new CornerRadius(100);
                    backing.Background = thumbBrush;
                    backing.IsHitTestVisible = false;
                    faceHost.Children.Add(backing);
                    thumb.Child = thumbRings;
                }
                else thumb.Child = null;
            }
            else
            {
                track.Background = Palette.B(Palette.Line);
                track.BorderThickness = new Thickness(0);
                fillBrush.Color = ThemeManager.CurrentColor;
                thumbBrush.Color = Palette.Text;
                thumb.Effect = null; thumb.Child = null; thumbRings = null;
            }
            thumb.Background = Glass.On ? null : thumbBrush;
            // thumbBrush is white again here, so the next SetThumbGlass(true) starts its fade from
            // the rest color.
            thumbGlass = false;
            thumb.BorderBrush = null;
            thumb.BorderThickness = new Thickness(0);
            if (thumbRings != null)
            {
                thumbRings.BorderBrush = null;
                thumbRings.BorderThickness = new Thickness(0);
            }
            fill.Background = fillBrush;
            LayoutFace();
        }

        private void LayoutFace()
        {
            double w = ActualWidth;
            // Skips layout before the control has a usable width. An unmeasured height falls back
            // to the 28 px default.
            if (w < 10) return;
            double h = ActualHeight;
            if (h < TrackH) h = 28;
            track.Width = w;
            fill.Width = ThumbX() + ThumbD / 2;
            Canvas.SetTop(track, (h - TrackH) / 2);
            Canvas.SetTop(fill, (h - TrackH) / 2);
            // Left stays at 0 because the horizontal position lives in thumbTf.X, which the
            // springs drive.
            Canvas.SetLeft(thumb, 0);
            Canvas.SetTop(thumb, (h - ThumbD) / 2);
        }

        /// <summary>
        /// Never returns less than 1, which keeps the division in XToValue finite. A 222 px wide
        /// slider has 200 px of travel.
        /// </summary>
        private double Travel()
        {
            double w = ActualWidth - ThumbD;
            return w > 1 ? w : 1;
        }

        /// <summary>
        /// With a range of 0 to 100 and 200 px of travel, a value of 25 maps to x = 50. Values
        /// outside the range pin to the ends.
        /// </summary>
        private double ValueToX(double v)
        {
            double r = (v - Minimum) / (Maximum - Minimum);
            if (r < 0) r = 0;
            if (r > 1) r = 1;
            return r * Travel();
        }

        /// <summary>
        /// x = 57 over 200 px of travel gives r = 0.285 and a value of 28.5. With snapping on and
        /// TickFrequency 10, that rounds to 30, and the result is clamped into range again
        /// afterward.
        /// </summary>
        private double XToValue(double x)
        {
            double r = x / Travel();
            if (r < 0) r = 0;
            if (r > 1) r = 1;
            double v = Minimum + r * (Maximum - Minimum);
            if (IsSnapToTickEnabled && TickFrequency > 0) v = Math.Round(v / TickFrequency) * TickFrequency;
            if (v < Minimum) v = Minimum;
            if (v > Maximum) v = Maximum;
            return v;
        }

        private double ThumbX()
        {
            return posSpring.Value;
        }

        private void ComposeThumbScale()
        {
            // Widening X while flattening Y gives the thumb a stretched look in proportion to its
            // speed.
            thumbScale.ScaleX = sizeK + jellyKx;
            thumbScale.ScaleY = sizeK + jellyKy;
        }

        /// <summary>
        /// The fill always reaches the thumb center. A velocity of 300 gives j = 0.105, so the
        /// thumb is 10.5% wider and 6.3% shorter. j is capped at 0.18.
        /// </summary>
        private void ApplyPos(double v, double velocity)
        {
            thumbTf.X = v;
            fill.Width = Math.Max(0, v + ThumbD / 2);
            double j = Math.Min(.18, Math.Abs(velocity) * .00035);
            jellyKx = j; jellyKy = -j * .6;
            ComposeThumbScale();
        }

        private void ApplySize(double v, double velocity)
        {
            sizeK = v;
            ComposeThumbScale();
        }

        /// <summary>
        /// Moves the spring, transform and fill at once, because SnapTo runs no apply callback.
        /// </summary>
        private void SnapThumb()
        {
            posSpring.SnapTo(ValueToX(val));
            thumbTf.X = posSpring.Value;
            fill.Width = posSpring.Value + ThumbD / 2;
        }

        /// <summary>
        /// Uses the same rounding and clamping as XToValue. Setting an equal value returns early,
        /// so ValueChanged fires only on real changes. While dragging, OnMove places the thumb
        /// itself, so no spring is started.
        /// </summary>
        public double Value
        {
            get { return val; }
            set
            {
                double v = value;
                if (IsSnapToTickEnabled && TickFrequency > 0) v = Math.Round(v / TickFrequency) * TickFrequency;
                if (v < Minimum) v = Minimum;
                if (v > Maximum) v = Maximum;
                if (v == val) return;
                val = v;
                if (!dragging) SpringEngine.Go(posSpring, ValueToX(val), ApplyPos);
                if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// A press within one thumb width of the thumb counts as a grab and keeps the value. A
        /// press anywhere else jumps the value there. dragging is set only after that jump, so the
        /// Value setter still animates the thumb to the clicked spot.
        /// </summary>
        private void OnDown(object sender, MouseButtonEventArgs e)
        {
            Focus();
            CaptureMouse();
            SpringEngine.Go(sizeSpring, 1.22, ApplySize);
            double x = e.GetPosition(this).X - ThumbD / 2;
            bool grabbing = Math.Abs(x - thumbTf.X) < ThumbD;
            if (!grabbing) Value = XToValue(x);
            dragging = true;
            e.Handled = true;
        }

        /// <summary>
        /// The thumb follows the pointer directly, but beyond the ends it moves at 30% of the
        /// overshoot, capped at 6 px. Ten pixels past the left edge draws it at -3. The value uses
        /// the unclamped x, which XToValue clamps. SnapTo keeps the spring in step, so the release
        /// animation starts from where the thumb is drawn.
        /// </summary>
        private void OnMove(object sender, MouseEventArgs e)
        {
            if (!dragging) return;
            double x = e.GetPosition(this).X - ThumbD / 2;
            double x2 = x;
            if (x2 < 0) x2 = Math.Max(-6, x2 * .3);
            double trav = Travel();
            if (x2 > trav) x2 = trav + Math.Min(6, (x2 - trav) * .3);
            posSpring.SnapTo(x2);
            thumbTf.X = x2;
            fill.Width = Math.Max(0, x2 + ThumbD / 2);
            Value = XToValue(x);
            e.Handled = true;
        }

        /// <summary>
        /// Springs the thumb back to the position of the snapped value, which removes any edge
        /// overshoot or gap left by tick rounding.
        /// </summary>
        private void OnUp(object sender, MouseButtonEventArgs e)
        {
            if (!dragging) return;
            dragging = false;
            ReleaseMouseCapture();
            SetThumbGlass(false);
            SpringEngine.Go(sizeSpring, 1, ApplySize);
            SpringEngine.Go(posSpring, ValueToX(val), ApplyPos);
            e.Handled = true;
        }

        /// <summary>
        /// Does nothing outside glass mode or when the state is unchanged. The brush fade uses a
        /// key built from this instance's hash code, and it fades to 92 alpha when pressed and back
        /// to opaque white on release.
        /// </summary>
        private void SetThumbGlass(bool on)
        {
            if (!Glass.On || thumbGlass == on) return;
            thumbGlass = on;
            Ani.Start("gst" + GetHashCode(), Ani.AaColor(thumbBrush,
                on ? Color.FromArgb(92, 255, 255, 255) : Colors.White, 120, 0));
            if (thumbRings != null)
            {
                thumbRings.BorderBrush = on ? Glass.Edge() : null;
                thumbRings.BorderThickness = new Thickness(on ? 1 : 0);
            }
        }

        /// <summary>
        /// Without ticks, each notch moves a twentieth of the range, so 5 on a 0 to 100 slider. The
        /// Value setter clamps the result.
        /// </summary>
        private void OnWheel(object sender, MouseWheelEventArgs e)
        {
            double step = TickFrequency > 0 ? TickFrequency : (Maximum - Minimum) / 20.0;
            Value = val + (e.Delta > 0 ? step : -step);
            e.Handled = true;
        }
    }

    // Underline-style tabs.
    internal class DarkTabControl : UserControl
    {
        /// <summary>
        /// One entry per tab: the header text and underline to restyle, and the element shown when
        /// the tab is selected.
        /// </summary>
        private class TabDef
        {
            public TextBlock HeadText;
            public Border Indicator;
            public UIElement Content;
        }

        private StackPanel headRow;
        private ContentControl body;
        private List<TabDef> tabs = new List<TabDef>();
        /// <summary>
        /// Stays -1 until the first tab is added, so hover styling then applies to every header.
        /// </summary>
        private int selected = -1;

        public DarkTabControl()
        {
            var outer = new Grid();
            outer.RowDefinitions.Add(UiHelpers.AutoRow());
            outer.RowDefinitions.Add(UiHelpers.StarRow());
            headRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 0, 0, 0) };
            body = new ContentControl();
            Grid.SetRow(body, 1);
            outer.Children.Add(headRow);
            outer.Children.Add(body);
            Content = outer;
        }

        /// <summary>
        /// idx is captured per tab as its position at the time it is added, so clicks and hover
        /// refer to that slot. Adding the first tab selects it at once.
        /// </summary>
        public void AddTab(string header, UIElement content)
        {
            var def = new TabDef();
            def.Content = content;

            var txt = new TextBlock { Text = header, FontSize = 13, Foreground = Palette.B(Palette.Dim) };
            var ind = new Border { Height = 2, Background = ThemeManager.Accent, Margin = new Thickness(0, 4, 0, 0), Visibility = Visibility.Collapsed };
            var panel = new StackPanel();
            panel.Children.Add(txt);
            panel.Children.Add(ind);
            var btn = new Border { Padding = new Thickness(14, 8, 14, 6), Child = panel, Cursor = Cursors.Hand };
            def.HeadText = txt;
            def.Indicator = ind;
            int idx = tabs.Count;
            btn.MouseLeftButtonUp += (s, e) => Select(idx);
            // Hover brightens only headers that are not selected, so the selected header keeps its
            // styling.
            btn.MouseEnter += (s, e) => { if (idx != selected) txt.Foreground = Palette.B(Palette.Text); };
            btn.MouseLeave += (s, e) => { if (idx != selected) txt.Foreground = Palette.B(Palette.Dim); };
            headRow.Children.Add(btn);
            tabs.Add(def);
            if (tabs.Count == 1) Select(0);
        }

        /// <summary>
        /// Indices out of range are ignored. Selecting the current tab again replays the entry
        /// animation. The body starts transparent and 8 px down, then is animated under the key
        /// "tabbody", a literal that is the same for every instance.
        /// </summary>
        public void Select(int idx)
        {
            if (idx < 0 || idx >= tabs.Count) return;
            selected = idx;
            for (int i = 0; i < tabs.Count; i++)
            {
                bool on = i == idx;
                tabs[i].HeadText.Foreground = Palette.B(on ? Palette.Text : Palette.Dim);
                tabs[i].HeadText.FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal;
                tabs[i].Indicator.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            }
            body.Content = tabs[idx].Content;
            body.Opacity = 0;
            Ani.Ts(body).Y = 8;
            Ani.Start("tabbody",
                Ani.AaOpacity(body, 1, 120, null, 0),
                Ani.AaY(body, -8, 250, new AniEaseOutFluent(3), 0));
        }
    }
}
