/*
 * Drives frame-by-frame property animations grouped under string names, with pluggable easing
 * curves. Start registers a group of AniData steps and hooks one shared
 * CompositionTarget.Rendering handler. Each frame, OnRendering advances every step by scaled
 * elapsed time and feeds eased progress to its Apply callback, either as a delta or as an absolute
 * value; it also runs Code steps and drops finished ones. The handler is unhooked once no groups
 * remain, and when ThemeManager.AnimOn is false Start applies each step's end state at once
 * instead. The Aa* helpers build steps for opacity, translation, scale and brush color.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;

namespace HugeLauncher.Ui {
    /// <summary>
    /// Maps linear progress t to eased progress; every subclass clamps t to [0,1] first and returns
    /// 1 at t = 1, which relative animations rely on to land exactly on their target.
    /// </summary>
    internal abstract class AniEase {
        public abstract double Get(double t);
        protected static double Clamp(double t) { return t < 0 ? 0 : (t > 1 ? 1 : t); }
    }
    internal class AniEaseLinear : AniEase { public override double Get(double t) { return Clamp(t); } }
    internal class AniEaseInFluent : AniEase {
        private readonly double p; public AniEaseInFluent(double power) { p = power; }
        public override double Get(double t) { t = Clamp(t); return Math.Pow(t, p); }
    }
    internal class AniEaseOutFluent : AniEase {
        private readonly double p; public AniEaseOutFluent(double power) { p = power; }
        public override double Get(double t) { t = Clamp(t); return 1 - Math.Pow(1 - t, p); }
    }
    internal class AniEaseInoutFluent : AniEase {
        private readonly double p; public AniEaseInoutFluent(double power) { p = power; }
        public override double Get(double t) {
            t = Clamp(t);
            // The two halves meet at 0.5 when t = 0.5; with p = 2, t = 0.25 gives 0.5^2 / 2 =
            // 0.125.
            return t < 0.5 ? Math.Pow(t * 2, p) / 2 : 1 - Math.Pow((1 - t) * 2, p) / 2;
        }
    }
    internal class AniEaseOutBack : AniEase {
        /// <summary>
        /// The exponent shrinks as power grows: Middle (3) gives p = 1.5, Strong (4) gives p = 1.
        /// </summary>
        private readonly double p; public AniEaseOutBack(double power) { p = 3 - power * 0.5; }
        /// <summary>
        /// The cosine turns negative past t = 1/3, so the result overshoots 1 before settling; with
        /// p = 1.5, t = 0.5 gives 1 - 0.354 * (-0.707) ≈ 1.25.
        /// </summary>
        public override double Get(double t) { t = Clamp(t); return 1 - Math.Pow(1 - t, p) * Math.Cos(1.5 * Math.PI * t); }
    }
    internal class AniEaseInBack : AniEase {
        private readonly double p; public AniEaseInBack(double power) { p = 3 - power * 0.5; }
        /// <summary>
        /// Mirror of the out-back curve: the value dips below 0 while t &lt; 2/3 and reaches
        /// exactly 1 at t = 1.
        /// </summary>
        public override double Get(double t) { t = Clamp(t); return Math.Pow(t, p) * Math.Cos(1.5 * Math.PI * (1 - t)); }
    }

    /// <summary>
    /// One animation step. Total and Finished are in milliseconds, and Finished starts negative to
    /// express a delay. Value is the total change for relative steps and Last is the eased value
    /// already applied. After makes the step wait until every non-After step of its group is done.
    /// Absolute passes the eased value itself to Apply instead of a delta, and a non-null Code
    /// turns the step into a one-shot action.
    /// </summary>
    internal class AniData {
        public double Total = 400d;
        public Action<double> Apply;
        public Action OnStart;
        public Action Code;
        public double Value;
        public double Finished;
        public double Last;
        public AniEase Ease;
        public bool After;
        public bool Absolute;
        public bool Done;
        public bool Started;
    }

    internal static class Ani {
        /// <summary>
        /// Strength presets passed as the power argument of the ease classes.
        /// </summary>
        public const double Weak = 2, Middle = 3, Strong = 4, ExtraStrong = 5;
        private static readonly Dictionary<string, List<AniData>> groups = new Dictionary<string, List<AniData>>();
        private static readonly Stopwatch watch = new Stopwatch();
        private static long lastTick;
        private static bool running;

        /// <summary>
        /// Replaces any running group of the same name; the earlier group's remaining steps are
        /// dropped without reaching their end.
        /// </summary>
        public static void Start(string name, params AniData[] list) {
            Stop(name);
            List<AniData> src = new List<AniData>(list);
            // With animation off, each step completes immediately: Last is still 0 for a fresh
            // step, so Apply receives the full Value (1 for progress and color steps). A failing
            // step does not stop the rest, and delays and After ordering are ignored.
            if (!ThemeManager.AnimOn) {
                foreach (AniData d in src) {
                    try {
                        if (d.OnStart != null) d.OnStart();
                        if (d.Apply != null) d.Apply(d.Value * (1 - d.Last));
                        if (d.Code != null) d.Code();
                    } catch { }
                }
                return;
            }
            groups[name] = src;
            // All groups share one Rendering subscription; the stopwatch and lastTick restart only
            // when the first group arrives.
            if (!running) {
                running = true; watch.Restart(); lastTick = 0;
                CompositionTarget.Rendering += OnRendering;
            }
        }

        /// <summary>
        /// Removing an unknown name is harmless; the last removal unhooks the frame handler.
        /// </summary>
        public static void Stop(string name) {
            groups.Remove(name);
            if (groups.Count == 0) Unhook();
        }
        public static bool IsRun(string name) { return groups.ContainsKey(name); }

        private static void Unhook() {
            if (!running) return;
            running = false;
            CompositionTarget.Rendering -= OnRendering;
            watch.Reset();
        }

        private static void OnRendering(object sender, EventArgs e) {
            long now = watch.ElapsedMilliseconds;
            // Elapsed time is multiplied by ThemeManager.Speed, so a larger Speed plays animations
            // faster.
            double deltaT = (now - lastTick) * ThemeManager.Speed;
            if (deltaT < 2) return;   // 不到 2ms 的时间留给下一帧
            // lastTick advances only when a frame is consumed, so skipped short frames add up into
            // the next delta.
            lastTick = now;
            // Caps one step at 250 ms so a stalled UI thread does not make animations jump
            // straight to their end.
            if (deltaT > 250) deltaT = 250;
            List<string> finishedGroups = new List<string>();
            // Iterates a snapshot because callbacks may Start or Stop groups; a group removed or
            // replaced meanwhile is skipped by the reference check.
            foreach (KeyValuePair<string, List<AniData>> kv in new List<KeyValuePair<string, List<AniData>>>(groups)) {
                List<AniData> g;
                if (!groups.TryGetValue(kv.Key, out g) || !ReferenceEquals(g, kv.Value)) continue;
                bool ready = true;
                // Readiness is computed once per frame, so After steps begin on the frame after
                // the last non-After step finishes.
                foreach (AniData ad in g) { if (!ad.After && !ad.Done) { ready = false; break; } }
                for (int i = g.Count - 1; i >= 0; i--) {
                    AniData ad = g[i];
                    if (ad.Done) continue;
                    if (ad.After && !ready) continue;
                    ad.Finished += deltaT;
                    // Still inside its delay.
                    if (ad.Finished < 0) continue;
                    // Code steps fire once as soon as their delay has passed and never call Apply.
                    if (ad.Code != null) {
                        ad.Done = true;
                        try { ad.Code(); } catch { }
                        continue;
                    }
                    if (!ad.Started) { ad.Started = true; if (ad.OnStart != null) { try { ad.OnStart(); } catch { } } }
                    // Example: Total 400 and Finished 100 give t = 0.25; a Total of 0 or less
                    // finishes in one frame.
                    double t = ad.Total <= 0 ? 1 : Math.Min(1, ad.Finished / ad.Total);
                    double eased = ad.Ease == null ? t : ad.Ease.Get(t);
                    if (ad.Absolute) {
                        ad.Last = eased;
                        if (ad.Apply != null) { try { ad.Apply(eased); } catch { } }
                    } else {
                        // Applies only the change since the previous frame, so the deltas sum to
                        // Value. With Value 100 and a linear ease, t = 0.25 then 0.5 yields +25
                        // then +25, and changes other code makes to the property meanwhile are
                        // kept.
                        double dv = (eased - ad.Last) * ad.Value;
                        ad.Last = eased;
                        if (ad.Apply != null && dv != 0) { try { ad.Apply(dv); } catch { } }
                    }
                    if (t >= 1) ad.Done = true;
                }
                // Finished steps are dropped after the pass; a group left empty is removed below.
                g.RemoveAll(delegate(AniData x) { return x.Done; });
                if (g.Count == 0) finishedGroups.Add(kv.Key);
            }
            foreach (string k in finishedGroups) { List<AniData> left; if (groups.TryGetValue(k, out left) && left.Count == 0) groups.Remove(k); } // 代码步里同名重新 Start 的新组不删
            if (groups.Count == 0) Unhook();
        }

        /// <summary>
        /// delay becomes a negative Finished, so the step waits that many scaled milliseconds
        /// before progressing.
        /// </summary>
        public static AniData Aa(Action<double> apply, double value, int ms, AniEase ease, int delay = 0, bool after = false) {
            return new AniData { Apply = apply, Value = value, Total = ms, Finished = -delay, Ease = ease, After = after };
        }
        public static AniData AaProgress(Action<double> applyEased, int ms, AniEase ease, int delay = 0, bool after = false) {
            return new AniData { Apply = applyEased, Value = 1, Total = ms, Finished = -delay, Ease = ease, After = after, Absolute = true };
        }
        /// <summary>
        /// Total is not used by Code steps; the action fires once its delay elapses, by default
        /// after the group's other steps.
        /// </summary>
        public static AniData AaCode(Action code, int delay = 0, bool after = true) {
            return new AniData { Code = code, Total = 1, Finished = -delay, After = after };
        }
        public static AniData AaOpacity(UIElement el, double delta, int ms, AniEase ease = null, int delay = 0, bool after = false) {
            // Adds deltas to Opacity, so the final opacity is the current one plus delta.
            return Aa(delegate(double d) { el.Opacity += d; }, delta, ms, ease ?? new AniEaseOutFluent(2), delay, after);
        }
        /// <summary>
        /// Returns the element's translation, attaching a new one if none exists; this runs when an
        /// AaX or AaY step is built, not when it starts.
        /// </summary>
        public static TranslateTransform Ts(UIElement el) {
            TranslateTransform t = Part<TranslateTransform>(el);
            if (t == null) { t = new TranslateTransform(); Attach(el, t); }
            return t;
        }
        public static ScaleTransform Sc(UIElement el) {
            ScaleTransform s = Part<ScaleTransform>(el);
            // A new scale is centered on the element, so it grows and shrinks about its middle.
            if (s == null) { s = new ScaleTransform(1, 1); Attach(el, s); el.RenderTransformOrigin = new Point(0.5, 0.5); }
            return s;
        }
        // 元素现有变换里（单个或 TransformGroup 中）的指定类型
        private static T Part<T>(UIElement el) where T : Transform {
            TransformGroup g = el.RenderTransform as TransformGroup;
            if (g == null) return el.RenderTransform as T;
            foreach (Transform x in g.Children) if (x is T) return (T)x;
            return null;
        }
        // 挂上新变换；已有位移 / 缩放时合成 TransformGroup（缩放在前），不把正在动画的那个摘掉
        private static void Attach(UIElement el, Transform t) {
            Transform old = el.RenderTransform;
            TransformGroup g = old as TransformGroup;
            if (g == null && (old is TranslateTransform || old is ScaleTransform)) { g = new TransformGroup(); g.Children.Add(old); el.RenderTransform = g; }
            if (g == null) el.RenderTransform = t;
            else g.Children.Insert(t is ScaleTransform ? 0 : g.Children.Count, t);
        }
        public static AniData AaX(UIElement el, double delta, int ms, AniEase ease, int delay = 0, bool after = false) {
            TranslateTransform t = Ts(el);
            // The transform is captured here, so a later replacement of RenderTransform is not
            // followed.
            return Aa(delegate(double d) { t.X += d; }, delta, ms, ease, delay, after);
        }
        public static AniData AaY(UIElement el, double delta, int ms, AniEase ease, int delay = 0, bool after = false) {
            TranslateTransform t = Ts(el);
            return Aa(delegate(double d) { t.Y += d; }, delta, ms, ease, delay, after);
        }
        public static AniData AaScale(UIElement el, double delta, int ms, AniEase ease, int delay = 0, bool after = false) {
            ScaleTransform s = Sc(el);
            // Both axes receive the same delta, keeping the scale uniform if it started uniform.
            return Aa(delegate(double d) { s.ScaleX += d; s.ScaleY += d; }, delta, ms, ease, delay, after);
        }
        public static AniData AaColor(SolidColorBrush brush, Color to, int ms, int delay = 0, bool after = false) {
            Color from = to;
            // Absolute progress with an out-fluent ease of strength 3; Value 1 makes the
            // animation-off path apply the target color directly.
            AniData d = new AniData { Total = ms, Finished = -delay, Ease = new AniEaseOutFluent(3), After = after,
                Value = 1, Absolute = true };
            d.OnStart = delegate {
                // from is read in OnStart, after any delay, so the fade starts from the color
                // shown at that moment; clearing any WPF animation on ColorProperty first lets the
                // direct assignments take effect.
                brush.BeginAnimation(SolidColorBrush.ColorProperty, null);
                from = brush.Color;
            };
            d.Apply = delegate(double e) {
                if (e > 1) e = 1;
                // Each channel interpolates linearly and is truncated by the byte cast: R from 0
                // to 255 at e = 0.5 gives 127.
                brush.Color = Color.FromArgb(
                    (byte)(from.A + (to.A - from.A) * e),
                    (byte)(from.R + (to.R - from.R) * e),
                    (byte)(from.G + (to.G - from.G) * e),
                    (byte)(from.B + (to.B - from.B) * e));
            };
            return d;
        }
    }
}
