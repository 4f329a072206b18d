/*
 * Handles pointer input and the settings panel for the glass window. Hovering a chart bar fills
 * and opens a shared tooltip. A left press either marks a click that opens the app window or
 * starts a drag candidate. The drag becomes real after a 6 pixel move and is then driven each
 * frame by DragTick. On release, FinishDrag stores the final position or switches form. The flags
 * dragCandidate, dragMoved, dragging, dragTickOn and appClickCandidate carry the gesture state
 * from press to release. A separate path opens, closes and rebuilds the settings panel with
 * animated moves of the window rect, and CheckGameHide hides the window while another window
 * covers the primary screen.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using TokenGlass;

internal partial class GlassWindow : Window {
    /// <summary>
    /// Rebuilds the tooltip from scratch on every hover, adding a time label, a total, an
    /// input/output line, a cache line and a cost line. When AppHasTokenBreakdown is false, the two
    /// split lines show a fixed "unavailable" text instead of numbers.
    /// </summary>
    private void OnBarEnter(System.Windows.Shapes.Rectangle bar, HourBucket b) {
        tipStack.Children.Clear();
        string when = BucketLabel(b.t);
        tipStack.Children.Add(TB(when, 11, Brushes.White));
        var total = TB(T("总计 ", "Total ") + FmtNum(b.tokens), 11, Brushes.White); tipStack.Children.Add(total);
        var io = TB(AppHasTokenBreakdown() ? (T("输入 ", "In ") + FmtNum(b.input) + T(" · 输出 ", " · Out ") + FmtNum(b.output)) : T("输入/输出拆分不可用", "Input/output split unavailable"), 9, new SolidColorBrush(Color.FromArgb(170, 255, 255, 255))); tipStack.Children.Add(io);
        var cc = TB(AppHasTokenBreakdown() ? (T("缓存读 ", "Cache r ") + FmtNum(b.cacheRead) + T(" · 写 ", " · w ") + FmtNum(b.cacheWrite)) : T("缓存拆分不可用", "Cache split unavailable"), 9, new SolidColorBrush(Color.FromArgb(170, 255, 255, 255))); tipStack.Children.Add(cc);
        // For the provider usage source, buckets are whole days and carry no per-bucket cost, so a
        // fixed note replaces the cost and message count.
        string sub = IsProviderUsageSource()
            ? T("官方 API · 日聚合 Tokens，费用见总计", "Official API · daily tokens; costs in total")
            : (T("费用 ", "Cost ") + FmtCost(b.cost) + T(" · 消息 ", " · Msgs ") + b.msgs);
        var s = TB(sub, 9, new SolidColorBrush(Color.FromArgb(170, 255, 255, 255))); tipStack.Children.Add(s);
        // The target is set before IsOpen, so the popup opens next to the bar being hovered.
        tip.PlacementTarget = bar;
        tip.IsOpen = true;
        AnimateTooltip(true);
    }

    private void OnBarLeave() {
        if (tip != null) tip.IsOpen = false;
    }

    /// <summary>
    /// The tooltip is also closed whenever the pointer leaves the whole window, not only when it
    /// leaves a bar.
    /// </summary>
    protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e) {
        base.OnMouseLeave(e);
        if (tip != null) tip.IsOpen = false;
    }

    /// <summary>
    /// Every call installs a fresh ScaleTransform with its origin at the bottom centre, so the tip
    /// grows from its lower edge. With show false, the method only resets the scale to 1 and runs
    /// no hide animation.
    /// </summary>
    private void AnimateTooltip(bool show) {
        tipBorder.RenderTransform = new ScaleTransform(1, 1);
        tipBorder.RenderTransformOrigin = new Point(0.5, 1);
        if (show) {
            tipBorder.Opacity = 0;
            var op = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(AnimMs(140)));
            tipBorder.BeginAnimation(OpacityProperty, op);
            // The cast matches the ScaleTransform assigned at the top of this method.
            var st = (ScaleTransform)tipBorder.RenderTransform;
            st.BeginAnimation(ScaleTransform.ScaleXProperty, new System.Windows.Media.Animation.DoubleAnimation(0.9, 1, TimeSpan.FromMilliseconds(AnimMs(140))));
            st.BeginAnimation(ScaleTransform.ScaleYProperty, new System.Windows.Media.Animation.DoubleAnimation(0.9, 1, TimeSpan.FromMilliseconds(AnimMs(140))));
        }
    }

    /// <summary>
    /// t is in Unix seconds and is shown as a local-time hour range. The end hour wraps with % 24,
    /// so an hour starting at 23 gives "23:00–00:00".
    /// </summary>
    private string HourLabel(long t) {
        DateTime d = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(t).ToLocalTime();
        int h = d.Hour, h2 = (h + 1) % 24;
        return h.ToString("00") + ":00–" + h2.ToString("00") + ":00";
    }

    /// <summary>
    /// Picks the label format. Provider data gets "MM-dd" plus a daily-total note, the "today"
    /// period gets an hour range, and "month" gets "MM-dd". Any other period gets a weekday label,
    /// a space and the MM-dd date.
    /// </summary>
    private string BucketLabel(long t) {
        if (IsProviderUsageSource()) {
            DateTime day = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(t).ToLocalTime();
            return day.ToString("MM-dd") + T(" · 日聚合", " · Daily total");
        }
        if (cfg.period == "today")
            return HourLabel(t);
        DateTime d = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(t).ToLocalTime();
        string md = d.Month.ToString("00") + "-" + d.Day.ToString("00");
        if (cfg.period == "month")
            return md;
        return T("周", "") + WeekdayLabel(d) + " " + md;
    }

    private string WeekdayLabel(DateTime dt) {
        // The invariant culture keeps English abbreviations such as "Mon" no matter what the
        // system locale is.
        if (cfg.lang == "en") return dt.ToString("ddd", System.Globalization.CultureInfo.InvariantCulture);
        // DayOfWeek runs from 0 for Sunday to 6, which indexes the seven-character string
        // directly.
        return "日一二三四五六"[(int)dt.DayOfWeek % 7].ToString();
    }

    /// <summary>
    /// Walks from the hit element up the visual tree and returns true if it or any ancestor is one
    /// of the listed control types. A null start returns false. Callers use this so presses on
    /// controls are never treated as drags or app-opening clicks.
    /// </summary>
    private bool IsInteractive(DependencyObject d) {
        while (d != null) {
            if (d is Button || d is System.Windows.Controls.Slider || d is System.Windows.Controls.ComboBox || d is CheckBox || d is PasswordBox || d is TextBox || d is System.Windows.Controls.Primitives.ToggleButton || d is System.Windows.Controls.Primitives.ScrollBar || d is System.Windows.Controls.ProgressBar || d is System.Windows.Controls.Primitives.Thumb || d is ScrollViewer || d is System.Windows.Controls.Primitives.Popup || d is SegmentedControl)
                return true;
            d = VisualTreeHelper.GetParent(d);
        }
        return false;
    }

    /// <summary>
    /// With settings open, the bar, taskbar and side forms never drag, and a press on a panel
    /// control is left to that control. With settings closed, the bar and taskbar forms never drag;
    /// they only note a click candidate that the button-up handler acts on. In the remaining form,
    /// a press on a control is ignored and any other press starts a drag candidate.
    /// </summary>
    protected override void OnPreviewMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e) {
        base.OnPreviewMouseLeftButtonDown(e);
        if (settingsOpen) {
            if (IsBar() || IsTaskbarWidget() || IsSide()) return;
            if (IsInteractive(e.OriginalSource as DependencyObject)) return;
        } else if (IsBar() || IsTaskbarWidget()) {
            appClickCandidate = !IsInteractive(e.OriginalSource as DependencyObject);
            return;
        } else if (IsInteractive(e.OriginalSource as DependencyObject)) {
            return;
        }
        // Records the drag origin: the cursor position in screen pixels and the window's top-left
        // from GetWindowRect, falling back to Left and Top if that call fails. dragDesired starts
        // equal to the window position, so a tick before any move leaves the window where it is.
        dragCandidate = true;
        dragMoved = false;
        pressPoint = e.GetPosition(this);
        StopRectAnim();
        Native.POINT p;
        Native.GetCursorPos(out p);
        dragScreenX = p.X; dragScreenY = p.Y;
        Native.RECT r;
        if (Native.GetWindowRect(HandleNow(), out r)) {
            dragWinX = r.Left; dragWinY = r.Top;
        } else { dragWinX = Left; dragWinY = Top; }
        dragDesiredX = dragWinX; dragDesiredY = dragWinY;
    }

    /// <summary>
    /// Acts only while a drag candidate exists and the left button is still down.
    /// </summary>
    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e) {
        base.OnMouseMove(e);
        if (!dragCandidate || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed)
            return;
        Native.POINT p;
        Native.GetCursorPos(out p);
        double sx = 1, sy = 1;
        var src = PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
        if (src != null && src.CompositionTarget != null) { sx = src.CompositionTarget.TransformToDevice.M11; sy = src.CompositionTarget.TransformToDevice.M22; }
        if (sx <= 0) sx = 1; if (sy <= 0) sy = 1;
        // The desired position is the starting window corner plus the cursor's screen delta, both
        // in device pixels.
        dragDesiredX = dragWinX + (p.X - dragScreenX);
        dragDesiredY = dragWinY + (p.Y - dragScreenY);
        if (!dragMoved) {
            // Movement under 6 pixels on both axes stays a potential click. For example, a move of
            // (4, 5) returns here, while (7, 0) starts the drag.
            if (Math.Abs(dragDesiredX - dragWinX) < 6 && Math.Abs(dragDesiredY - dragWinY) < 6) return;
            dragMoved = true;
            dragging = true;
            // Capturing the mouse keeps move and up events coming once the cursor leaves the
            // window. DragTick is hooked to Rendering only once and removed again when dragging
            // ends.
            System.Windows.Input.Mouse.Capture(this);
            if (!dragTickOn) { dragTickOn = true; CompositionTarget.Rendering += DragTick; }
        }
    }

    /// <summary>
    /// Runs once per rendered frame. dragBusy skips a tick that arrives while a previous one is
    /// still running. When dragging has ended, the tick unhooks itself.
    /// </summary>
    private void DragTick(object sender, EventArgs e) {
        if (dragBusy)
            return;
        dragBusy = true;
        try {
            if (!dragging) {
                if (dragTickOn) { dragTickOn = false; CompositionTarget.Rendering -= DragTick; }
                return;
            }
            IntPtr h = HandleNow();
            if (h == IntPtr.Zero) return;
            double sx = 1, sy = 1;
            var src = PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
            if (src != null && src.CompositionTarget != null) { sx = src.CompositionTarget.TransformToDevice.M11; sy = src.CompositionTarget.TransformToDevice.M22; }
            if (sx <= 0) sx = 1; if (sy <= 0) sy = 1;
            Rect wa = System.Windows.SystemParameters.WorkArea;
            // The WPF work area and size are in DIPs, so they are multiplied by the device scale
            // to match the pixel positions. At scale 1.5, a 1280 DIP wide work area and a 300 DIP
            // window give maxX = 1920 − 450 = 1470.
            double w = (ActualWidth > 0 ? ActualWidth : Width) * sx;
            double hh = (ActualHeight > 0 ? ActualHeight : Height) * sy;
            double nx = dragDesiredX, ny = dragDesiredY;
            double minX = wa.Left * sx, minY = wa.Top * sy, maxX = wa.Right * sx - w, maxY = wa.Bottom * sy - hh;
            if (nx < minX) nx = minX; if (ny < minY) ny = minY;
            // The max checks run after the min checks, so a window larger than the work area ends
            // up pinned to the right or bottom bound.
            if (nx > maxX) nx = maxX; if (ny > maxY) ny = maxY;
            // The flags make this call only move the window, keeping its size, z-order and
            // activation unchanged.
            SetWindowPos(h, IntPtr.Zero, (int)nx, (int)ny, 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
        } finally {
            dragBusy = false;
        }
    }

    /// <summary>
    /// Converts the final pixel rect back to DIPs for Left and Top. If reading the rect throws, the
    /// error is swallowed and the current Left and Top are kept.
    /// </summary>
    private void FinishDrag() {
        try {
            Native.RECT r;
            if (Native.GetWindowRect(HandleNow(), out r)) {
                double sx = 1, sy = 1;
                var src = PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
                if (src != null && src.CompositionTarget != null) { sx = src.CompositionTarget.TransformToDevice.M11; sy = src.CompositionTarget.TransformToDevice.M22; }
                if (sx <= 0) sx = 1; if (sy <= 0) sy = 1;
                Left = r.Left / sx; Top = r.Top / sy;
            }
        } catch { }
        var wa = System.Windows.SystemParameters.WorkArea;
        if (settingsOpen) {
            ClampToWorkArea();
            SaveConfigDebounced();
            return;
        }
        // In the side form, the horizontal centre chooses the edge. With a work area from 0 to
        // 1920 wide, a centre at 800 gives "left".
        if (IsSide()) {
            double cx = Left + ActualWidth / 2;
            cfg.sideEdge = (cx < wa.Left + wa.Width / 2) ? "left" : "right";
            cfg.sideY = Top;
            SaveConfigDebounced();
            SetForm("side", false);
            return;
        }
        Native.POINT p;
        Native.GetCursorPos(out p);
        // The cursor Y is divided by the vertical scale to put it in DIPs, the same units as the
        // work area.
        double cursorDipY = p.Y;
        var hwndSrc = PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
        if (hwndSrc != null && hwndSrc.CompositionTarget != null) {
            double scaleY = hwndSrc.CompositionTarget.TransformToDevice.M22;
            if (scaleY > 0)
                cursorDipY = p.Y / scaleY;
        }
        // Releasing within 90 DIPs of the work area top switches to the bar form. Otherwise the
        // position is clamped and saved as the widget position.
        if (cursorDipY <= wa.Top + 90) {
            SetForm("bar", true);
            return;
        }
        ClampToWorkArea();
        cfg.widgetX = Left;
        cfg.widgetY = Top;
        SaveConfigDebounced();
    }

    /// <summary>
    /// Click candidates from the bar and taskbar forms are settled first and never reach the drag
    /// logic.
    /// </summary>
    protected override void OnPreviewMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e) {
        base.OnPreviewMouseLeftButtonUp(e);
        if (appClickCandidate) {
            appClickCandidate = false;
            if (!settingsOpen && !IsInteractive(e.OriginalSource as DependencyObject)) {
                OpenAppWindow();
            }
            return;
        }
        if (!dragCandidate) return;
        dragCandidate = false;
        // Releasing the capture and unhooking DragTick happen before anything else, so no frame
        // moves the window after the button is up.
        System.Windows.Input.Mouse.Capture(null);
        if (dragTickOn) { dragTickOn = false; CompositionTarget.Rendering -= DragTick; }
        // A press that never passed the 6 pixel threshold counts as a click and opens the app
        // window.
        if (!dragMoved) {
            dragging = false;
            if (!settingsOpen && !IsInteractive(e.OriginalSource as DependencyObject)) OpenAppWindow();
            return;
        }
        dragMoved = false;
        // dragging is cleared before FinishDrag, so a tick that is still pending unhooks instead
        // of moving the window again.
        dragging = false;
        FinishDrag();
    }

    /// <summary>
    /// A double click opens the app window too, except while settings are open or when the click
    /// lands on a control.
    /// </summary>
    protected override void OnMouseDoubleClick(System.Windows.Input.MouseButtonEventArgs e) {
        base.OnMouseDoubleClick(e);
        if (settingsOpen) return;
        if (IsInteractive(e.OriginalSource as DependencyObject)) return;
        OpenAppWindow();
    }

    /// <summary>
    /// Does nothing unless autoHideGames is set. Any exception is swallowed, leaving the hidden or
    /// shown state unchanged for that check.
    /// </summary>
    private void CheckGameHide() {
        if (!cfg.autoHideGames) return;
        try {
            IntPtr fg = Native.GetForegroundWindow();
            bool full = IsFullscreen(fg);
            if (full) {
                // hiddenByGame makes Hide and Show run only once per transition, not on every
                // check. Only a visible widget is hidden, so only it is shown again.
                if (!hiddenByGame && IsVisible) {
                    hiddenByGame = true;
                    Hide();
                    Log("hidden by fullscreen app");
                }
            } else if (hiddenByGame) {
                hiddenByGame = false;
                Show();
                ForceFirstPaint();
                RepaintSoon();
                RequestSettle();
                Log("shown again");
            }
        } catch { }
    }

    private bool IsFullscreen(IntPtr hwnd) {
        // A zero handle or a failed rect read means the window is not treated as fullscreen.
        if (hwnd == IntPtr.Zero) return false;
        Native.RECT r;
        if (!Native.GetWindowRect(hwnd, out r)) return false;
        // SM_CXSCREEN and SM_CYSCREEN give the primary screen size. The 2 px slack
        // still counts windows that are just short of full size.
        int sw = Native.GetSystemMetrics(Native.SM_CXSCREEN), sh = Native.GetSystemMetrics(Native.SM_CYSCREEN);
        int w = r.Right - r.Left, h = r.Bottom - r.Top;
        // On a 1920×1080 screen, a 1918×1080 window still counts, while a 1900×1080 window does
        // not.
        if (w < sw - 2 || h < sh - 2) return false;
        uint pid;
        Native.GetWindowThreadProcessId(hwnd, out pid);
        if (pid == 0) return false;
        try {
            string pn = System.Diagnostics.Process.GetProcessById((int)pid).ProcessName.ToLower();
            // Explorer, Task Manager and this process itself never count, even at full size. A
            // failed process lookup returns false.
            if (pn == "explorer" || pn == "taskmgr") return false;
            if ((int)pid == System.Diagnostics.Process.GetCurrentProcess().Id) return false;
        } catch { return false; }
        return true;
    }

    /// <summary>
    /// Calling with the current state does nothing. On opening, any opacity animation on the window
    /// is cancelled and opacity is set to 1 before the theme is applied with panelBoost. If
    /// BuildSettingsPanel leaves no panel, the method returns with settingsOpen already true.
    /// </summary>
    private void SetSettings(bool open) {
        if (open == settingsOpen)
            return;
        settingsOpen = open;
        if (open) {
            BeginAnimation(OpacityProperty, null);
            Opacity = 1;
            panelBoost = true;
            ApplyTheme();
            BuildSettingsPanel();
            if (settingsPanel == null) return;
            if (contentGrid != null) contentGrid.Visibility = Visibility.Hidden;
            settingsPanel.Visibility = Visibility.Visible;
            Size ps = PanelSize();
            double tx, ty, ox, oy;
            PanelPlacement(ps, out tx, out ty, out ox, out oy);
            // The chosen scale origin is kept so that closing shrinks the panel back toward the
            // same corner.
            lastOx = ox; lastOy = oy;
            AnimateRectTo(tx, ty, ps.Width, ps.Height, AnimMs(420), true);
            AnimateSettings(true, ox, oy);
            RepaintSoon();
        } else {
            if (panelRefreshTimer != null) panelRefreshTimer.Stop();
            // For the floating widget, the saved position is clamped using the widget's normal
            // size rather than the panel's. For example, with a work area right edge of 1920, a
            // width of 300 and Left 1700, widgetX becomes 1620.
            if (!IsBar() && !IsTaskbarWidget() && !IsSide()) {
                double oldW = CurrentWidth(), oldH = CurrentHeight();
                Rect wa = System.Windows.SystemParameters.WorkArea;
                cfg.widgetX = Left; cfg.widgetY = Top;
                if (cfg.widgetX < wa.Left) cfg.widgetX = wa.Left;
                if (cfg.widgetY < wa.Top) cfg.widgetY = wa.Top;
                if (cfg.widgetX + oldW > wa.Right) cfg.widgetX = wa.Right - oldW;
                if (cfg.widgetY + oldH > wa.Bottom) cfg.widgetY = wa.Bottom - oldH;
                SaveConfigDebounced();
            }
            AnimateSettings(false, lastOx, lastOy);
            // The content stays hidden while the panel animates out. pendingReveal is raised and
            // the rect animates back to the canonical widget rect.
            if (contentGrid != null) contentGrid.Visibility = Visibility.Hidden;
            pendingReveal = true;
            panelBoost = false;
            ApplyTheme();
            double cw = CurrentWidth(), ch = CurrentHeight();
            double tx, ty;
            CanonicalRect(cw, ch, out tx, out ty);
            AnimateRectTo(tx, ty, cw, ch, AnimMs(420), false);
            RepaintSoon();
        }
    }

    /// <summary>
    /// Debounces refreshes. The timer is created once, and each call restarts its 240 ms wait, so
    /// three calls 100 ms apart produce one refresh 240 ms after the last one. The tick checks
    /// settingsOpen again in case the panel was closed meanwhile.
    /// </summary>
    private void QueuePanelRefresh() {
        if (!settingsOpen) return;
        if (panelRefreshTimer == null) {
            panelRefreshTimer = new DispatcherTimer();
            panelRefreshTimer.Interval = TimeSpan.FromMilliseconds(240);
            panelRefreshTimer.Tick += (sender, args) => {
                panelRefreshTimer.Stop();
                if (settingsOpen) RefreshSettingsPanel();
            };
        }
        panelRefreshTimer.Stop();
        panelRefreshTimer.Start();
    }

    private void RefreshSettingsPanel() {
        if (!settingsOpen) return;

        // In app settings mode, the panel is rebuilt, taken out of the layers if it was placed
        // there, styled, and passed to RefreshAppSettings instead of being shown over the window.
        if (appSettingsMode) {
            if (appWindow != null) appWindow.ClearAppSettingsContent();
            // The finally block lowers suppressStagger even if BuildSettingsPanel throws.
            suppressStagger = true;
            try {
                BuildSettingsPanel();
            } finally {
                suppressStagger = false;
            }
            if (settingsPanel != null && layers.Children.Contains(settingsPanel))
                layers.Children.Remove(settingsPanel);
            StyleAppSettingsPanel();
            RefreshAppSettings(settingsPanel);
            return;
        }

        // The size measured before the rebuild is kept to decide whether the new panel needs a
        // fade.
        Size old = measuredPanel;
        suppressStagger = true;
        try {
            BuildSettingsPanel();
        } finally {
            suppressStagger = false;
        }
        if (settingsPanel == null)
            return;
        settingsPanel.Visibility = Visibility.Visible;
        // Cancels any leftover fade and transform from AnimateSettings so the rebuilt panel starts
        // fully placed.
        settingsPanel.BeginAnimation(OpacityProperty, null);
        settingsPanel.RenderTransform = null;
        if (contentGrid != null)
            contentGrid.Visibility = Visibility.Hidden;
        Size ns = PanelSize();
        // A change of more than 2 pixels in either dimension counts as a resize. The new content
        // then fades in after 70 ms while the rect moves; otherwise it appears at once.
        bool changed = Math.Abs(ns.Width - old.Width) > 2 || Math.Abs(ns.Height - old.Height) > 2;
        if (changed) {
            settingsPanel.Opacity = 0;
            settingsPanel.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(AnimMs(260))) {
                BeginTime = TimeSpan.FromMilliseconds(AnimMs(70)),
                EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
            });
        } else {
            settingsPanel.Opacity = 1;
        }
        double tx, ty, ox, oy;
        PanelPlacement(ns, out tx, out ty, out ox, out oy);
        AnimateRectTo(tx, ty, ns.Width, ns.Height, AnimMs(320), true);
        UpdateClip();
        RepaintSoon();
    }

    /// <summary>
    /// Builds a new scale-then-translate group on each call, with (ox, oy) as the relative origin.
    /// The slide offset points toward the origin side and is zero on a centred axis. For example,
    /// ox = 1 and oy = 0 start the show animation at (26, −26).
    /// </summary>
    private void AnimateSettings(bool show, double ox, double oy) {
        if (settingsPanel == null) return;
        settingsPanel.RenderTransformOrigin = new Point(ox, oy);
        var sc = new ScaleTransform(1, 1);
        var tr = new TranslateTransform(0, 0);
        var tg = new TransformGroup();
        tg.Children.Add(sc); tg.Children.Add(tr);
        settingsPanel.RenderTransform = tg;
        if (show) {
            var back = new System.Windows.Media.Animation.BackEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut, Amplitude = 0.65 };
            // Opacity starts 110 ms after the scale and slide, which use a BackEase with a slight
            // overshoot over 470 ms.
            settingsPanel.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(AnimMs(230))) {
                BeginTime = TimeSpan.FromMilliseconds(AnimMs(110)),
                EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
            });
            sc.BeginAnimation(ScaleTransform.ScaleXProperty, new System.Windows.Media.Animation.DoubleAnimation(0.88, 1, TimeSpan.FromMilliseconds(AnimMs(470))) { EasingFunction = back });
            sc.BeginAnimation(ScaleTransform.ScaleYProperty, new System.Windows.Media.Animation.DoubleAnimation(0.88, 1, TimeSpan.FromMilliseconds(AnimMs(470))) { EasingFunction = back });
            double sx = ox == 0.5 ? 0 : (ox > 0.5 ? 26 : -26);
            double sy = oy == 0.5 ? 0 : (oy > 0.5 ? 26 : -26);
            tr.BeginAnimation(TranslateTransform.XProperty, new System.Windows.Media.Animation.DoubleAnimation(sx, 0, TimeSpan.FromMilliseconds(AnimMs(470))) { EasingFunction = back });
            tr.BeginAnimation(TranslateTransform.YProperty, new System.Windows.Media.Animation.DoubleAnimation(sy, 0, TimeSpan.FromMilliseconds(AnimMs(470))) { EasingFunction = back });
        } else {
            var backOut = new System.Windows.Media.Animation.BackEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn, Amplitude = 0.4 };
            // The closing panel is captured, so the completion handler hides that panel even if
            // settingsPanel is replaced by a rebuild. It hides the panel only if settings are
            // still closed, so reopening during the fade keeps it visible.
            var closing = settingsPanel;
            // The fade starts from the current opacity, so closing midway through an opening fade
            // does not jump.
            var fadeOut = new System.Windows.Media.Animation.DoubleAnimation(closing.Opacity, 0, TimeSpan.FromMilliseconds(AnimMs(210))) {
                EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn }
            };
            fadeOut.Completed += (sender, args) => {
                if (!settingsOpen && closing != null) closing.Visibility = Visibility.Hidden;
            };
            closing.BeginAnimation(OpacityProperty, fadeOut);
            sc.BeginAnimation(ScaleTransform.ScaleXProperty, new System.Windows.Media.Animation.DoubleAnimation(1, 0.88, TimeSpan.FromMilliseconds(AnimMs(250))) { EasingFunction = backOut });
            sc.BeginAnimation(ScaleTransform.ScaleYProperty, new System.Windows.Media.Animation.DoubleAnimation(1, 0.88, TimeSpan.FromMilliseconds(AnimMs(250))) { EasingFunction = backOut });
            double sx = ox == 0.5 ? 0 : (ox > 0.5 ? 24 : -24);
            double sy = oy == 0.5 ? 0 : (oy > 0.5 ? 24 : -24);
            tr.BeginAnimation(TranslateTransform.XProperty, new System.Windows.Media.Animation.DoubleAnimation(0, sx, TimeSpan.FromMilliseconds(AnimMs(250))) { EasingFunction = backOut });
            tr.BeginAnimation(TranslateTransform.YProperty, new System.Windows.Media.Animation.DoubleAnimation(0, sy, TimeSpan.FromMilliseconds(AnimMs(250))) { EasingFunction = backOut });
        }
    }

    /// <summary>
    /// Each index adds 22 ms of delay, capped at 260 ms. Index 5 starts at 90 + 110 = 200 ms, and
    /// index 12 or above starts at 350 ms. The element fades over 260 ms and rises 12 px over 340
    /// ms. Its RenderTransform is replaced.
    /// </summary>
    private void Stagger(UIElement el, int i) {
        if (el == null) return;
        int delay = Math.Min(i * 22, 260);
        var tr = new TranslateTransform(0, 12);
        el.RenderTransform = tr;
        el.Opacity = 0;
        el.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(AnimMs(260))) { BeginTime = TimeSpan.FromMilliseconds(AnimMs(90 + delay)) });
        tr.BeginAnimation(TranslateTransform.YProperty, new System.Windows.Media.Animation.DoubleAnimation(12, 0, TimeSpan.FromMilliseconds(AnimMs(340))) { BeginTime = TimeSpan.FromMilliseconds(AnimMs(90 + delay)), EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });
    }

    private void AddBlock(List<UIElement> items, UIElement block) {
        items.Add(block);
    }

    /// <summary>
    /// Outside app settings mode, no heading is added, so the overlay panel has no section titles.
    /// </summary>
    private void AddAppSettingsSection(List<UIElement> items, string title, string description) {
        if (appSettingsMode)
            items.Add(new AppSettingsHeading(title, description));
    }

    /// <summary>
    /// Stacks a label above the control with a 14 px bottom gap. In app settings mode, segmented
    /// controls are widened and text boxes restyled before they are added.
    /// </summary>
    private UIElement Field(string label, UIElement control) {
        var segment = control as SegmentedControl;
        if (appSettingsMode && segment != null)
            segment.ExpandForSettings(accentColor, EffectiveTheme() == "light");
        var text = control as TextBox;
        if (appSettingsMode && text != null)
            StyleAppTextBox(text);
        var sp = new StackPanel(); sp.Margin = new Thickness(0, 0, 0, 14);
        var lbl = TB(label, 12.5, brushSecondary); lbl.Margin = new Thickness(0, 0, 0, 7); sp.Children.Add(lbl);
        sp.Children.Add(control);
        return sp;
    }

    private void StyleAppTextBox(TextBox box) {
        box.MinHeight = 40;
        box.FontSize = 13;
        box.Padding = new Thickness(12, 8, 12, 8);
        box.Foreground = brushPrimary;
        // The background is a translucent colour that depends on the effective theme.
        box.Background = new SolidColorBrush(EffectiveTheme() == "light" ? Color.FromArgb(190, 245, 250, 255) : Color.FromArgb(145, 21, 32, 47));
        box.BorderBrush = AppSettingsRim();
        box.BorderThickness = new Thickness(1);
        // The template keeps the ScrollViewer named PART_ContentHost, the part a TextBox needs to
        // host its text, inside a 9 px rounded border. The Padding is passed through as that
        // part's margin.
        const string xaml = "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='TextBox'>"
            + "<Border Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='9'>"
            + "<ScrollViewer x:Name='PART_ContentHost' Margin='{TemplateBinding Padding}' VerticalAlignment='Center'/>"
            + "</Border></ControlTemplate>";
        // If parsing fails, the error is swallowed and the box keeps its default template, with
        // the properties set above still applied.
        try { box.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(xaml); } catch { }
    }
}
