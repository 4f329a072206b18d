/*
 * Two WPF widgets for the glass window. HourChart draws one rounded bar per HourBucket, with each
 * bar's length scaled to the largest token count, laid out horizontally or vertically. It keeps a
 * static per-index animation memory so that a redraw continues a bar's growth from where it is,
 * instead of restarting. Hovering a bar raises BarEnter and BarLeave. SegmentedControl stacks a
 * track, a sliding pill and a grid of labels with click targets; a click updates the index, slides
 * the pill with easing, recolors the labels and calls the callback. Both widgets recompute their
 * layout in OnRenderSizeChanged.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
namespace TokenGlass
{
    // 24h 用量柱状图：支持横向/纵向 + 生长动画
    // 柱高归一到数据最大值
    internal class HourChart : Canvas
    {
        /// <summary>
        /// Starts empty so Render can test Count before SetData is ever called.
        /// </summary>
        List<HourBucket> data = new List<HourBucket>();
        bool detailed;
        Color accent, lavender;
        bool vertical;
        /// <summary>
        /// Multiplies both the stagger delay and the grow duration; for example, 0.5 halves both.
        /// </summary>
        public double SpeedK = 1.0;
        /// <summary>
        /// Raised only for bars whose tokens are above zero, with the rectangle and the bucket
        /// taken from its Tag.
        /// </summary>
        public event Action<Rectangle, HourBucket> BarEnter;
        public event Action BarLeave;
        public bool Vertical { get { return vertical; } set { vertical = value; } }

        // 动画记忆：按柱索引保存上次高度与起动时刻，重绘时接续动画
        class BarAnim { public double from, to, ms, delay; public DateTime start; }
        /// <summary>
        /// Static, so this memory is shared by every HourChart instance; entry i holds bar i's last
        /// animation.
        /// </summary>
        static List<BarAnim> anim = new List<BarAnim>();
        /// <summary>
        /// Returns the length bar a has reached at now, using the same ease-out cubic as the WPF
        /// animation. For example, from 0 to 100 with ms 420 and no delay, 210 ms in gives u=0.5,
        /// e=0.875, so the length is 87.5. A null entry gives 0 and ms of 0 jumps straight to the
        /// target.
        /// </summary>
        static double AnimLen(BarAnim a, DateTime now)
        {
            if (a == null) return 0;
            double el = (now - a.start).TotalMilliseconds - a.delay;
            if (el <= 0) return a.from; // 延迟段保持起点
            double u = a.ms > 0 ? el / a.ms : 1;
            if (u >= 1) return a.to;
            double e = 1 - Math.Pow(1 - u, 3); // CubicEase out
            return a.from + (a.to - a.from) * e;
        }

        /// <summary>
        /// Sets the fixed extent on the bar-length axis (Width when vertical, Height when
        /// horizontal) only if it isn't already set, so an earlier explicit size wins. It then
        /// renders at once.
        /// </summary>
        public void SetData(List<HourBucket> d, bool det, Color acc, Color lav, double width, double height)
        {
            data = d != null ? d : new List<HourBucket>();
            detailed = det; accent = acc; lavender = lav;
            if (vertical) { if (width > 0 && (double.IsNaN(Width) || Width <= 0)) Width = width; }
            else { if (height > 0 && (double.IsNaN(Height) || Height <= 0)) Height = height; }
            Render();
        }
        /// <summary>
        /// Set when Render ran before layout gave the canvas a size; the next size change retries
        /// the render.
        /// </summary>
        bool pendingRender;
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        { base.OnRenderSizeChanged(sizeInfo); if (pendingRender) Render(); }
        void Render()
        {
            // Every render builds fresh rectangles, so the old hover handlers are dropped together
            // with the old bars.
            Children.Clear();
            // Empty data also wipes the animation memory, so the next data grows from zero.
            if (data.Count == 0) { anim.Clear(); pendingRender = false; return; }
            // Width is NaN until set, and NaN > 0 is false, so both axes fall back to the laid-out
            // actual size.
            double W = double.IsNaN(Width) || Width <= 0 ? ActualWidth : Width;
            double H = Height > 0 ? Height : ActualHeight;
            if (W <= 0 || H <= 0) { pendingRender = true; return; } pendingRender = false;
            // 归一基准：数据最大值，最低门槛 1，避免归一除零
            long max = 1; for (int i = 0; i < data.Count; i++) if (data[i].tokens > max) max = data[i].tokens;
            int n = data.Count;
            // 柱数变化时清空动画记忆
            bool structureChanged = anim.Count != n;
            // A change in bar count discards all memory, so every bar regrows from zero with its
            // staggered delay.
            if (structureChanged) anim.Clear();
            for (int i = 0; i < n; i++)
            {
            var d = data[i];
            var r = new Rectangle(); r.RadiusX = 1.5; r.RadiusY = 1.5;
            r.Fill = BarBrush();
            r.Tag = d;
            double len, thick;
            if (vertical)
            {
                // 纵向柱：长度 = 份额×W，最小 2px
                thick = Math.Max(1, (H - 1.5 * (n - 1)) / n);
                // Bars are 1.5 px apart. With 24 bars in H=100, thick=(100-34.5)/24≈2.73. With
                // max=400, 100 tokens in W=200 gives 50 px, while 1 token gives 0.5 px, which is
                // raised to 2.
                len = d.tokens > 0 ? W * ((double)d.tokens / max) : 0;
                if (d.tokens > 0 && len < 2) len = 2;
                r.Width = len; r.Height = thick;
                Canvas.SetLeft(r, 0); Canvas.SetTop(r, i * (thick + 1.5));
            }
            else
            {
                // Bars are 2 px apart. With 24 bars in W=300, thick≈10.58 and left=i*12.58. Top is
                // H-len so that bars stand on the bottom edge.
                thick = Math.Max(1, (W - 2 * (n - 1)) / n);
                len = d.tokens > 0 ? H * ((double)d.tokens / max) : 0;
                if (d.tokens > 0 && len < 2) len = 2;
                r.Width = thick; r.Height = len;
                Canvas.SetLeft(r, i * (thick + 2)); Canvas.SetTop(r, H - len);
            }
            // ---- 动画：delay + easeOutCubic 420ms ----
            // 首次：从 0 生长，i*12 错开；已有记忆：从当前值接续，delay=0
            BarAnim prev = (!structureChanged && i < anim.Count) ? anim[i] : null;
            // The stagger is 12 ms per index, capped at 220 ms (i=19 would give 228). Both delay
            // and duration scale with SpeedK.
            double from = 0, delay = Math.Min(i * 12, 220) * SpeedK, ms = 420 * SpeedK;
            if (prev != null)
            {
                DateTime now = DateTime.UtcNow;
                // Starts from wherever the previous animation has reached now, so a redraw
                // mid-animation doesn't jump.
                from = AnimLen(prev, now);
                // 目标未变：沿用上次剩余时长，最少 60ms
                if (Math.Abs(prev.to - len) < 0.8)
                {
                    // Remaining time is prev.delay+prev.ms-elapsed. For example, 300 ms into a 420
                    // ms run leaves 120 ms, while 400 ms in leaves 20 ms, which becomes 60.
                    double elapsed = (now - prev.start).TotalMilliseconds;
                    double remain = prev.delay + prev.ms - elapsed;
                    ms = remain < 60 ? 60 : remain;
                }
                // A continued bar moves immediately, without the initial stagger.
                delay = 0;
            }
            var cur = new BarAnim();
            cur.from = from; cur.to = len; cur.start = DateTime.UtcNow; cur.ms = ms; cur.delay = delay;
            // After a clear the entries are appended in order, so anim index i always matches bar
            // i.
            if (i < anim.Count) anim[i] = cur; else anim.Add(cur);

            // The rectangle already has its final size, and a ScaleTransform eases from from/len
            // to 1. For example, from 30 to 60 starts at 0.5. The scale is clamped to 0..1.6, so a
            // bar shrinking from far longer starts at most 1.6× its length. Bars of 1 px or less,
            // or within 0.8 px of their target, get no transform.
            if (len > 1 && Math.Abs(from - len) > 0.8)
            {
                double fs = from / len; if (fs < 0) fs = 0; if (fs > 1.6) fs = 1.6;
                var sc = new ScaleTransform(vertical ? fs : 1, vertical ? 1 : fs);
                r.RenderTransform = sc;
                // Left-middle or bottom-center origin keeps the baseline fixed while the bar
                // grows.
                r.RenderTransformOrigin = vertical ? new Point(0, 0.5) : new Point(0.5, 1);
                var grow = new DoubleAnimation(fs, 1, TimeSpan.FromMilliseconds(ms));
                grow.EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut };
                // During BeginTime the transform keeps its constructed value fs, matching AnimLen
                // holding at from during the delay.
                grow.BeginTime = TimeSpan.FromMilliseconds(delay);
                if (vertical) sc.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
                else sc.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
            }
            // ---- hover 高亮 + 通知 ----
            if (d.tokens > 0)
            {
                // On hover, each accent channel is brightened by 50 and clamped to 255, and a glow
                // is added.
                r.MouseEnter += delegate
                {
                    r.Fill = new SolidColorBrush(Color.FromArgb(0xFF, (byte)Math.Min(255, accent.R + 50),
                        (byte)Math.Min(255, accent.G + 50), (byte)Math.Min(255, accent.B + 50)));
                    r.Effect = new DropShadowEffect { Color = accent, BlurRadius = 9, ShadowDepth = 0, Opacity = .9 };
                    if (BarEnter != null) BarEnter(r, (HourBucket)r.Tag);
                };
                r.MouseLeave += delegate
                {
                    // Leaving builds a new gradient rather than reusing one, restoring the normal
                    // look.
                    r.Fill = BarBrush();
                    r.Effect = null;
                    if (BarLeave != null) BarLeave();
                };
            }
            Children.Add(r);
            }
        }
        /// <summary>
        /// The gradient runs along the bar's length, from accent at the base to lavender at the
        /// tip, both at alpha 0xD7; it goes left to right when vertical and bottom to top when
        /// horizontal.
        /// </summary>
        Brush BarBrush()
        {
            var g = new LinearGradientBrush();
            if (vertical) { g.StartPoint = new Point(0, 0); g.EndPoint = new Point(1, 0); }
            else { g.StartPoint = new Point(0, 1); g.EndPoint = new Point(0, 0); }
            g.GradientStops.Add(new GradientStop(Color.FromArgb(0xD7, accent.R, accent.G, accent.B), 0));
            g.GradientStops.Add(new GradientStop(Color.FromArgb(0xD7, lavender.R, lavender.G, lavender.B), 1));
            return g;
        }
    }
    // 分段选择器（胶囊滑块）
    internal class SegmentedControl : Grid
    {
        /// <summary>
        /// index is the selected segment. The constructor does not check it against items.Length.
        /// </summary>
        string[] items; int index;
        Border track, pill;
        TranslateTransform pillTr;
        TextBlock[] labels;
        Brush fgSel, fgDim;
        /// <summary>
        /// Called only from Select on a click that changes the selection, never for the initial
        /// index.
        /// </summary>
        Action<int> onChange;
        bool vert;
        /// <summary>
        /// pad insets the pill from the track on all sides; pillH is the horizontal pill's height.
        /// </summary>
        double pad = 3, pillH = 28;
        public int Index { get { return index; } }
        // 缩窄版：标签 11.5px
        public void Compact()
        {
            // A vertical control narrows to 32 wide, while a horizontal one drops to height 28
            // with a 22 px pill.
            if (vert)
            {
                Width = 32;
                if (pill != null) pill.CornerRadius = new CornerRadius(8);
            }
            else
            {
                Height = 28; pillH = 22;
                if (pill != null) { pill.Height = pillH; pill.CornerRadius = new CornerRadius(8); }
            }
            if (labels != null) for (int i = 0; i < labels.Length; i++) labels[i].FontSize = 11.5;
        }
        // 设置模式：高 42、滑块高 36、标签 14
        public void ExpandForSettings(Color accent, bool light)
        {
            // Has no effect on a vertical control. It sets alphas by light or dark theme and tints
            // the borders and the pill with accent.
            if (vert) return;
            Height = 42; pillH = 36;
            track.Background = new SolidColorBrush(light ? Color.FromArgb(0xA0, 0xDD, 0xE7, 0xF3) : Color.FromArgb(0x82, 0x0F, 0x18, 0x25));
            track.BorderBrush = new SolidColorBrush(Color.FromArgb(light ? (byte)95 : (byte)70, accent.R, accent.G, accent.B));
            if (pill != null)
            {
                pill.Height = pillH;
                pill.Background = new LinearGradientBrush(Color.FromArgb(light ? (byte)110 : (byte)115, accent.R, accent.G, accent.B),
                    light ? Color.FromArgb(0x96, 0xEC, 0xF6, 0xFF) : Color.FromArgb(0x91, 0x2D, 0x3D, 0x5B),
                    new Point(0, 0), new Point(1, 1));
                pill.BorderBrush = new SolidColorBrush(Color.FromArgb(0x91, accent.R, accent.G, accent.B));
            }
            if (labels != null) for (int i = 0; i < labels.Length; i++) labels[i].FontSize = 14;
        }

        public SegmentedControl(string[] items, int selected, Brush fgSel, Brush fgDim, Action<int> onChange, bool vertical)
        {
            this.items = items; index = selected; this.fgSel = fgSel; this.fgDim = fgDim; this.onChange = onChange;
            vert = vertical;
            // Only the cross-axis thickness is fixed at 34; the length comes from layout.
            if (vertical) Width = 34; else Height = 34;
            track = new Border();
            track.CornerRadius = new CornerRadius(11);
            track.Background = new SolidColorBrush(Color.FromArgb(0x24, 0xFF, 0xFF, 0xFF));
            track.BorderThickness = new Thickness(1);
            track.BorderBrush = new SolidColorBrush(Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF));
            Children.Add(track);
            pill = new Border();
            pill.CornerRadius = new CornerRadius(9);
            // The 60 px width is only a starting value; MovePill and OnRenderSizeChanged resize
            // the pill to one segment.
            pill.Width = 60; pill.Height = pillH;
            pill.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            pill.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            // The margin pins the pill to the top-left inset, and the translate then shifts it by
            // index times the segment length.
            pill.Margin = new Thickness(pad, pad, 0, 0);
            pill.Background = new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF));
            pill.BorderThickness = new Thickness(1);
            pill.BorderBrush = new SolidColorBrush(Color.FromArgb(0x42, 0xFF, 0xFF, 0xFF));
            // The pill and the labels ignore hit testing, so the transparent hit borders are what
            // receive clicks.
            pill.IsHitTestVisible = false;
            pillTr = new TranslateTransform(0, 0);
            pill.RenderTransform = pillTr;
            Children.Add(pill);
            var g = new Grid();
            labels = new TextBlock[items.Length];
            for (int i = 0; i < items.Length; i++)
            {
                if (vertical) g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                else g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var lb = new TextBlock();
                lb.Text = items[i];
                lb.FontSize = 13;
                lb.FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI, Microsoft YaHei UI");
                lb.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                lb.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                lb.IsHitTestVisible = false;
                lb.Effect = GlassWindow.MakeTextShadow();
                labels[i] = lb;
                if (vertical) Grid.SetRow(lb, i); else Grid.SetColumn(lb, i);
                g.Children.Add(lb);
                var hit = new Border();
                // A transparent brush, not a null background, makes the whole cell clickable.
                hit.Background = Brushes.Transparent;
                hit.Cursor = Cursors.Hand;
                // Copies the loop variable so that each handler selects its own segment.
                int idx = i;
                hit.MouseLeftButtonUp += (x, e) => Select(idx);
                if (vertical) Grid.SetRow(hit, i); else Grid.SetColumn(hit, i);
                g.Children.Add(hit);
            }
            Children.Add(g);
            // Only colors are applied here; the pill first reaches its position when
            // OnRenderSizeChanged runs.
            ApplyColors();
        }
        void Select(int i)
        {
            // Clicking the current segment does nothing and does not fire onChange.
            if (i == index) return;
            index = i;
            MovePill();
            ApplyColors();
            if (onChange != null) onChange(i);
        }
        void ApplyColors()
        {
            for (int i = 0; i < labels.Length; i++)
            {
                labels[i].Foreground = (i == index) ? fgSel : fgDim;
                labels[i].FontWeight = (i == index) ? FontWeights.SemiBold : FontWeights.Normal;
            }
        }
        /// <summary>
        /// The segment length is (extent - 2*pad)/count, with a minimum of 10, falling back to 200
        /// before layout. For example, width 206 with 3 items gives segW≈66.7, so index 2 slides X
        /// to 133.3. BackEase with amplitude 0.35 overshoots slightly before settling.
        /// </summary>
        void MovePill()
        {
            if (vert)
            {
                double length = ActualHeight > 0 ? ActualHeight : 200;
                double segH = (length - pad * 2) / items.Length;
                if (segH < 10) segH = 10;
                pill.Height = segH;
                pill.Width = (ActualWidth > 0 ? ActualWidth : 32) - pad * 2;
                if (pillTr == null) return;
                var an = new DoubleAnimation(pillTr.Y, index * segH, TimeSpan.FromMilliseconds(200));
                an.EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.35 };
                pillTr.BeginAnimation(TranslateTransform.YProperty, an);
                return;
            }
            double ww = ActualWidth > 0 ? ActualWidth : 200;
            double segW = (ww - pad * 2) / items.Length;
            if (segW < 10) segW = 10;
            pill.Width = segW;
            if (pillTr == null) return;
            var a = new DoubleAnimation(pillTr.X, index * segW, TimeSpan.FromMilliseconds(200));
            a.EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.35 };
            pillTr.BeginAnimation(TranslateTransform.XProperty, a);
        }
        /// <summary>
        /// Removing the running animation with null lets the local value set next take effect, so a
        /// resize snaps the pill to its segment without animating.
        /// </summary>
        protected override void OnRenderSizeChanged(SizeChangedInfo info)
        {
            base.OnRenderSizeChanged(info);
            if (vert)
            {
                double length = ActualHeight > 0 ? ActualHeight : 200;
                double segH = (length - pad * 2) / items.Length;
                if (segH < 10) segH = 10;
                pill.Height = segH;
                pill.Width = (ActualWidth > 0 ? ActualWidth : 32) - pad * 2;
                if (pillTr != null) { pillTr.BeginAnimation(TranslateTransform.YProperty, null); pillTr.Y = index * segH; }
            }
            else
            {
                double ww = ActualWidth > 0 ? ActualWidth : 200;
                double segW = (ww - pad * 2) / items.Length;
                if (segW < 10) segW = 10;
                pill.Width = segW;
                if (pillTr != null) { pillTr.BeginAnimation(TranslateTransform.XProperty, null); pillTr.X = index * segW; }
            }
        }
    }
}
