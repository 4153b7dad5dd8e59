/*
 * Renders a frosted-glass look in WPF by painting elements with a VisualBrush that shows the part
 * of a source visual lying behind them. Each lens brush is stored with its settings in the
 * element's Tag, and the element is tracked through a weak reference. Once Init has hooked the
 * per-frame render event, every live lens has its brush viewbox re-aligned each frame. LensRings
 * stacks one-pixel squircle bands whose lenses sample progressively wider areas toward the rim,
 * imitating edge refraction. Everything is gated by the static On flag, and rounded shapes come
 * from size-keyed geometry caches.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace HugeLauncher.Ui
{
    static class Glass
    {
        /// <summary>
        /// Public cap exposed to callers; nothing in this class reads it.
        /// </summary>
        public const double RimMax = 5;
        /// <summary>
        /// Upper limit on the number of one-pixel bands LensRings will stack.
        /// </summary>
        const int MaxRings = 8;
        public static bool On;
        /// <summary>
        /// Guards Init so the Rendering handler is attached once per process.
        /// </summary>
        static bool loopHooked;

        /// <summary>
        /// Weak references, so registering a lens does not keep a discarded element alive; dead
        /// entries are pruned on each Register and AlignAll.
        /// </summary>
        static readonly List<WeakReference> lenses = new List<WeakReference>();
        static readonly Dictionary<string, StreamGeometry> squircleCache = new Dictionary<string, StreamGeometry>();
        static readonly Dictionary<string, Geometry> ringCache = new Dictionary<string, Geometry>();

        /// <summary>
        /// Until this runs, lenses are aligned only at creation and on Realign, not every frame;
        /// the handler checks On per frame, so turning On off pauses alignment.
        /// </summary>
        public static void Init(FrameworkElement unused)
        {
            if (loopHooked) return;
            loopHooked = true;
            CompositionTarget.Rendering += delegate { if (On) AlignAll(); };
        }

        /// <summary>
        /// Returns null when glass is off or there is no source, so callers get no background
        /// rather than an empty brush. The element's Tag is overwritten with the lens record, and
        /// the brush is aligned immediately so the first frame is already correct.
        /// </summary>
        public static Brush Lens(FrameworkElement el, Visual source, double expandPx, double zoom)
        {
            if (!On || source == null) return null;
            var vb = new VisualBrush(source);
            vb.Stretch = Stretch.Fill;
            vb.ViewboxUnits = BrushMappingMode.Absolute;
            vb.ViewportUnits = BrushMappingMode.Absolute;
            el.Tag = new GlassLens { Brush = vb, Source = source, ExpandPx = expandPx, Zoom = zoom };
            Register(el);
            Align(el);
            return vb;
        }

        public static Brush Lens(FrameworkElement el, Visual source, double expandPx)
        {
            return Lens(el, source, expandPx, 1);
        }

        /// <summary>
        /// Builds, bottom to top in the grid: optional opaque backer, inner face, the bands,
        /// faceHost for caller content, then a one-pixel rim. Band count is bandPx rounded and
        /// clamped to 3..MaxRings, e.g. 2.4 gives 3 and 5 gives 5.
        /// </summary>
        public static Border LensRings(Visual source, double radius, double bandPx, out Grid faceHost, bool opaqueBacker)
        {
            faceHost = null;
            if (!On || source == null) return null;
            int rings = (int)Math.Round(bandPx);
            if (rings < 3) rings = 3;
            if (rings > MaxRings) rings = MaxRings;

            var outer = new SquircleBorder();
            outer.CornerRadius = new CornerRadius(radius);
            var grid = new Grid();

            if (opaqueBacker)
            {
                var backer = new SquircleBorder();
                backer.CornerRadius = new CornerRadius(radius);
                backer.Background = Palette.B(Palette.BgTop);
                grid.Children.Add(backer);
            }

            var face = new SquircleBorder();
            // The face sits inside all bands, so its margin equals the band count and its radius
            // shrinks by it, kept at least 0.5.
            face.CornerRadius = new CornerRadius(Math.Max(0.5, radius - rings));
            face.Margin = new Thickness(rings);
            // The face samples almost the element's own area: with bandPx 5 and 5 bands, expansion
            // is 5 × (0.1)² = 0.05 px.
            face.Background = Lens(face, source, bandPx * Math.Pow(0.5 / rings, 2), 1);
            grid.Children.Add(face);

            for (int i = 0; i < rings; i++)
            {
                var ring = new SquircleRing();
                ring.Inset = i;
                ring.Radius = radius;
                // Band i covers the pixel between insets i and i+1; expansion falls off
                // quadratically inward. With bandPx 5: band 0 gets 5 × 0.9² = 4.05 px, band 4 gets
                // 5 × 0.1² = 0.05 px, so the outer edge squeezes the widest area into its pixel.
                ring.LensFill = Lens(ring, source, bandPx * Math.Pow(1 - (i + 0.5) / rings, 2), 1);
                grid.Children.Add(ring);
            }

            faceHost = new Grid();
            // The radius travels in the host's Tag for whoever places content into it.
            faceHost.Tag = radius;
            grid.Children.Add(faceHost);

            var rim = new SquircleBorder();
            rim.CornerRadius = new CornerRadius(radius);
            rim.BorderBrush = Edge();
            rim.BorderThickness = new Thickness(1);
            // Clicks pass through the rim to faceHost content beneath it.
            rim.IsHitTestVisible = false;
            grid.Children.Add(rim);

            outer.Child = grid;
            return outer;
        }

        public static Border LensRings(Visual source, double radius, double bandPx, out Grid faceHost)
        {
            return LensRings(source, radius, bandPx, out faceHost, false);
        }

        static void Register(FrameworkElement el)
        {
            // Pruning first keeps the duplicate scan short; duplicates are detected by reference
            // identity.
            lenses.RemoveAll(wr => !wr.IsAlive);
            foreach (var wr in lenses) if (wr.Target == el) return;
            lenses.Add(new WeakReference(el));
        }

        static void AlignAll()
        {
            lenses.RemoveAll(wr => !wr.IsAlive);
            for (int i = 0; i < lenses.Count; i++)
            {
                var el = lenses[i].Target as FrameworkElement;
                if (el != null) Align(el);
            }
        }

        /// <summary>
        /// Computes which rectangle of the source sits under the element, widened by ExpandPx on
        /// every side, and maps it onto the element's own size. Example: a 100×40 element at
        /// (10,20) in the source with expansion 4 gets viewbox (6,16,108,48).
        /// </summary>
        static void Align(FrameworkElement el)
        {
            var lens = el.Tag as GlassLens;
            if (lens == null || lens.Source == null) return;
            try
            {
                if (!el.IsVisible || el.ActualWidth < 2 || el.ActualHeight < 2)
                {
                    // Clearing the last box forces a full update as soon as the element becomes
                    // visible again.
                    lens.HasLast = false;
                    return;
                }
                Point origin = el.TransformToVisual(lens.Source).Transform(new Point(0, 0));
                double x = origin.X - lens.ExpandPx;
                double y = origin.Y - lens.ExpandPx;
                double w = el.ActualWidth + 2 * lens.ExpandPx;
                double h = el.ActualHeight + 2 * lens.ExpandPx;
                // Zoom shrinks the box around its centre: zoom 2 turns (6,16,108,48) into width
                // 54, height 24 centred on (60,40), i.e. (33,28,54,24), magnifying the content.
                if (lens.Zoom > 0 && Math.Abs(lens.Zoom - 1) > 0.001)
                {
                    double scale = 1 / lens.Zoom;
                    double cx = x + w / 2, cy = y + h / 2;
                    w *= scale;
                    h *= scale;
                    x = cx - w / 2;
                    y = cy - h / 2;
                }
                var box = new Rect(x, y, w, h);
                // Skips the brush update when every edge moved under 0.05 px, so a still layout
                // does not touch the brush every frame.
                if (lens.HasLast &&
                    Math.Abs(box.X - lens.Last.X) < 0.05 && Math.Abs(box.Y - lens.Last.Y) < 0.05 &&
                    Math.Abs(box.Width - lens.Last.Width) < 0.05 && Math.Abs(box.Height - lens.Last.Height) < 0.05)
                    return;
                lens.Last = box;
                lens.HasLast = true;
                lens.Brush.Viewbox = box;
                lens.Brush.Viewport = new Rect(0, 0, el.ActualWidth, el.ActualHeight);
            }
            catch { }
        }

        public static void Realign(FrameworkElement el)
        {
            if (On) Align(el);
        }

        /// <summary>
        /// Sizes are quantized to half pixels for the key, so 100.3 and 100.4 share an entry.
        /// Shapes are frozen so one instance can be shared, and the cache is emptied wholesale past
        /// 400 entries.
        /// </summary>
        public static StreamGeometry SquircleGeometry(double w, double h, double r)
        {
            if (w <= 0 || h <= 0) return null;
            string key = (int)(w * 2) + "|" + (int)(h * 2) + "|" + (int)(r * 2);
            StreamGeometry cached;
            if (squircleCache.TryGetValue(key, out cached)) return cached;
            var geo = BuildSquircle(w, h, r, 0, 0);
            if (geo == null) return null;
            geo.Freeze();
            if (squircleCache.Count > 400) squircleCache.Clear();
            squircleCache[key] = geo;
            return geo;
        }

        public static Geometry SquircleRingGeometry(double w, double h, double r, double inset)
        {
            if (w <= 0 || h <= 0) return null;
            // The inset is part of the key because each band has its own geometry.
            string key = (int)(w * 2) + "|" + (int)(h * 2) + "|" + (int)(r * 2) + "|" + (int)(inset * 2);
            Geometry cached;
            if (ringCache.TryGetValue(key, out cached)) return cached;
            // Even-odd fill of the squircle at this inset minus the one a pixel further in leaves
            // only a one-pixel band; if the inner shape has no area, the whole outer shape is
            // filled.
            var outerGeo = BuildSquircle(w - 2 * inset, h - 2 * inset, r - inset, inset, inset);
            if (outerGeo == null) return null;
            var group = new GeometryGroup();
            group.FillRule = FillRule.EvenOdd;
            group.Children.Add(outerGeo);
            var innerGeo = BuildSquircle(w - 2 * (inset + 1), h - 2 * (inset + 1), r - inset - 1, inset + 1, inset + 1);
            if (innerGeo != null) group.Children.Add(innerGeo);
            group.Freeze();
            if (ringCache.Count > 400) ringCache.Clear();
            ringCache[key] = group;
            return group;
        }

        static StreamGeometry BuildSquircle(double w, double h, double r, double ox, double oy)
        {
            if (w <= 0 || h <= 0) return null;
            // Radius is clamped to 0..half the shorter side, so oversized radii become a capsule.
            r = Math.Max(0, Math.Min(r, Math.Min(w, h) / 2));
            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                // Below half a pixel the corners would not be visible, so a plain closed rectangle
                // is drawn.
                if (r < 0.5)
                {
                    ctx.BeginFigure(new Point(ox, oy), true, true);
                    ctx.LineTo(new Point(ox + w, oy), true, false);
                    ctx.LineTo(new Point(ox + w, oy + h), true, false);
                    ctx.LineTo(new Point(ox, oy + h), true, false);
                }
                else if (r >= Math.Min(w, h) / 2 - 0.01)
                {
                    double half = Math.Min(w, h) / 2;
                    var size = new Size(half, half);
                    if (w >= h)
                    {
                        ctx.BeginFigure(new Point(ox + half, oy), true, true);
                        ctx.LineTo(new Point(ox + w - half, oy), true, false);
                        ctx.ArcTo(new Point(ox + w - half, oy + h), size, 0, false, SweepDirection.Clockwise, true, false);
                        ctx.LineTo(new Point(ox + half, oy + h), true, false);
                        ctx.ArcTo(new Point(ox + half, oy), size, 0, false, SweepDirection.Clockwise, true, false);
                    }
                    else
                    {
                        ctx.BeginFigure(new Point(ox + w, oy + half), true, true);
                        ctx.LineTo(new Point(ox + w, oy + h - half), true, false);
                        ctx.ArcTo(new Point(ox, oy + h - half), size, 0, false, SweepDirection.Clockwise, true, false);
                        ctx.LineTo(new Point(ox, oy + half), true, false);
                        ctx.ArcTo(new Point(ox + w, oy + half), size, 0, false, SweepDirection.Clockwise, true, false);
                    }
                }
                else
                {
                    // Each corner is eight line segments on a superellipse: taking square roots of
                    // sin and cos pushes points outward. At t = π/4 the offset is 0.841·r instead
                    // of a circle's 0.707·r, giving the flatter squircle corner.
                    ctx.BeginFigure(new Point(ox + w - r, oy), true, true);
                    for (int i = 1; i <= 8; i++)
                    {
                        double t = Math.PI / 2 * i / 8;
                        ctx.LineTo(new Point(ox + w - r + r * Math.Pow(Math.Sin(t), 0.5), oy + r - r * Math.Pow(Math.Cos(t), 0.5)), true, false);
                    }
                    ctx.LineTo(new Point(ox + w, oy + h - r), true, false);
                    for (int i = 1; i <= 8; i++)
                    {
                        double t = Math.PI / 2 * i / 8;
                        ctx.LineTo(new Point(ox + w - r + r * Math.Pow(Math.Cos(t), 0.5), oy + h - r + r * Math.Pow(Math.Sin(t), 0.5)), true, false);
                    }
                    ctx.LineTo(new Point(ox + r, oy + h), true, false);
                    for (int i = 1; i <= 8; i++)
                    {
                        double t = Math.PI / 2 * i / 8;
                        ctx.LineTo(new Point(ox + r - r * Math.Pow(Math.Sin(t), 0.5), oy + h - r + r * Math.Pow(Math.Cos(t), 0.5)), true, false);
                    }
                    ctx.LineTo(new Point(ox, oy + r), true, false);
                    for (int i = 1; i <= 8; i++)
                    {
                        double t = Math.PI / 2 * i / 8;
                        ctx.LineTo(new Point(ox + r - r * Math.Pow(Math.Cos(t), 0.5), oy + r - r * Math.Pow(Math.Sin(t), 0.5)), true, false);
                    }
                }
            }
            return geo;
        }

        public static Brush SimulatedFace(double alpha)
        {
            if (!On) return null;
            var g = new LinearGradientBrush();
            g.StartPoint = new Point(0, 0); g.EndPoint = new Point(0, 1);
            // The alpha argument lifts both stops' opacity on top of base values 0x1A and 0x06;
            // alpha 0.1 gives 25.5 + 26 → 51 at the top and 31 at the bottom after truncation.
            byte a0 = (byte)(alpha * 255 + 0x1A), a1 = (byte)(alpha * 255 + 0x06);
            g.GradientStops.Add(new GradientStop(Color.FromArgb(a0, 255, 255, 255), 0));
            g.GradientStops.Add(new GradientStop(Color.FromArgb(a1, 255, 255, 255), 1));
            return g;
        }

        public static Brush SimulatedLensEdge()
        {
            if (!On) return null;
            var g = new LinearGradientBrush();
            g.StartPoint = new Point(0, 0); g.EndPoint = new Point(0, 1);
            g.GradientStops.Add(new GradientStop(Color.FromArgb(58, 255, 255, 255), 0));
            g.GradientStops.Add(new GradientStop(Color.FromArgb(22, 255, 255, 255), 1));
            return g;
        }

        public static Brush Sheen()
        {
            if (!On) return null;
            var g = new LinearGradientBrush();
            g.StartPoint = new Point(0, 0); g.EndPoint = new Point(0, 1);
            g.GradientStops.Add(new GradientStop(Color.FromArgb(26, 255, 255, 255), 0));
            // The highlight fades out by 55% of the height, leaving the lower part untouched.
            g.GradientStops.Add(new GradientStop(Color.FromArgb(5, 255, 255, 255), 0.3));
            g.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 255, 255), 0.55));
            return g;
        }

        public static Brush Edge()
        {
            if (!On) return null;
            var g = new LinearGradientBrush();
            // Ending at x 0.3 slants the gradient, so the bright top-left fades toward the lower
            // right.
            g.StartPoint = new Point(0, 0); g.EndPoint = new Point(0.3, 1);
            g.GradientStops.Add(new GradientStop(Color.FromArgb(110, 255, 255, 255), 0));
            g.GradientStops.Add(new GradientStop(Color.FromArgb(36, 255, 255, 255), 0.5));
            g.GradientStops.Add(new GradientStop(Color.FromArgb(14, 255, 255, 255), 1));
            return g;
        }
    }

    /// <summary>
    /// Replaces Border's rectangular drawing with a squircle while keeping Border's child layout.
    /// Only the top-left corner radius and left border thickness are read.
    /// </summary>
    class SquircleBorder : Border
    {
        protected override void OnRender(DrawingContext dc)
        {
            double bw = ActualWidth, bh = ActualHeight;
            if (bw <= 0 || bh <= 0) return;
            var geo = Glass.SquircleGeometry(bw, bh, CornerRadius.TopLeft);
            if (geo == null) return;
            if (Background != null) dc.DrawGeometry(Background, null, geo);
            if (BorderBrush != null && BorderThickness.Left > 0)
                dc.DrawGeometry(null, new Pen(BorderBrush, BorderThickness.Left), geo);
        }
    }

    /// <summary>
    /// Draws one band of a LensRings stack filled with its lens brush; each property setter
    /// triggers a redraw.
    /// </summary>
    class SquircleRing : FrameworkElement
    {
        double radius = 100;
        double inset;
        Brush lensFill;
        public double Inset { get { return inset; } set { inset = value; InvalidateVisual(); } }
        public double Radius { get { return radius; } set { radius = value; InvalidateVisual(); } }
        public Brush LensFill { get { return lensFill; } set { lensFill = value; InvalidateVisual(); } }

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth, h = ActualHeight;
            // Without a lens brush the band draws nothing.
            if (w <= 0 || h <= 0 || lensFill == null) return;
            var geo = Glass.SquircleRingGeometry(w, h, radius, inset);
            if (geo != null) dc.DrawGeometry(lensFill, null, geo);
        }
    }
}
