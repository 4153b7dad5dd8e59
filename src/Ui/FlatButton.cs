/*
 * Two WPF controls build their visual trees in code and rebuild them through BuildFace whenever
 * the theme changes or a shape-related property is set. FlatButton wraps a label in a face that is
 * either a plain Border or, when Glass.On, a layered capsule over a real or simulated lens. Its
 * bgBrush and fgBrush are recoloured in place by hover, press and checked state. MiniCheckBox is a
 * draggable spring-driven switch when SwitchMode holds, and a tick box otherwise. Both route state
 * through SetChecked, which raises their event only when asked and when the state actually flips;
 * input is gated by an enabledFlag rather than IsEnabled.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace HugeLauncher.Ui
{
    // 扁平按钮：普通 / 切换 / 单选三种用法；玻璃外观下画成半透明胶囊。
    internal class FlatButton : UserControl
    {
        public event EventHandler Click;
        public event EventHandler CheckedChanged;

        Decorator face;
        TextBlock label;
        /// <summary>
        /// bgBrush and fgBrush are created once, and afterwards only their Color changes, so every
        /// rebuilt face and the label point at the same brushes and colour animations keep
        /// targeting the same objects across rebuilds.
        /// </summary>
        SolidColorBrush bgBrush;
        SolidColorBrush fgBrush;
        ScaleTransform scale;
        Border sheenLayer;
        /// <summary>
        /// padBox is whichever element currently carries the padding (the face itself, or an inner
        /// Border in the glass capsule), so ReapplyPadding can change padding without a rebuild.
        /// </summary>
        Border padBox;
        Color normalBg, hoverBg, normalFg, hoverFg;
        bool toggleMode;
        bool radioMode;
        bool isChecked;
        /// <summary>
        /// A per-instance key: "c" is appended for colour animations, and the bare key is used for
        /// the non-glass press scale.
        /// </summary>
        string aniKey;
        /// <summary>
        /// Drives the uniform scale of the face in glass mode, starting at rest at 1.0.
        /// </summary>
        Spring pressSpring;
        /// <summary>
        /// Selects the real lens path in BuildFace only together with GlassSource; it has no setter
        /// logic, so it takes effect on the next rebuild.
        /// </summary>
        public bool GlassFixed;
        Visual glassSource;
        bool circleInGlass;
        bool tabInGlass;
        Color? customBorder;
        bool enabledFlag = true;
        Thickness pad = new Thickness(14, 7, 14, 7);
        CornerRadius radius = new CornerRadius(5);

        // 镜头底图：GlassFixed 时用它作玻璃折射源。
        public Visual GlassSource { get { return glassSource; } set { glassSource = value; if (face != null && Glass.On) BuildFace(); } }
        public bool CircleInGlass { get { return circleInGlass; } set { if (circleInGlass == value) return; circleInGlass = value; if (face != null) BuildFace(); } }
        // TabInGlass：玻璃外观下跳过所有玻璃包装，face 变成纯文字 Border。
        public bool TabInGlass { get { return tabInGlass; } set { if (tabInGlass == value) return; tabInGlass = value; if (face != null) BuildFace(); } }

        public FlatButton(string text)
        {
            normalBg = Palette.Btn;
            hoverBg = Palette.BtnHover;
            normalFg = Palette.Text;
            hoverFg = Palette.Text;
            bgBrush = Palette.B(normalBg);
            fgBrush = Palette.B(normalFg);
            aniKey = "fb" + GetHashCode();
            pressSpring = new Spring(1.0) { Stiffness = 300, Damping = 13 };
            label = new TextBlock
            {
                Text = text, Foreground = fgBrush, FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            scale = new ScaleTransform(1, 1);
            // The label and the scale transform must exist before BuildFace, which reparents the
            // label and attaches scale to the new face.
            BuildFace();
            this.Cursor = Cursors.Hand;
            this.MouseEnter += OnMouseEnter;
            this.MouseLeave += OnMouseLeave;
            this.MouseLeftButtonDown += OnDown;
            this.MouseLeftButtonUp += OnUp;
            // Registers BuildFace with ThemeManager so a theme change re-runs the whole
            // construction with the current Glass.On.
            ThemeManager.SubscribeWhileLoaded(this, delegate { BuildFace(); }, null);
        }

        // 玻璃外观下的填充色：按钮默认色更透明，其他颜色半透明。
        private Color FaceColor(Color c)
        {
            if (!Glass.On) return c;                 // 非玻璃不套
            if (c.A == 0) return c;                  // 透明普通态不套
            // A colour whose RGB equals Palette.Btn gets alpha 40, and any other colour gets 120
            // whatever its own alpha was; only RGB is compared, so a custom colour matching
            // Palette.Btn also gets 40.
            byte a = (c.R == Palette.Btn.R && c.G == Palette.Btn.G && c.B == Palette.Btn.B) ? (byte)40 : (byte)120;
            return Color.FromArgb(a, c.R, c.G, c.B);
        }

        void BuildFace()
        {
            // A WPF element can have only one parent, so the label is detached from its previous
            // Decorator before it goes into the new face.
            Decorator oldHost = label.Parent as Decorator; if (oldHost != null) oldHost.Child = null;   // 从旧容器摘下 label
            if (Glass.On)
            {
                CornerRadius cr = FaceRadius();
                face = null;
                Grid grid = null;
                // Starts as the capsule radius of 1000 and is replaced by the lens inner radius
                // when LensRings supplies one, so the fill and sheen follow the lens shape.
                double glassFaceR = cr.TopLeft;        // sheen / bgBrush 层的圆角值

                // The tab path builds a bare Border around the label, clears sheenLayer, and
                // repeats the shared tail (radius, scale transform, content, colours) itself
                // before returning, because it skips the grid layering below.
                if (tabInGlass)
                {
                    Border tbFace = new Border();
                    tbFace.Padding = pad;
                    tbFace.Child = label;
                    face = tbFace;
                    sheenLayer = null;
                    padBox = tbFace;
                    ApplyRadius();                                     // 全圆角读 FaceRadius()
                    face.RenderTransform = scale;                      // 按压 spring 仍落本组件
                    face.RenderTransformOrigin = new Point(0.5, 0.5);
                    this.Content = face;
                    RefreshStateColors();
                    return;
                }

                // 有镜头底图时用它作玻璃外壳，否则回退模拟镜头。
                if (GlassFixed && GlassSource != null)
                {
                    Grid trueFace;
                    // LensRings may return null; face then stays null and the simulated lens
                    // branch below is used instead.
                    Border lensRings = Glass.LensRings(GlassSource, cr.TopLeft, Glass.RimMax, out trueFace);
                    if (lensRings != null)
                    {
                        face = lensRings; grid = trueFace;
                        if (trueFace.Tag is double) glassFaceR = (double)trueFace.Tag;    // 镜头内圆角
                    }
                }
                if (face == null)
                {
                    // Fallback glass is an outer SquircleBorder with a simulated edge and a border
                    // (customBorder if SetBorder was called), plus an inner grid holding a
                    // simulated face inset by 2 pixels that ignores hit testing.
                    SquircleBorder ctrl = new SquircleBorder();
                    ctrl.Background = Glass.SimulatedLensEdge();
                    ctrl.BorderBrush = customBorder.HasValue ? Palette.B(customBorder.Value) : Glass.Edge();
                    ctrl.BorderThickness = new Thickness(1);
                    face = ctrl;
                    grid = new Grid();
                    SquircleBorder lensBg = new SquircleBorder();
                    lensBg.Margin = new Thickness(2);
                    lensBg.Background = Glass.SimulatedFace(0.05);
                    lensBg.CornerRadius = cr;
                    lensBg.IsHitTestVisible = false;
                    grid.Children.Add(lensBg);
                    ctrl.Child = grid;
                }
                // Layer order in the grid, bottom to top: state fill (bgBrush), sheen, then the
                // padded label; the fill and the sheen share glassFaceR.
                SquircleBorder pillBg = new SquircleBorder();
                pillBg.Background = bgBrush;
                pillBg.CornerRadius = new CornerRadius(glassFaceR);
                sheenLayer = new SquircleBorder();
                sheenLayer.Background = Glass.Sheen();
                sheenLayer.CornerRadius = new CornerRadius(glassFaceR);
                sheenLayer.IsHitTestVisible = false;
                Border padBorder = new Border();
                padBorder.Padding = this.pad;
                padBorder.Child = label;
                padBox = padBorder;
                grid.Children.Add(pillBg);
                grid.Children.Add(sheenLayer);
                grid.Children.Add(padBorder);
            }
            else
            {
                // The non-glass face is a single Border carrying background, an optional 1-pixel
                // custom border and the padding, so padBox is the face itself.
                Border ctrl = new Border();
                ctrl.Background = bgBrush;
                ctrl.BorderThickness = new Thickness(0);
                ctrl.Padding = pad;
                // 自定义描边
                if (customBorder.HasValue) { ctrl.BorderBrush = Palette.B(customBorder.Value); ctrl.BorderThickness = new Thickness(1); }
                ctrl.Child = label;
                face = ctrl;
                sheenLayer = null;
                padBox = ctrl;
            }
            ApplyRadius();
            // The face gets the persistent scale transform centred on its middle, so the hover and
            // press animations scale it around its centre.
            face.RenderTransform = scale;
            face.RenderTransformOrigin = new Point(0.5, 0.5);
            this.Content = face;
            RefreshStateColors();
        }

        CornerRadius FaceRadius()
        {
            if (!Glass.On) return radius;                       // 非玻璃：设定的圆角
            // In glass mode the set radius is ignored; 1000 is far larger than half the button
            // height, so the ends are rounded into a capsule.
            return new CornerRadius(1000);                      // 玻璃：胶囊形
        }

        void ApplyRadius()
        {
            Border sq = face as Border;
            // A face that is not a Border is left unchanged.
            if (sq != null) sq.CornerRadius = FaceRadius();
        }

        void RefreshStateColors()
        {
            if (isChecked)
            {
                // Checked state overrides the configured colours with the theme colour, at alpha
                // 190 in glass mode, with white text there and Palette.Dark text otherwise.
                bgBrush.Color = Glass.On ? Color.FromArgb(190, ThemeManager.CurrentColor.R, ThemeManager.CurrentColor.G, ThemeManager.CurrentColor.B) : ThemeManager.CurrentColor;
                fgBrush.Color = Glass.On ? Colors.White : Palette.Dark;
            }
            else { bgBrush.Color = FaceColor(normalBg); fgBrush.Color = normalFg; }
        }

        // ── 视觉控制 API ──
        public string Text { get { return label.Text; } set { label.Text = value; } }
        public bool IsChecked { get { return isChecked; } }
        public void SetColors(Color bg, Color hover, Color fg, Color hfg)
        {
            normalBg = bg; hoverBg = hover; normalFg = fg; hoverFg = hfg;
            // While checked, the new colours are only stored; they appear once RefreshStateColors
            // runs after unchecking.
            if (!isChecked) { bgBrush.Color = FaceColor(normalBg); fgBrush.Color = normalFg; }
        }
        /// <summary>
        /// In glass mode the colour is only stored and used by the next BuildFace on the simulated
        /// lens path.
        /// </summary>
        public void SetBorder(Color c) { customBorder = c; Border b = face as Border; if (b != null && !Glass.On) { b.BorderBrush = Palette.B(c); b.BorderThickness = new Thickness(1); } }
        public void SetPadding(Thickness t) { pad = t; ReapplyPadding(); }
        void ReapplyPadding() { if (padBox != null) padBox.Padding = pad; }
        /// <summary>
        /// Has no visible effect in glass mode, because FaceRadius then ignores radius.
        /// </summary>
        public void SetCornerRadius(CornerRadius r) { radius = r; ApplyRadius(); }
        public void SetFontSize(double s) { label.FontSize = s; }
        public void SetBold(bool b) { label.FontWeight = b ? FontWeights.Bold : FontWeights.Normal; }
        /// <summary>
        /// SetToggle makes a click flip the checked state; SetRadio additionally stops a click from
        /// unchecking, so a checked radio stays checked until SetChecked(false) is called from
        /// outside.
        /// </summary>
        public void SetToggle(bool t) { toggleMode = t; }
        public void SetRadio(bool r) { radioMode = r; }
        // 设置新配色，并以动画过渡到新的普通态颜色
        public void AnimateColors(Color bg, Color hover, Color fg, Color hfg, int ms)
        {
            normalBg = bg; hoverBg = hover; normalFg = fg; hoverFg = hfg;
            // Checked buttons skip the animation and repaint from the theme colour, since checked
            // colours do not depend on the new values.
            if (!isChecked) Ani.Start(aniKey + "c", Ani.AaColor(bgBrush, FaceColor(bg), ms, 0, false), Ani.AaColor(fgBrush, fg, ms, 0, false));
            else RefreshStateColors();
        }

        public void SetChecked(bool v, bool raise)
        {
            // Returns before raising CheckedChanged when the state is unchanged, so repeated calls
            // are silent.
            if (isChecked == v) return;
            isChecked = v;
            RefreshStateColors();
            if (raise && CheckedChanged != null) CheckedChanged(this, EventArgs.Empty);
        }

        public void SetEnabled(bool v)
        {
            enabledFlag = v;
            // Only opacity, cursor and enabledFlag change; IsEnabled stays as it was, and each
            // mouse handler checks enabledFlag itself.
            this.Opacity = v ? 1.0 : 0.4;
            this.Cursor = v ? Cursors.Hand : Cursors.Arrow;
        }

        // 按压 spring 的写口
        void ApplyPressSpring(double v, double velocity)
        {
            // Writes the spring value to both axes so the face scales uniformly.
            scale.ScaleX = v; scale.ScaleY = v;
        }

        void OnMouseEnter(object sender, MouseEventArgs e)
        {
            // Checked buttons keep their theme colour on hover, so neither a colour animation nor
            // the hover lift is started.
            if (!enabledFlag || isChecked) return;
            Ani.Start(aniKey + "c", Ani.AaColor(bgBrush, FaceColor(hoverBg), 100, 0, false), Ani.AaColor(fgBrush, hoverFg, 100, 0, false));
            if (Glass.On) SpringEngine.Go(pressSpring, 1.03, ApplyPressSpring);    // 悬停：胶囊浮起一点点
        }

        void OnMouseLeave(object sender, MouseEventArgs e)
        {
            if (!enabledFlag) return;
            if (!isChecked) Ani.Start(aniKey + "c", Ani.AaColor(bgBrush, FaceColor(normalBg), 200, 0, false), Ani.AaColor(fgBrush, normalFg, 200, 0, false));
            // Scale is reset even when checked, because a button can become checked while hovered
            // at 1.03.
            if (Glass.On) SpringEngine.Go(pressSpring, 1.0, ApplyPressSpring);   // 刚点成选中的也从悬停放大回弹
        }

        void OnDown(object sender, MouseButtonEventArgs e)
        {
            if (!enabledFlag) return;
            // Capturing the mouse makes the button receive the release even if the pointer left
            // it, so OnUp can restore the scale.
            this.CaptureMouse();
            if (Glass.On)
            {
                // 按下：收缩
                SpringEngine.Go(pressSpring, 0.955, ApplyPressSpring);
            }
            else
            {
                // Each Aa callback adds increments to the current scale: from rest at 1.0 the
                // first adds -0.045 in 80 ms and the second -0.01 over 700 ms, so if both complete
                // the face rests near 0.945.
                Ani.Start(aniKey, Ani.Aa((double d) => { scale.ScaleX += d; scale.ScaleY += d; }, 0.955 - scale.ScaleX, 80, new AniEaseOutFluent(5), 0, false), Ani.Aa((double d) => { scale.ScaleX += d; scale.ScaleY += d; }, -0.01, 700, new AniEaseOutFluent(3), 0, true));
            }
            // Marking the press handled stops it from bubbling on to parent elements.
            e.Handled = true;
        }

        void OnUp(object sender, MouseButtonEventArgs e)
        {
            if (!enabledFlag) return;
            if (this.IsMouseCaptured) this.ReleaseMouseCapture();
            if (Glass.On)
            {
                // 松开：弹簧回弹到当前状态比例（悬停中保持略放大）
                SpringEngine.Go(pressSpring, this.IsMouseOver ? 1.03 : 1.0, ApplyPressSpring);
                // A click counts only if the pointer is still over the button on release;
                // CheckedChanged is raised before Click, and a radio in toggle mode only flips
                // from unchecked to checked.
                if (this.IsMouseOver) { if (toggleMode) { if (!radioMode || !isChecked) SetChecked(!isChecked, true); } if (Click != null) Click(this, EventArgs.Empty); }
            }
            else
            {
                // Same additive scheme: from 0.955 the first animation adds 0.075 with an
                // overshooting ease to reach 1.03, then -0.03 brings it back to 1.0.
                Ani.Start(aniKey, Ani.Aa((double d) => { scale.ScaleX += d; scale.ScaleY += d; }, 1.03 - scale.ScaleX, 250, new AniEaseOutBack(2), 0, false), Ani.Aa((double d) => { scale.ScaleX += d; scale.ScaleY += d; }, -0.03, 250, new AniEaseOutFluent(4), 0, true));
                if (this.IsMouseOver) { if (toggleMode) { if (!radioMode || !isChecked) SetChecked(!isChecked, true); } if (Click != null) Click(this, EventArgs.Empty); }
            }
        }
    }

    // ════════════════════════════════════════════════════════
    //  开关：玻璃外观下为液滴 pill 滑块开关，可拖拽，放手弹簧吸附到 0 / 上限；
    //  非玻璃外观下为对勾小方框。
    // ════════════════════════════════════════════════════════
    internal class MiniCheckBox : UserControl
    {
        public event EventHandler Changed;
        // 强制使用滑块开关形态
        public bool ForceGlass { get { return forceGlass; } set { if (forceGlass == value) return; forceGlass = value; BuildFace(); } }
        bool forceGlass;

        // 液滴 "pill" 尺寸常量
        const double SwW = 46, SwH = 28, KnobD = 22, KnobPad = 3;
        /// <summary>
        /// With the constants above, 46 - 22 - 2*3 = 18, so the knob's left edge moves from 3 to 21
        /// and leaves a 3-pixel gap at each end.
        /// </summary>
        static double KnobMax { get { return SwW - KnobD - KnobPad * 2; } }    // 滑块最大位移 = 18
        /// <summary>
        /// Re-evaluated on every BuildFace and state change, so the form follows ForceGlass and the
        /// current theme.
        /// </summary>
        bool SwitchMode { get { return ForceGlass || Glass.On; } }

        Border box;                 // 非玻璃方框
        TextBlock tick;
        bool isChecked;

        // 液滴 pill 组件
        Grid switchRoot;
        Grid trackLayer;            // 轨道底层
        SquircleBorder track;       // 轨道
        Border knobRings;           // 滑块镜头
        SolidColorBrush trackBrush;
        Border knob;                // 液滴 pill（滑块）
        SolidColorBrush knobBrush;
        TranslateTransform knobTf;  // 滑块水平位移
        ScaleTransform knobScale;   // 果冻复合缩放（尺寸弹簧 × 速度拉伸）
        Spring knobSpring;          // 位移弹簧
        Spring knobSizeSpring;      // 尺寸弹簧（静止 1 / 拖拽 1.22）
        double jellyKx, jellyKy;    // 速度拉伸分量
        /// <summary>
        /// False until the first switch build; after that, rebuilds continue from the spring's
        /// current value instead of snapping.
        /// </summary>
        bool faceBuilt;
        bool knobDragging;          // pill 拖拽状态
        /// <summary>
        /// Offset between pointer X and knob translation at press time, so the knob does not jump
        /// under the pointer.
        /// </summary>
        double knobDragStart;

        public MiniCheckBox()
        {
            knobSpring = new Spring(0) { Stiffness = 260, Damping = 13.5 };
            knobSizeSpring = new Spring(1) { Stiffness = 320, Damping = 13 };
            BuildFace();
            this.Cursor = Cursors.Hand;
            this.MouseLeftButtonUp += OnClick;
            ThemeManager.SubscribeWhileLoaded(this, delegate { BuildFace(); }, null);
        }

        void BuildFace()
        {
            if (SwitchMode)
            {
                track = new SquircleBorder();
                track.Width = SwW; track.Height = SwH;
                track.CornerRadius = new CornerRadius(14);
                // Keeps the previous track colour across rebuilds, so a rebuild starts from the
                // old colour before RefreshTrackColor animates.
                Color tc = (trackBrush != null) ? trackBrush.Color : Color.FromArgb(56, 255, 255, 255);
                trackBrush = Palette.B(tc);
                track.Background = trackBrush;
                track.BorderBrush = Glass.Edge() ?? Palette.B(Palette.Line);
                track.BorderThickness = new Thickness(1);
                trackLayer = new Grid();
                trackLayer.Children.Add(track);
                // 液滴 pill：以轨道为镜头底图
                knob = new Border();
                knob.Width = KnobD; knob.Height = KnobD; knob.CornerRadius = new CornerRadius(11);
                knobBrush = Palette.B(Colors.White);
                knob.Background = null;
                SquircleBorder knobBody = new SquircleBorder();
                knobBody.CornerRadius = new CornerRadius(100);
                knobBody.Background = knobBrush;
                knobBody.IsHitTestVisible = false;
                Grid knobInner;
                // The track layer is the lens source for the knob, with radius 100 and rim 4; if
                // LensRings returns null, the knob is a plain white body.
                knobRings = Glass.LensRings(trackLayer, 100, 4, out knobInner);
                if (knobRings != null)
                {
                    knobInner.Children.Add(knobBody);
                    knob.Child = knobRings;
                }
                else { Grid inner = new Grid(); inner.Children.Add(knobBody); knob.Child = inner; }   // 无镜头时退回纯色滑块
                knob.HorizontalAlignment = HorizontalAlignment.Left;
                knob.VerticalAlignment = VerticalAlignment.Center;
                knob.Margin = new Thickness(KnobPad, 0, 0, 0);
                // The first build places the knob at 0 or 18 from isChecked; later rebuilds start
                // from knobSpring.Value, so the new knob continues where the old one was.
                knobTf = new TranslateTransform(faceBuilt ? knobSpring.Value : (isChecked ? KnobMax : 0), 0);
                knobScale = new ScaleTransform(1, 1);
                TransformGroup tg = new TransformGroup();
                tg.Children.Add(knobScale); tg.Children.Add(knobTf);
                knob.RenderTransform = tg;
                knob.RenderTransformOrigin = new Point(0.5, 0.5);
                switchRoot = new Grid();
                switchRoot.Width = SwW; switchRoot.Height = SwH;
                switchRoot.Children.Add(trackLayer);
                switchRoot.Children.Add(knob);
                this.Content = switchRoot;
                // Handlers are added to a freshly created knob on each build, so rebuilding does
                // not stack them on one element.
                knob.MouseLeftButtonDown += OnKnobDown;
                knob.MouseMove += OnKnobMove;
                knob.MouseLeftButtonUp += OnKnobUp;
                // On a rebuild, the knob springs to its end and the track colour fades; on the
                // first build, both snap without animation.
                if (faceBuilt) { SpringEngine.Go(knobSpring, isChecked ? KnobMax : 0, ApplyKnob); RefreshTrackColor(true); }
                else { faceBuilt = true; knobSpring.SnapTo(isChecked ? KnobMax : 0); RefreshTrackColor(false); }
            }
            else
            {
                // 非玻璃：保持原对勾小方框
                tick = new TextBlock { Text = "✓", Foreground = ThemeManager.Accent, FontSize = 11, FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                // In tick mode, the state is shown by the tick's visibility and the box border
                // colour, both set here from isChecked.
                tick.Visibility = isChecked ? Visibility.Visible : Visibility.Collapsed;
                box = new Border { Width = 16, Height = 16, CornerRadius = new CornerRadius(3),
                    BorderBrush = isChecked ? ThemeManager.Accent : Palette.B(Palette.Line), BorderThickness = new Thickness(1.5),
                    Background = Palette.B(Palette.Input), Child = tick };
                this.Content = box;
            }
        }

        // ── 轨道填色随开关状态（ON = 强调色 / OFF = 半透明白）
        void RefreshTrackColor(bool animate)
        {
            if (!SwitchMode) return;
            // ON uses the theme colour at alpha 215; OFF uses white at alpha 56.
            Color tc = isChecked ? Color.FromArgb(215, ThemeManager.CurrentColor.R, ThemeManager.CurrentColor.G, ThemeManager.CurrentColor.B) : Color.FromArgb(56, 255, 255, 255);
            if (animate) Ani.Start("mck" + GetHashCode(), Ani.AaColor(trackBrush, tc, 180, 0, false));
            else trackBrush.Color = tc;
        }

        // ── 位移弹簧写口：水平位移 + 速度果冻
        void ApplyKnob(double v, double velocity)
        {
            knobTf.X = v;
            // A velocity of 400 gives phi 0.14, so ScaleX gains 0.14 and ScaleY loses 0.084; phi
            // is capped at 0.22, reached at a velocity of about 629.
            double phi = Math.Min(0.22, Math.Abs(velocity) * 0.00035);
            jellyKx = phi;
            jellyKy = -phi * 0.6;
            ComposeKnobScale();
        }

        void ComposeKnobScale()
        {
            if (knobScale == null) return;
            knobScale.ScaleX = sizeK + jellyKx;
            // During a drag sizeK springs toward 1.22, so with phi 0.14 the knob scales to 1.36 by
            // 1.136.
            knobScale.ScaleY = sizeK + jellyKy;
        }

        void ApplyKnobSize(double v, double velocity)
        {
            sizeK = v; ComposeKnobScale();
        }

        void OnClick(object sender, MouseButtonEventArgs e)
        {
            // Ignored while a drag is in progress; a knob release is also marked handled, so it
            // does not bubble up here and toggle a second time.
            if (!enabledFlag || knobDragging) return;
            SetChecked(!isChecked, true);
        }

        // ── 滑块拖拽：按下放大并变透明；松开按位置吸附
        void OnKnobDown(object sender, MouseButtonEventArgs e)
        {
            if (!enabledFlag) return;
            knobDragging = true;
            knobDragStart = e.GetPosition(this).X - knobTf.X;
            knob.CaptureMouse();
            SetKnobGlass(true);
            SpringEngine.Go(knobSizeSpring, 1.22, ApplyKnobSize);
            e.Handled = true;
        }

        void OnKnobMove(object sender, MouseEventArgs e)
        {
            if (!knobDragging) return;
            double x = e.GetPosition(this).X - knobDragStart;
            // Beyond the ends the knob follows at 30%: starting from 0, a pointer at -10 gives -3,
            // and a pointer at 28 gives 18 + 10*0.3 = 21.
            if (x < 0) x *= 0.3;                                               // 越界阻尼
            if (x > KnobMax) x = KnobMax + (x - KnobMax) * 0.3;
            // Snapping the spring keeps its value in step with the drag, so the release spring
            // starts from the dragged position.
            knobSpring.SnapTo(x);                                              // 拖拽中位移贴手指
            knobTf.X = x;
            e.Handled = true;
        }

        void OnKnobUp(object sender, MouseButtonEventArgs e)
        {
            if (!knobDragging) return;
            knobDragging = false;
            knob.ReleaseMouseCapture();
            SetKnobGlass(false);
            SpringEngine.Go(knobSizeSpring, 1.0, ApplyKnobSize);   // 尺寸回弹
            double x = knobTf.X;
            // A release within 4 of the current end counts as a tap and flips the state; otherwise
            // the half-way point of 9 decides. When unchecked, x 2 turns on, x 12 turns on, and x
            // 5 stays off.
            bool on = (Math.Abs(x - (isChecked ? KnobMax : 0)) < 4) ? !isChecked : (x > KnobMax / 2);
            // When the state is unchanged, SetChecked still springs the knob back to its end.
            SetChecked(on, true);    // 弹簧吸附到 0 / KnobMax
            e.Handled = true;
        }

        // 按下 / 松开：滑块变透明并显示描边 / 恢复纯白
        void SetKnobGlass(bool on)
        {
            if (!SwitchMode || knobBrush == null) return;
            // While pressed, the knob body fades to white at alpha 92, then back to opaque white,
            // each in 120 ms.
            Ani.Start("mkg" + GetHashCode(), Ani.AaColor(knobBrush, on ? Color.FromArgb(92, 255, 255, 255) : Colors.White, 120, 0, false));
            if (knobRings != null)
            {
                knobRings.BorderBrush = on ? Glass.Edge() : null;
                knobRings.BorderThickness = new Thickness(on ? 1 : 0);
            }
        }

        public bool IsChecked { get { return isChecked; } }

        public void SetChecked(bool v, bool raise)
        {
            if (isChecked == v)
            {
                // Re-running the spring here returns a knob left mid-way by a drag to its end
                // without raising Changed.
                if (SwitchMode) SpringEngine.Go(knobSpring, v ? KnobMax : 0, ApplyKnob);   // 状态未变仍把滑块弹到位
            }
            else
            {
                isChecked = v;
                if (SwitchMode)
                {
                    RefreshTrackColor(true);
                    SpringEngine.Go(knobSpring, v ? KnobMax : 0, ApplyKnob);
                }
                else
                {
                    tick.Visibility = v ? Visibility.Visible : Visibility.Collapsed;
                    box.BorderBrush = v ? ThemeManager.Accent : Palette.B(Palette.Line);
                    // 对勾弹出
                    if (v && ThemeManager.AnimOn) { ScaleTransform st = Ani.Sc(tick); st.ScaleX = 0.5; st.ScaleY = 0.5; Ani.Start("mc" + GetHashCode(), Ani.AaScale(tick, 0.5, 200, new AniEaseOutBack(3), 0, false)); }
                }
                // Changed is raised only on an actual flip and only when raise is true.
                if (raise && Changed != null) Changed(this, EventArgs.Empty);
            }
        }

        bool enabledFlag = true;
        double sizeK = 1;
        /// <summary>
        /// As in FlatButton, only opacity, cursor and enabledFlag change; clicks and knob presses
        /// check the flag, but a drag already in progress continues.
        /// </summary>
        public void SetEnabled(bool v)
        {
            enabledFlag = v;
            this.Opacity = v ? 1.0 : 0.4;
            this.Cursor = v ? Cursors.Hand : Cursors.Arrow;
        }
    }
}
