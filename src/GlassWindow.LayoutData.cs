/*
 * Moves and resizes the window between its widget, bar, side and taskbar forms, and loads the
 * configuration, provider list and usage statistics it displays. Target rectangles come from
 * CanonicalRect or PanelPlacement and are passed to AnimateRectTo. While rectAnimOn is set,
 * RectAnimTick interpolates between the stored start (raO*) and target (raN*) rectangles every
 * rendering frame, and StopRectAnim snaps the WPF properties to the target. ParseArgs applies
 * command-line overrides before SanitizeConfig normalizes everything and EnsureProviders completes
 * the provider list. Usage statistics come from a script run on a background thread, are parsed
 * from JSON, and are applied on the dispatcher thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Text;

partial class GlassWindow : Window
{
    /// <summary>
    /// Runs as a CompositionTarget.Rendering handler (StopRectAnim unsubscribes it) and moves the
    /// native window one step per frame from the raO* rectangle toward the raN* rectangle.
    /// </summary>
    void RectAnimTick(object sender, EventArgs e)
    {
        if (!rectAnimOn) return;
        // Reentrancy guard: SetWindowPos and the property writes below can pump messages, and a
        // nested tick must not start a second step mid-frame.
        if (rectBusy) return;
        rectBusy = true;
        try
        {
            // Normalized progress from 0 to 1. Math.Max keeps a zero or negative raMs from
            // dividing by zero; such a duration finishes on the first tick.
            double a = rectClock.Elapsed.TotalMilliseconds / Math.Max(1, raMs);
            if (a > 1) a = 1;

            // Atomic every tick: HWND rectangle driven together with width/height,
            // so Win32 can never place a 72x72 window with a 360x540-style canvas.
            double ease = a * a * a * (a * (a * 6 - 15) + 10);

            // device pixels per DIP
            double sx = 1, sy = 1;
            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            if (source != null && source.CompositionTarget != null)
            {
                // WPF positions are in DIPs while SetWindowPos takes device pixels. At 150%
                // scaling M11 and M22 are 1.5, so a left of 100 DIPs becomes 150 px.
                Matrix m = source.CompositionTarget.TransformToDevice;
                sx = m.M11;
                sy = m.M22;
            }
            // Guards against a degenerate transform, which would otherwise collapse the window to
            // zero size.
            if (sx <= 0) sx = 1;
            if (sy <= 0) sy = 1;

            // Each edge is interpolated with the smootherstep value 6a^5 - 15a^4 + 10a^3. At a =
            // 0.5 the ease is 0.125 * (0.5 * (3 - 15) + 10) = 0.5, so the rectangle is exactly
            // halfway.
            double nl = raOl + (raNl - raOl) * ease;
            double nt = raOt + (raNt - raOt) * ease;
            double nw = raOw + (raNw - raOw) * ease;
            double nh = raOh + (raNh - raOh) * ease;
            // The native rect is set directly rather than through Left/Width, so position and size
            // change in one call. The WPF properties are only written once the animation ends.
            IntPtr hwnd = HandleNow();
            if (hwnd != IntPtr.Zero)
            {
                SetWindowPos(hwnd, IntPtr.Zero,
                    (int)Math.Round(nl * sx), (int)Math.Round(nt * sy),
                    (int)Math.Round(nw * sx), (int)Math.Round(nh * sy),
                    SWP_NOZORDER | SWP_NOACTIVATE);
            }

            // On the final frame the WPF properties are synced to the target, so later layout
            // reads match the native rectangle, and the clip and backdrop are refreshed for the
            // new size.
            if (a >= 1)
            {
                StopRectAnim();
                Left = raNl; Top = raNt; Width = raNw; Height = raNh;
                UpdateClip();
                ApplyDwmBackdrop();
                // A reveal waits until the geometry has settled. The content is then rebuilt at
                // its final size and faded in over 220 ms, unless the settings panel has taken
                // over the window.
                if (pendingReveal && !settingsOpen)
                {
                    pendingReveal = false;
                    Rebuild();
                    if (contentGrid != null)
                    {
                        contentGrid.Visibility = Visibility.Visible;
                        contentGrid.Opacity = 0;
                        contentGrid.BeginAnimation(OpacityProperty,
                            new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(AnimMs(220)))
                            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
                    }
                    RepaintSoon();
                }
            }
        }
        finally
        {
            rectBusy = false;
        }
    }

    /// <summary>
    /// Corrects drift after layout. If the window is more than 3 DIPs off the expected size in
    /// either dimension, it animates back to the panel size (settings open) or the current form's
    /// size.
    /// </summary>
    void VerifySettledSize()
    {
        double targetSW, targetSH;
        if (settingsOpen)
        {
            Size ps = PanelSize();
            targetSW = ps.Width;
            targetSH = ps.Height;
        }
        else
        {
            targetSW = CurrentWidth();
            targetSH = CurrentHeight();
        }
        // The 3-DIP tolerance absorbs rounding from the DIP-to-pixel conversion, so a settled
        // window does not restart an animation.
        if (Math.Abs(Width - targetSW) <= 3 && Math.Abs(Height - targetSH) <= 3) return;

        double nl, nt;
        if (settingsOpen)
        {
            double ox, oy;
            // Only the position is used here; the grow-origin outputs are ignored.
            PanelPlacement(new Size(targetSW, targetSH), out nl, out nt, out ox, out oy);
        }
        else
        {
            CanonicalRect(targetSW, targetSH, out nl, out nt);
        }
        Log("settle fix " + (int)Width + "x" + (int)Height + " -> " + (int)targetSW + "x" + (int)targetSH);
        AnimateRectTo(nl, nt, targetSW, targetSH, AnimMs(240), false);
    }

    /// <summary>
    /// Safe to call repeatedly: once rectAnimOn is cleared, later calls return at once. Stopping
    /// early still jumps to the target rectangle rather than freezing mid-way.
    /// </summary>
    void StopRectAnim()
    {
        if (!rectAnimOn) return;
        rectAnimOn = false;
        CompositionTarget.Rendering -= RectAnimTick;
        Left = raNl; Top = raNt; Width = raNw; Height = raNh;
        UpdateClip();
        ApplyDwmBackdrop();
    }

    // ===== Layout engine: one canonical rect per form. =====
    static double EaseOutCubic(double t) { double u = 1 - t; return 1 - u * u * u; }
    /// <summary>
    /// Overshoots past 1 before settling. With s = 0.22 it is 0 at t = 0 and exactly 1 at t = 1.
    /// </summary>
    static double EaseOutBack(double t) { double u = t - 1; double s = 0.22; return 1 + (s + 1) * u * u * u + s * u * u; }

    // Window-coordinate rect for the current form (no Left/Top side effects).
    void CanonicalRect(double nw, double nh, out double nl, out double nt)
    {
        Rect wa = SystemParameters.WorkArea;
        if (IsBar())
        {
            nl = wa.Left + (wa.Width - nw) / 2;
            nt = wa.Top;
            return;
        }
        if (IsTaskbarWidget())
        {
            Rect td = TaskbarDockRect(nw, nh);
            nl = td.Left;
            nt = td.Top;
            return;
        }
        if (IsSide())
        {
            // A non-negative sideY is a stored vertical position; a negative one means centre
            // vertically.
            nl = cfg.sideEdge == "left" ? wa.Left : wa.Right - nw;
            nt = cfg.sideY >= 0 ? cfg.sideY : wa.Top + (wa.Height - nh) / 2;
            // Keeps a 4-DIP margin top and bottom. Example: with work area 0–1040, height 600 and
            // sideY 700, the bottom check moves nt to 1040 - 4 - 600 = 436.
            if (nt < wa.Top + 4) nt = wa.Top + 4;
            if (nt + nh > wa.Bottom - 4) nt = wa.Bottom - 4 - nh;
            return;
        }
        AnchorRect(nw, nh, out nl, out nt);
    }

    // Content island cross-fades only.
    void BeginContentCrossFade(double ms)
    {
        if (contentGrid == null) return;
        double from = contentGrid.Opacity;
        // Starts from at least 0.35 opacity, so a refresh while the content is nearly invisible
        // does not blink from zero.
        if (from < 0.35) from = 0.35;
        var ca = new DoubleAnimation(from, 1, TimeSpan.FromMilliseconds(AnimMs(ms)));
        ca.EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut };
        contentGrid.BeginAnimation(OpacityProperty, ca);
    }

    void AnimateBarWidth()
    {
        double tgtW = CurrentWidth(), tgtH = CurrentHeight();
        // Skips the animation when the size is already within 1 DIP of the target, so repeated
        // calls during updates are no-ops.
        if (Math.Abs(Width - tgtW) < 1 && Math.Abs(Height - tgtH) < 1) return;
        double nl, nt;
        CanonicalRect(tgtW, tgtH, out nl, out nt);
        AnimateRectTo(nl, nt, tgtW, tgtH, AnimMs(320), false);
    }

    /// <summary>
    /// Unlike AnimateBarWidth, this always starts an animation, even when the window already has
    /// the target rectangle.
    /// </summary>
    void AnimateRectAlways(double ms)
    {
        double nw = CurrentWidth(), nh = CurrentHeight();
        double nl, nt;
        CanonicalRect(nw, nh, out nl, out nt);
        AnimateRectTo(nl, nt, nw, nh, AnimMs(ms), false);
    }

    void SetForm(string form, bool animate)
    {
        // Any unrecognized form name becomes "widget". This matches SanitizeConfig, so cfg.form
        // only ever holds the four known values.
        if (form != "bar" && form != "side" && form != "taskbar") form = "widget";
        if (tip != null) tip.IsOpen = false;
        // Choosing the current form again only re-applies the layout, and only when not animating.
        // Nothing is saved or rebuilt.
        if (cfg.form == form)
        {
            if (!animate) ApplyLayout();
            return;
        }
        string oldForm = cfg.form;
        cfg.form = form;
        SaveConfigDebounced();
        Rebuild();
        // While settings are open the window keeps the panel's geometry. The new form is saved and
        // rebuilt, but the window is not moved until the panel closes.
        if (settingsOpen)
        {
            // settings panel open: just refresh the panel
            QueuePanelRefresh();
            return;
        }
        double nw = CurrentWidth(), nh = CurrentHeight();
        Rect wa = SystemParameters.WorkArea;
        double nl, nt;
        if (form == "taskbar")
        {
            Rect td = TaskbarDockRect(nw, nh);
            nl = td.Left; nt = td.Top;
        }
        else if (form == "bar")
        {
            nl = wa.Left + (wa.Width - nw) / 2;
            nt = wa.Top;
        }
        else if (form == "side")
        {
            nl = cfg.sideEdge == "left" ? wa.Left : wa.Right - nw;
            nt = cfg.sideY >= 0 ? cfg.sideY : wa.Top + (wa.Height - nh) / 2;
            if (nt < wa.Top + 4) nt = wa.Top + 4;
            if (nt + nh > wa.Bottom - 4) nt = wa.Bottom - 4 - nh;
        }
        else
        {
            // coming from another form: keep the current center
            double fullW = ActualWidth > 0 ? ActualWidth : Width;
            // ActualWidth is 0 before the first layout pass, so the requested Width is used as the
            // size for the centre.
            double fullH = ActualHeight > 0 ? ActualHeight : Height;
            nl = Left; nt = Top;
            if (form == "widget" && oldForm != "widget")
            {
                double cx = Left + fullW / 2, cy = Top + fullH / 2;
                nl = cx - nw / 2; nt = cy - nh / 2;
            }
            // Keeps a 6-DIP margin. Right and bottom are clamped first, then left and top, so a
            // window larger than the work area ends up pinned to the top-left margin.
            if (nl + nw > wa.Right - 6) nl = wa.Right - 6 - nw;
            if (nt + nh > wa.Bottom - 6) nt = wa.Bottom - 6 - nh;
            if (nl < wa.Left + 6) nl = wa.Left + 6;
            if (nt < wa.Top + 6) nt = wa.Top + 6;
        }
        // The animated path hands the same target rectangle to AnimateRectTo, while the immediate
        // path writes the properties directly. Both then refresh the clip, sheen and content fade.
        if (animate) AnimateRectTo(nl, nt, nw, nh, AnimMs(430), true);
        else { Left = nl; Top = nt; Width = nw; Height = nh; }

        UpdateClip();
        StartSheen();
        FadeContent(animate);
        RepaintSoon();
    }

    void FadeContent(bool animate)
    {
        if (layers == null) return;
        // Without animation the layer is set fully opaque at once. With animation it rises from
        // 0.3 rather than 0, so the old content never fully disappears.
        if (!animate) { layers.Opacity = 1; return; }
        var a = new DoubleAnimation(0.3, 1, TimeSpan.FromMilliseconds(AnimMs(340)));
        a.EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut };
        layers.BeginAnimation(OpacityProperty, a);
    }

    // Use measured rendered size; fall back to estimates before first measurement.
    Size PanelSize()
    {
        // A measured size counts only when both sides exceed 60 DIPs; smaller values are treated
        // as not yet measured.
        if (measuredPanel.Width > 60 && measuredPanel.Height > 60) return measuredPanel;
        if (IsBar() || IsTaskbarWidget()) return new Size(860, 300);
        if (IsSide()) return new Size(400, 560);
        return new Size(392, 556); // widget form — estimate until measured
    }

    /// <summary>
    /// Computes where the settings panel of size sp opens for the current form. ox and oy report
    /// the edge it grows from, as fractions: 0 for left or top, 0.5 for centre, 1 for right or
    /// bottom.
    /// </summary>
    void PanelPlacement(Size sp, out double nl, out double nt, out double ox, out double oy)
    {
        Rect wa = SystemParameters.WorkArea;
        if (IsSide())
        {
            double w = CurrentWidth(), h = CurrentHeight();
            double cnl, cnt;
            CanonicalRect(w, h, out cnl, out cnt);
            if (cfg.sideEdge == "left")
            {
                // The panel sits 12 DIPs beside the docked strip and is vertically centred on it.
                nl = cnl + w + 12;          // spawn beside dock, growing right
                ox = 0;
            }
            else
            {
                nl = cnl - sp.Width - 12;   // grow right-to-left
                ox = 1;
            }
            nt = cnt + h / 2 - sp.Height / 2;
            oy = 0.5;
        }
        else if (IsBar() || IsTaskbarWidget())
        {
            double w = CurrentWidth(), h = CurrentHeight();
            double cnl, cnt;
            CanonicalRect(w, h, out cnl, out cnt);
            nl = cnl + w / 2 - sp.Width / 2;
            nt = cnt + h + 12;             // below bar; flip above if near bottom
            ox = 0.5;
            oy = 0;
            // Near the bottom of the work area the panel flips above the bar and grows upward (oy
            // = 1).
            if (nt + sp.Height > wa.Bottom - 8) { nt = cnt - sp.Height - 12; oy = 1; }
        }
        else
        {
            // Widget: anchor settings away from the dock.
            double ww = CurrentWidth(), wh = CurrentHeight();
            double wx, wy;
            // A saved position is used only when both widgetX and widgetY are non-negative.
            // Otherwise the default bottom-right spot, 18 DIPs from the corner, is assumed.
            if (cfg.widgetX >= 0 && cfg.widgetY >= 0)
            {
                wx = cfg.widgetX;
                wy = cfg.widgetY;
            }
            else
            {
                wx = wa.Right - ww - 18;
                wy = wa.Bottom - wh - 18;
            }
            double wcx = wx + ww / 2, wcy = wy + wh / 2;
            bool rightHalf = wcx > wa.Left + wa.Width / 2;
            bool bottomHalf = wcy > wa.Top + wa.Height / 2;
            // open away from the nearest anchored corner
            nl = rightHalf ? wx + ww - sp.Width : wx;
            nt = bottomHalf ? wy + wh - sp.Height : wy;
            ox = rightHalf ? 1 : 0;
            oy = bottomHalf ? 1 : 0;
            // Within 16% of the work-area centre on an axis, the panel grows from its middle on
            // that axis. In the example above, 762 > 307 and 232 > 166.4, so the corner origin is
            // kept.
            if (Math.Abs(wcx - (wa.Left + wa.Width / 2)) < wa.Width * 0.16) ox = 0.5;
            if (Math.Abs(wcy - (wa.Top + wa.Height / 2)) < wa.Height * 0.16) oy = 0.5;
        }
        // clamp to screen
        if (nl < wa.Left + 8) nl = wa.Left + 8;
        if (nt < wa.Top + 8) nt = wa.Top + 8;
        if (nl + sp.Width > wa.Right - 8) nl = wa.Right - 8 - sp.Width;
        if (nt + sp.Height > wa.Bottom - 8) nt = wa.Bottom - 8 - sp.Height;
    }

    // ---------------- config ----------------
    void SanitizeConfig()
    {
        if (cfg.form != "bar" && cfg.form != "side" && cfg.form != "taskbar") cfg.form = "widget";
        if (cfg.displayCurrency != "USD" && cfg.displayCurrency != "CNY") cfg.displayCurrency = "original";
        if (cfg.usageSource != "openclaw") cfg.usageSource = "auto";
        // NaN, infinite, non-positive or implausibly large exchange rates are replaced by 7.10.
        if (double.IsNaN(cfg.usdCnyRate) || double.IsInfinity(cfg.usdCnyRate) || cfg.usdCnyRate <= 0 || cfg.usdCnyRate > 1000) cfg.usdCnyRate = 7.10;
        if (cfg.density != "simple" && cfg.density != "detailed") cfg.density = "normal";
        if (cfg.period != "week" && cfg.period != "month") cfg.period = "today";
        if (cfg.weekMode != "monday") cfg.weekMode = "rolling";
        if (cfg.theme != "light" && cfg.theme != "system") cfg.theme = "dark";
        if (cfg.appStyle != "aurora" && cfg.appStyle != "minimal") cfg.appStyle = "liquid";
        if (cfg.appBackgroundOpacity < 0) cfg.appBackgroundOpacity = 0;
        if (cfg.appBackgroundOpacity > 100) cfg.appBackgroundOpacity = 100;
        if (cfg.refreshSec < 5) cfg.refreshSec = 15;
        if (cfg.frost < 0) cfg.frost = 70;
        if (cfg.frost > 100) cfg.frost = 100;
        if (cfg.sideEdge != "left" && cfg.sideEdge != "right") cfg.sideEdge = "right";
        if (cfg.lang != "en" && cfg.lang != "zh") cfg.lang = "zh";
        if (cfg.animSpeed != "calm" && cfg.animSpeed != "fast") cfg.animSpeed = "normal";
        if (cfg.perfMode != "full" && cfg.perfMode != "smooth") cfg.perfMode = "auto";
        if (cfg.animFps < 15) cfg.animFps = 15;
        if (cfg.animFps > 60) cfg.animFps = 60;
        if (cfg.colorDepth < 0) cfg.colorDepth = 0;
        if (cfg.colorDepth > 3) cfg.colorDepth = 3;
        if (cfg.glass < 0.0) cfg.glass = 0.0;
        if (cfg.glass > 1.0) cfg.glass = 1.0;
        // Runs last, so provider repair happens on every sanitize, including after command-line
        // overrides.
        EnsureProviders();
    }

    ProviderCfg MkProv(string id, string name, string baseUrl, string path, string kind)
    {
        ProviderCfg p = new ProviderCfg();
        p.id = id; p.name = name; p.baseUrl = baseUrl; p.balancePath = path; p.kind = kind;
        return p;
    }

    /// <summary>
    /// Builds a fresh list on each call. EnsureProviders depends on this because it adds these
    /// instances to the config, and shared instances would alias between calls.
    /// </summary>
    List<ProviderCfg> DefaultProviders()
    {
        List<ProviderCfg> l = new List<ProviderCfg>();
        l.Add(MkProv("openai", "OpenAI / GPT", "https://api.openai.com", "", "openai"));
        l.Add(MkProv("anthropic", "Claude", "https://api.anthropic.com", "", "anthropic"));
        // Generic entry with only a scheme as base URL. It reuses another entry's kind, so it is
        // parsed with that format and the user fills in the host.
        l.Add(MkProv("compatible", "自定义兼容 API", "https://", "/v1/user/info", "siliconflow"));
        l.Add(MkProv("deepseek", "DeepSeek", "https://api.deepseek.com", "/user/balance", "deepseek"));
        l.Add(MkProv("moonshot", "Moonshot", "https://api.moonshot.cn", "/v1/users/me/balance", "moonshot"));
        l.Add(MkProv("siliconflow", "硅基流动", "https://api.siliconflow.cn", "/v1/user/info", "siliconflow"));
        l.Add(MkProv("openrouter", "OpenRouter", "https://openrouter.ai", "/api/v1/credits", "openrouter"));
        l.Add(MkProv("glm", "智谱 GLM", "https://open.bigmodel.cn", "", "glm"));
        return l;
    }

    // Repair UTF-8-as-CP936 mojibake saved in earlier configs.
    static string RepairMojibake(string s)
    {
        // Only strings containing a CJK ideograph (U+4E00–U+9FFF) are candidates, because the
        // garbled form of UTF-8 text read as code page 936 shows up as such characters.
        if (string.IsNullOrEmpty(s)) return s;
        bool han = false;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c >= 0x4E00 && c <= 0x9FFF) { han = true; break; }
        }
        if (!han) return s;
        try
        {
            // Reverses the garbling: the string goes back to code page 936 bytes, which are
            // decoded as UTF-8.
            byte[] b = Encoding.GetEncoding(936).GetBytes(s);
            string d = Encoding.UTF8.GetString(b);
            // The repair is accepted only if decoding produced no U+FFFD replacement character,
            // still contains CJK text and actually changed. Genuine Chinese names fail these
            // checks and are returned unchanged.
            if (d.IndexOf((char)0xFFFD) >= 0) return s;
            bool cjk = false;
            for (int i = 0; i < d.Length; i++)
            {
                char c = d[i];
                if (c >= 0x4E00 && c <= 0x9FFF) { cjk = true; break; }
            }
            if (cjk && d != s) return d;
        }
        catch { }
        return s;
    }

    void EnsureProviders()
    {
        if (cfg.providers == null) cfg.providers = new List<ProviderCfg>();
        // Names are repaired in place before anything else, so they are fixed whether the list
        // came from an older config or not.
        for (int ri = 0; ri < cfg.providers.Count; ri++) cfg.providers[ri].name = RepairMojibake(cfg.providers[ri].name);
        // An empty list is seeded with the defaults, and a legacy flat key is copied into the
        // fixed-id entry that holds it.
        if (cfg.providers.Count == 0)
        {
            cfg.providers = DefaultProviders();
            if (!string.IsNullOrEmpty(cfg.key))
            {
                ProviderById("deepseek").key = cfg.key;
            }
        }
        // add missing known providers (forward compatibility)
        List<ProviderCfg> defs = DefaultProviders();
        for (int i = 0; i < defs.Count; i++)
        {
            if (ProviderById(defs[i].id) == null) cfg.providers.Add(defs[i]);
        }
        // migrate flat cfg.key into the deepseek entry, then keep it synced
        ProviderCfg ds = ProviderById("deepseek");
        if (ds != null)
        {
            // A key already stored on the entry wins over the flat key. The flat field is then
            // overwritten from the entry, so the entry is the source of truth.
            if (string.IsNullOrEmpty(ds.key) && !string.IsNullOrEmpty(cfg.key)) ds.key = cfg.key;
            cfg.key = ds.key;
        }
        // A selected provider id that no longer exists falls back to the first entry.
        if (ProviderById(cfg.provider) == null) cfg.provider = cfg.providers[0].id;
    }

    /// <summary>
    /// Linear search by exact, case-sensitive id. It returns null for a null id or a missing list.
    /// </summary>
    ProviderCfg ProviderById(string id)
    {
        if (cfg.providers == null || id == null) return null;
        for (int i = 0; i < cfg.providers.Count; i++)
            if (cfg.providers[i].id == id) return cfg.providers[i];
        return null;
    }

    ProviderCfg CurrentProvider()
    {
        ProviderCfg p = ProviderById(cfg.provider);
        if (p == null && cfg.providers != null && cfg.providers.Count > 0) p = cfg.providers[0];
        return p;
    }

    /// <summary>
    /// Returns 0 both for the first entry and for an unknown id, so callers cannot tell the two
    /// apart.
    /// </summary>
    int ProviderIndex(string id)
    {
        if (cfg.providers == null) return 0;
        for (int i = 0; i < cfg.providers.Count; i++)
            if (cfg.providers[i].id == id) return i;
        return 0;
    }

    // ---------------- args ----------------
    void ParseArgs()
    {
        // args[0] is the executable path, which never matches any flag, so scanning from index 0
        // is harmless.
        string[] args = Environment.GetCommandLineArgs();
        for (int i = 0; i < args.Length; i++)
        {
            string a = args[i];
            if (a == "--settings") argAutoSettings = true;
            else if (a == "--inspect") argInspect = true;
            else if (a == "--noextend") noFrameExtend = true;
            else if (a == "--soft") softForced = true;
            else if (a == "--fpsprobe") frameProbe = true;
            else if (a == "--keepglass") keepLayered = true;
            else if (a == "--fpspassive") { frameProbe = true; probePassive = true; }
            else if (a.StartsWith("--perf=")) { cfg.perfMode = a.Substring(7); argTouched = true; }
            else if (a.StartsWith("--form=")) { cfg.form = a.Substring(7); argTouched = true; }
            else if (a.StartsWith("--theme=")) { cfg.theme = a.Substring(8); argTouched = true; }
            else if (a.StartsWith("--density=")) { cfg.density = a.Substring(10); argTouched = true; }
            else if (a.StartsWith("--frost=")) { cfg.frost = (int)ToDbl(a.Substring(8)); argTouched = true; }
        }
        if (softForced)
            System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
        SanitizeConfig();
        try
        {
            // base path is Tier/65536: >=2 full 3D pipeline, 1 reduced, 0 software-only
            renderTier = System.Windows.Media.RenderCapability.Tier >> 16;
        }
        catch { renderTier = 2; }
        // Forced software rendering counts as tier 0, so auto mode then picks the smooth path.
        if (softForced) renderTier = 0;
        perfSmooth = cfg.perfMode == "smooth" || (cfg.perfMode == "auto" && renderTier < 2);
        forceAcrylic = cfg.perfMode == "smooth";
        Log("render tier=" + renderTier + " soft=" + softForced + " perf=" + cfg.perfMode + " smooth=" + perfSmooth + " acrylic=" + forceAcrylic + " fps=" + AnimFpsClamped());
    }

    // ---------------- data ----------------
    void RefreshNow()
    {

        // The provider fetch and billing reports start first. Local statistics are read only when
        // the usage source is the local script.
        BeginFetch(CurrentProvider());
        BeginAllBillingReports();
        if (cfg.usageSource != "openclaw")
        {
            // Not using local OpenClaw stats: usage numbers stay hidden
            // until the selected provider report succeeds.
            this.offline = !IsProviderUsageSource() || ActiveReport()==null || !ActiveReport().usageOk;
            this.UpdateUI();
            this.UpdateChart();
            this.UpdateAppWindow();
            return;
        }
        // ReadStats can block for many seconds per attempt, so it runs on a background thread. All
        // field writes and UI updates are marshalled back through the dispatcher.
        Thread t = new Thread(delegate()
        {
            try
            {
                StatsData s = ReadStats();
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    // On failure the previous stats object is kept and only offline is raised, so
                    // a transient failure does not wipe the stored data.
                    if (s != null && s.ok && s.today != null)
                    {
                        stats = s;
                        offline = false;
                        Log("stats ok today.tokens=" + s.today.tokens);
                    }
                    else
                    {
                        offline = true;
                        Log("stats offline/empty");
                    }
                    UpdateUI();
                    UpdateChart();
                    NudgeRender();
                }));
            }
            catch (Exception ex)
            {
                Log("stats thread err " + ex.Message);
                Dispatcher.BeginInvoke(new Action(delegate { offline = true; UpdateUI(); }));
            }
        });
        t.IsBackground = true;
        t.Start();
    }

    // Try the stats script in each WSL distro (last working one first),
    // then fall back to a Windows python.
    StatsData ReadStats()
    {
        // The script runs in each WSL distribution in turn, and each attempt may block up to 12 s.
        // With n distributions the worst case is (n + 3) × 12 s before null is returned.
        string wk = "--week=" + (cfg.weekMode == "monday" ? "monday" : "rolling");
        string script = StatsScriptPath();
        List<string> distros = new List<string>(WslDistros());
        // The distribution that last produced data is moved to the front, so later refreshes
        // usually succeed on the first try.
        if (!string.IsNullOrEmpty(wslDistroWorked) && distros.Contains(wslDistroWorked))
        {
            distros.Remove(wslDistroWorked);
            distros.Insert(0, wslDistroWorked);
        }
        // A null entry means running wsl.exe without -d, which uses the default distribution.
        if (distros.Count == 0) distros.Add(null);
        foreach (string d in distros)
        {
            string json = RunStatsProcess("wsl.exe", (string.IsNullOrEmpty(d) ? "" : "-d " + QuoteArg(d) + " ") + "-e /usr/bin/python3 " + QuoteArg(script) + " " + wk, 12000);
            if (json == null) continue;
            StatsData sd = ParseStats(json);
            if (sd != null && sd.ok)
            {
                // Remembered only for a named distribution, since null cannot be reordered to the
                // front.
                if (!string.IsNullOrEmpty(d)) wslDistroWorked = d;
                return sd;
            }
        }
        // last resort: run the script with a Windows python
        foreach (string py in new string[] { "python", "python3", "py" })
        {
            string json = RunStatsProcess(py, "\"" + WinScriptPath() + "\" " + wk, 12000);
            if (json == null) continue;
            StatsData sd = ParseStats(json);
            if (sd != null && sd.ok) { Log("stats via windows python: " + py); return sd; }
        }
        Log("stats unavailable: no wsl distro and no windows python produced data");
        return null;
    }

    // stats.py next to the exe
    string WinScriptPath()
    {
        try
        {
            string wp = System.IO.Path.Combine(AppDir(), "stats.py");
            if (File.Exists(wp)) return wp;
        }
        catch { }
        // Fallback is the bare file name, which the child process resolves against its working
        // directory.
        return "stats.py";
    }

    /// <summary>
    /// Runs a process and returns its full standard output. It returns null on a timeout or when
    /// the process cannot be started.
    /// </summary>
    string RunStatsProcess(string file, string args, int timeoutMs)
    {
        try
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = file;
            psi.Arguments = args;
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            using (Process p = Process.Start(psi))
            {
                // stderr is drained in the background so a chatty script cannot fill its pipe and block.
                p.BeginErrorReadLine();
                string outp = null;
                // stdout is read on a separate thread, so the timeout can be enforced with Join. A
                // blocking ReadToEnd on this thread would wait forever on a hung script.
                Thread th = new Thread(delegate() { try { outp = p.StandardOutput.ReadToEnd(); } catch { } });
                th.IsBackground = true;
                th.Start();
                if (!th.Join(timeoutMs))
                {
                    // Killing the process closes its stdout, which lets the reader thread end;
                    // that thread is a background thread either way.
                    try { p.Kill(); } catch { }
                    Log("stats read timeout - killed " + file);
                    return null;
                }
                // stdout has already closed here; the short wait only lets the process exit before
                // the Process object is disposed.
                try { p.WaitForExit(3000); } catch { }
                return outp;
            }
        }
        catch (Exception ex)
        {
            Log("stats spawn err " + file + ": " + ex.Message);
            return null;
        }
    }

    static string QuoteArg(string s)
    {
        // Wraps in quotes only when a space is present; other values pass through unchanged.
        if (s.IndexOf(' ') >= 0) return "\"" + s + "\"";
        return s;
    }

    /// <summary>
    /// Always returns a non-null object. A missing required key or a wrongly shaped value throws
    /// inside the try and ends as ok = false, with any fields parsed so far left in place.
    /// </summary>
    StatsData ParseStats(string json)
    {
        StatsData sd = new StatsData();
        try
        {
            Dictionary<string, object> d = (Dictionary<string, object>)js.DeserializeObject(json);
            if (d == null) { sd.ok = false; return sd; }
            sd.ok = ToBool(d["ok"]);
            sd.generatedAt = ToLong(d["generated_at"]);
            sd.today = ParseUsage(d["today"]);
            sd.week = ParseUsage(d["week"]);
            sd.month = ParseUsage(d["month"]);
            sd.total = ParseUsage(d["total"]);
            sd.buckets = ParseBuckets(d, "buckets");
            sd.bucketsWeek = ParseBuckets(d, "buckets_week");
            sd.bucketsMonth = ParseBuckets(d, "buckets_month");
            sd.models = new List<ModelStat>();
            // "models" and "providers" are optional and become empty lists when absent. Inside
            // each element every listed key is required.
            if (d.ContainsKey("models") && d["models"] is object[])
            {
                foreach (object o in (object[])d["models"])
                {
                    Dictionary<string, object> m = (Dictionary<string, object>)o;
                    ModelStat ms = new ModelStat();
                    ms.model = ToStr(m["model"]);
                    ms.tokens = ToLong(m["tokens"]);
                    ms.cost = ToDbl(m["cost"]);
                    ms.input = ToLong(m["input"]);
                    ms.output = ToLong(m["output"]);
                    sd.models.Add(ms);
                }
            }
            sd.providers = new List<ProviderUsageStat>();
            if (d.ContainsKey("providers") && d["providers"] is object[])
            {
                foreach (object o in (object[])d["providers"])
                {
                    Dictionary<string, object> m = (Dictionary<string, object>)o;
                    ProviderUsageStat ps = new ProviderUsageStat();
                    ps.provider = ToStr(m["provider"]);
                    // Each period is optional per provider. A missing period stays unset rather
                    // than zero.
                    if (m.ContainsKey("today")) ps.today = ParseUsage(m["today"]);
                    if (m.ContainsKey("week")) ps.week = ParseUsage(m["week"]);
                    if (m.ContainsKey("month")) ps.month = ParseUsage(m["month"]);
                    sd.providers.Add(ps);
                }
            }
        }
        catch (Exception ex)
        {
            Log("parse err " + ex.Message);
            sd.ok = false;
        }
        return sd;
    }

    List<HourBucket> ParseBuckets(Dictionary<string, object> d, string key)
    {
        List<HourBucket> list = new List<HourBucket>();
        // A missing or non-array key gives an empty list. A malformed bucket throws up to
        // ParseStats, which marks the whole result as failed.
        if (d != null && d.ContainsKey(key) && d[key] is object[])
        {
            foreach (object o in (object[])d[key])
            {
                Dictionary<string, object> m = (Dictionary<string, object>)o;
                HourBucket b = new HourBucket();
                b.t = ToLong(m["t"]);
                b.tokens = ToLong(m["tokens"]);
                b.cost = ToDbl(m["cost"]);
                b.input = ToLong(m["input"]);
                b.output = ToLong(m["output"]);
                b.cacheRead = ToLong(m["cache_read"]);
                b.cacheWrite = ToLong(m["cache_write"]);
                b.msgs = ToLong(m["msgs"]);
                list.Add(b);
            }
        }
        return list;
    }

    /// <summary>
    /// Catches its own errors, so a malformed usage block yields a partly or wholly default object
    /// instead of failing the parse.
    /// </summary>
    UsageData ParseUsage(object o)
    {
        UsageData u = new UsageData();
        try
        {
            Dictionary<string, object> d = (Dictionary<string, object>)o;
            u.tokens = ToLong(d["tokens"]);
            u.cost = ToDbl(d["cost"]);
            u.input = ToLong(d["input"]);
            u.output = ToLong(d["output"]);
            u.cacheRead = ToLong(d["cache_read"]);
            u.cacheWrite = ToLong(d["cache_write"]);
            u.msgs = ToLong(d["msgs"]);
        }
        catch (Exception ex) { Log("usage err " + ex.Message); }
        return u;
    }

    /// <summary>
    /// Returns the balance record for a provider id, creating and storing it on first use. A null
    /// id shares the entry keyed by the empty string.
    /// </summary>
    BalInfo Bal(string id)
    {
        if (id == null) id = "";
        BalInfo b;
        if (!bals.TryGetValue(id, out b)) { b = new BalInfo(); bals[id] = b; }
        return b;
    }

    /// <summary>
    /// These three kinds are handled as having no balance endpoint.
    /// </summary>
    bool IsNoApi(ProviderCfg p)
    {
        return p != null && (p.kind == "glm" || p.kind == "zhipu" || p.kind == "bigmodel");
    }

    string BalanceUrl(ProviderCfg p)
    {
        string b = p.baseUrl == null ? "" : p.baseUrl.TrimEnd('/');
        string b2 = p.balancePath == null ? "" : p.balancePath;
        if (b2.Length > 0 && b2[0] != '/') b2 = "/" + b2;
        return b + b2;
    }

    /// <summary>
    /// Blocking GET with 8 s connect and read timeouts. Non-success status codes surface as a
    /// WebException from GetResponse, which is left to the caller.
    /// </summary>
    string HttpGet(string url, string key)
    {
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        req.Method = "GET";
        req.Timeout = 8000;
        req.ReadWriteTimeout = 8000;
        req.UserAgent = "TokenGlass/" + VERSION;
        if (url != null && url.IndexOf("api.github.com", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            req.Accept = "application/vnd.github+json";
        }
        if (!string.IsNullOrEmpty(key))
        {
            // The key is sent as a Bearer token only when it is non-empty.
            req.Headers[HttpRequestHeader.Authorization] = "Bearer " + key;
        }
        using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
        {
            // The body is always decoded as UTF-8, whatever charset the response declares.
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                return sr.ReadToEnd();
            }
        }
    }

    // Stream a URL to a local file.
    void DownloadTo(string url, string dest)
    {
        // Blocking, with 30 s timeouts, so callers must run it off the UI thread. Errors
        // propagate, and bytes written before a failure remain in dest.
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        req.Method = "GET";
        req.Timeout = 30000;
        req.ReadWriteTimeout = 30000;
        req.AllowAutoRedirect = true;
        req.UserAgent = "TokenGlass/" + VERSION;
        using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
        using (Stream src = resp.GetResponseStream())
        using (FileStream fs = new FileStream(dest, FileMode.Create, FileAccess.Write))
        {
            byte[] buf = new byte[81920];
            int n;
            while ((n = src.Read(buf, 0, buf.Length)) > 0)
            {
                fs.Write(buf, 0, n);
            }
        }
    }

}
