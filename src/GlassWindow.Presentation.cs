using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

internal partial class GlassWindow : Window {
  // ---------- render nudge ----------
  // Invalidates the visual layers and kicks the content grid with a sub-pixel
  // transform twitch, then refreshes the clip. Never used to apply size changes.
  void NudgeRender() {
    if (layers != null) layers.InvalidateVisual();
    if (card != null) card.InvalidateVisual();
    if (contentGrid != null) {
      var ct = contentGrid.RenderTransform as TranslateTransform;
      if (ct == null) { ct = new TranslateTransform(0, 0); contentGrid.RenderTransform = ct; }
      // The Background-priority reset only clears the twitch if Y is still 0.4, so a value written
      // by someone else in between is left alone.
      ct.Y = 0.4;
      Dispatcher.BeginInvoke(DispatcherPriority.Background,
        (Action)(delegate { if (ct.Y == 0.4) ct.Y = 0; }));
    }
    if (settingsPanel != null && settingsOpen) settingsPanel.InvalidateVisual();
    UpdateClip();
  }
  void WatchdogTick() {
    watchTicks++;
    // stuck drag: a swallowed MouseUp would leave the drag running
    if (dragging && Mouse.LeftButton != MouseButtonState.Pressed) {
      Log("stuck drag released");
      dragging = false; dragCandidate = false; dragMoved = false;
      if (dragTickOn) { dragTickOn = false;
        CompositionTarget.Rendering -= DragTick; }
      Mouse.Capture(null);
      FinishDrag();
    }
    if (watchTicks % 3 == 0)
      Log("wxh "+(int)Width+"x"+(int)Height
          +" actual "+(int)ActualWidth+"x"+(int)ActualHeight+" form="+cfg.form+" density="
          +cfg.density+" r="+(int)CornerRadiusNow()+" panel="
          +(settingsOpen ? "open" : "closed"));
    // 1) geometry conformance (idle only): repair a size that drifted from the wanted one
    if (!dragging && !rectAnimOn && !restarting) {
      double wantW, wantH;
      if (settingsOpen) {
        Size ps = PanelSize(); wantW = ps.Width; wantH = ps.Height;
      } else {
        wantW = CurrentWidth(); wantH = CurrentHeight();
      }
      // A 3 DIP tolerance keeps rounding noise from triggering a repair every tick.
      if (Math.Abs(Width - wantW) > 3 || Math.Abs(Height - wantH) > 3) {
        Log("size repair " + (int)Width + "x" + (int)Height + " -> " + (int)wantW + "x" + (int)wantH);
        double nl, nt;
        if (settingsOpen) {
          double cx, cy;
          PanelPlacement(new Size(wantW, wantH), out nl, out nt, out cx, out cy);
        } else {
          CanonicalRect(wantW, wantH, out nl, out nt);
        }
        AnimateRectTo(nl, nt, wantW, wantH, AnimMs(260), false);
        // Return after starting the repair so this tick runs no nudge or pulse on top of the new
        // rect animation.
        return;
      }
    }
    if (settingsOpen || dragging || restarting || hiddenByGame) return;
    // 2) pending settle nudges first, otherwise a light opacity pulse every 30 ticks
    if (settleNudges > 0) {
      settleNudges--;
      // RequestSettle sets 2, so the first idle tick drops it to 1 and does a HardNudge, and the
      // next drops it to 0 and does a PulseOpacity.
      if (settleNudges == 1) HardNudge(); else PulseOpacity();
    } else if (watchTicks % 30 == 0) PulseOpacity();
  }

  void RequestSettle() { settleNudges = 2; }

  // Fade and slight scale-in of the layers at startup.
  void StartupIntro() {
    if (layers == null) return;
    var st = new ScaleTransform(0.985, 0.985);
    layers.RenderTransformOrigin = new Point(0.5, 0.5);
    layers.RenderTransform = st;
    var spring = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.3 };
    layers.BeginAnimation(OpacityProperty,
      new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(AnimMs(420)))
        { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
    st.BeginAnimation(ScaleTransform.ScaleXProperty,
      new DoubleAnimation(0.985, 1, TimeSpan.FromMilliseconds(AnimMs(540)))
        { EasingFunction = spring });
    st.BeginAnimation(ScaleTransform.ScaleYProperty,
      new DoubleAnimation(0.985, 1, TimeSpan.FromMilliseconds(AnimMs(540)))
        { EasingFunction = spring });
  }

  // Tiny opacity pulse that forces a real repaint of the glass interior.
  void PulseOpacity() {
    if (layers == null) return;
    layers.BeginAnimation(OpacityProperty,
      new DoubleAnimation(0.985, 1, TimeSpan.FromMilliseconds(220))
        { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
  }

  void StartupRepaint() {
    var stop = new DispatcherTimer();
    stop.Interval = TimeSpan.FromMilliseconds(420);
    int n = 0;
    stop.Tick += delegate {
      n++;
      // Pulses fire on ticks 1 to 3, about 420 ms apart, and the timer stops on tick 4.
      if (n >= 4) { stop.Stop(); return; }
      PulseOpacity();
    };
    stop.Start();
  }

  // -fpsprobe: sample WPF render cadence and log frame-time statistics.
  // active = invalidate every frame; passive = no invalidation at all.
  void StartFrameProbe() {
    if (!frameProbe) return;
    probeDeltas = new List<double>();
    probeLast = DateTime.UtcNow;
    probeStart = probeLast;
    probeCpuStart = Process.GetCurrentProcess().TotalProcessorTime.TotalSeconds;
    Log("fpsprobe start tier=" + renderTier + " smooth=" + perfSmooth
        + " layered=" + layeredWindow);
    CompositionTarget.Rendering += FrameProbeTick;
  }
  void FrameProbeTick(object sender, EventArgs e) {
    if (!probePassive && layers != null) layers.InvalidateVisual();
    DateTime now = DateTime.UtcNow;
    double dt = (now - probeLast).TotalMilliseconds;
    probeLast = now;
    // Intervals of zero or a second or more, such as a stall, are left out of the statistics.
    if (dt > 0 && dt < 1000) probeDeltas.Add(dt);
    // Passive runs get a longer window.
    double limit = probePassive ? 12 : 4;
    if ((now - probeStart).TotalSeconds >= limit) {
      CompositionTarget.Rendering -= FrameProbeTick;
      List<double> sorted = new List<double>(probeDeltas);
      sorted.Sort();
      double median = sorted.Count > 0 ? sorted[sorted.Count / 2] : 0;
      // For an even count the median is the upper middle sample; p95 truncates, e.g. 240 samples
      // take index 227.
      double p95 = sorted.Count > 0 ? sorted[(int)((sorted.Count - 1) * 0.95)] : 0;
      double worst = sorted.Count > 0 ? sorted[sorted.Count - 1] : 0;
      int longer = 0;
      for (int i = 0; i < sorted.Count; i++) if (sorted[i] > 33) longer++;
      // process CPU across the whole probe window
      double cpu = Process.GetCurrentProcess().TotalProcessorTime.TotalSeconds - probeCpuStart;
      // Example: 0.12 s of CPU over 240 frames is 0.5 ms per frame.
      double cpuPerFrame = sorted.Count > 0 ? 1000.0 * cpu / sorted.Count : 0;
      Log("fpsprobe n=" + sorted.Count + " passive=" + probePassive
          + " med=" + median.ToString("0.00") + "ms p95=" + p95.ToString("0.00")
          + "ms max=" + worst.ToString("0.00") + "ms long>33ms=" + longer
          + " cpuPerFrame=" + cpuPerFrame.ToString("0.000") + "ms smooth=" + perfSmooth
          + " layered=" + layeredWindow);
    }
  }

  // ---------- backdrop re-apply ----------
  void ReapplyBackdrop() {
    if (!AcrylicActive()) return;
    try {
      IntPtr h = HandleNow(); if (h == IntPtr.Zero) return;
      int b = 3;   // acrylic (transient window) backdrop
      // The size argument is 4, the byte size of the int value.
      Native.DwmSetWindowAttribute(h, Native.DWMWA_SYSTEMBACKDROP_TYPE, ref b, 4);
    } catch { }
  }
  // ---------- anti-stall ----------
  // 1px size nudge with no Hide/Show, restored on the next background pass
  // unless something else changed the size in between.
  void HardNudge() {
    try {
      if (rectAnimOn) return;
      if (settingsOpen) { NudgeRender(); return; }
      double nw = Width, nh = Height, nl = Left, nt = Top;
      if (nw <= 0 || nh <= 0) return;
      // Clear any running Left/Top/Width/Height animation first; an active WPF animation outranks
      // local values, so the +1 assignment would not take effect.
      BeginAnimation(LeftProperty, null);
      BeginAnimation(TopProperty, null);
      BeginAnimation(WidthProperty, null);
      BeginAnimation(HeightProperty, null);
      Width = nw + 1; Height = nh + 1;
      Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)delegate {
        // Restore only if the size still equals the nudged value; if anything else resized the
        // window in between, its size is kept and the saved Left/Top are not reapplied.
        if (Math.Abs(Width - (nw + 1)) > 0.5 || Math.Abs(Height - (nh + 1)) > 0.5) return;
        Width = nw; Height = nh;
        Left = nl; Top = nt;
        UpdateClip();
        NudgeRender();
      });
    } catch { }
  }
  // ----- restart helper -----
  void RestartAppSoon() {
    // The restarting flag makes repeated calls no-ops and also stops the watchdog from repairing
    // or nudging while shutting down.
    if (restarting) return;
    restarting = true;
    // Save before launching so the new process reads the current settings.
    SaveConfig();
    try {
      string launcher = LauncherPath();
      ProcessStartInfo si = new ProcessStartInfo();
      // conhost.exe --headless parents powershell while CREATE_NO_WINDOW prevents any console flash
      si.FileName = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "conhost.exe");
      // Single quotes in the path are doubled to escape them inside the single-quoted PowerShell
      // string. The 1400 ms sleep outlasts the 260 ms close timer below, so the new launch starts
      // after this window is gone.
      si.Arguments = "--headless powershell.exe -NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -Command \"Start-Sleep -Milliseconds 1400; & '" + launcher.Replace("'", "''") + "'\"";
      si.CreateNoWindow = true;
      si.UseShellExecute = false;
      // The using only releases the Process object; it does not wait for the child.
      using (Process p = Process.Start(si)) { }
    } catch (Exception ex) { Log("restart err " + ex.Message); }
    DispatcherTimer t = new DispatcherTimer();
    t.Interval = TimeSpan.FromMilliseconds(260);
    t.Tick += delegate { t.Stop(); Close(); };
    t.Start();
  }
  // ----- form helpers -----
  bool IsBar()             { return cfg.form == "bar"; }
  bool IsTaskbarWidget()   { return cfg.form == "taskbar"; }
  bool IsSide()            { return cfg.form == "side"; }
  bool Frosted()           { return cfg.frost >= 50; }
  /// <summary>
  /// keepLayered overrides both the frost level and forceAcrylic.
  /// </summary>
  bool AcrylicActive()     { return (Frosted() || forceAcrylic) && !keepLayered; }
  // animSpeed multiplies every transition / intro duration:
  // calm = 2.4x slower, standard = 1x, fast = 0.55x.
  double AnimK()        { return "calm".Equals(cfg.animSpeed) ? 2.4
                               : "fast".Equals(cfg.animSpeed) ? 0.55 : 1.0; }
  /// <summary>
  /// Example: AnimMs(260) is 624 ms with calm, 260 with standard and 143 with fast.
  /// </summary>
  double AnimMs(double ms) { return ms * AnimK(); }
  int AnimFpsClamped() { return cfg.animFps < 15 ? 15 : cfg.animFps > 60 ? 60 : cfg.animFps; }
  void ApplyAnimFps() {
    if (blobTimer == null) return;
    // Example: 60 fps gives a 16.7 ms interval, the 15 fps floor 66.7 ms.
    blobTimer.Interval = TimeSpan.FromMilliseconds(1000.0 / AnimFpsClamped());
    Log("anim fps=" + AnimFpsClamped() + " interval=" + blobTimer.Interval.TotalMilliseconds.ToString("0.0") + "ms");
  }
  // Picks the Chinese or English text depending on the configured language.
  internal string T(string zh, string en) { return (string.Equals(cfg.lang, "en")) ? en : zh; }
  // Film alpha from the frost level (0..100): a lower curve below 50, a steeper one
  // from 50 up, plus panel boost and colour-depth offset, clamped to 0.08..0.94.
  double FilmAlpha() {
    double fr = cfg.frost;
    if (fr < 0) fr = 0;
    if (fr > 100) fr = 100;
    // Example: frost 40 gives 0.18 + 0.272 = 0.452; frost 49 gives 0.513 and frost 50 jumps to
    // 0.52; frost 100 gives 0.91, plus 0.12 panel boost is 1.03, clamped to 0.94.
    double ret = ((fr < 50) ? (0.18 + 0.0068 * fr) : (0.52 + (fr - 50.0) * 0.0078))
               + (panelBoost ? 0.12 : 0) + DepthDelta();
    if (ret > 0.94) ret = 0.94;
    if (ret < 0.08) ret = 0.08;
    return ret;
  }

  // Colour-depth levels shift the film alpha curve by a fixed delta.
  double DepthDelta() {
    // Only levels 0, 1 and 3 shift the curve; 2 and any other value add nothing.
    switch (cfg.colorDepth) {
      case 0: return -0.16;
      case 1: return -0.08;
      case 3: return +0.09;
      default: return 0;
    }
  }

  double CurrentWidth() {
    if (IsTaskbarWidget()) {
      // The width is a fraction of the primary screen clamped to a per-density range. Example at
      // 1920 wide: standard 0.42 x 1920 = 806 is capped to 760; simple 0.32 x 1920 = 614 is capped
      // to 540.
      double frac = (cfg.density=="simple") ? 0.32 : (cfg.density=="detailed" ? 0.52 : 0.42);
      double mins = (cfg.density=="simple") ? 360 : (cfg.density=="detailed" ? 660 : 500);
      double maxs = (cfg.density=="simple") ? 540 : (cfg.density=="detailed" ? 960 : 760);
      double pct = frac * SystemParameters.PrimaryScreenWidth;
      return Math.Max(mins, Math.Min(maxs, pct));
    }
    if (IsBar()) {
      // Example at 1920 wide: standard 0.62 x 1920 = 1190 is capped to 1060.
      double frac = (cfg.density=="simple") ? .50 : (cfg.density=="detailed" ? .72 : .62);
      double mins = (cfg.density=="simple") ? 560 : (cfg.density=="detailed" ? 820 : 720);
      double maxs = (cfg.density=="simple") ? 860 : (cfg.density=="detailed" ? 1200 : 1060);
      double pct = frac * SystemParameters.PrimaryScreenWidth;
      return Math.Max(mins, Math.Min(maxs, pct));
    }
    if (IsSide())             return (cfg.density=="simple") ? SIDE_W_SIMPLE : (cfg.density=="detailed" ? SIDE_W_DETAILED : SIDE_W);
    return WIDGET_W;
  }
  double CurrentHeight() {
    if (IsTaskbarWidget())           return (cfg.density=="simple") ? 42 : 52;
    if (IsBar())    return (cfg.density=="simple") ? BAR_H_SIMPLE : BAR_H;
    if (IsSide())   return (cfg.density=="detailed") ? 720 : (cfg.density=="simple") ? SIDE_H_SIMPLE : SIDE_H;
    if (cfg.density=="simple")   return 180;
    if (cfg.density=="detailed") return 404;
    return 288;
  }
  // WPF layout is in device-independent pixels; pixel-based region work
  // must multiply by the HWND scale factor.
  double DpiScale() {
    try {
      HwndSource src = PresentationSource.FromVisual(this) as HwndSource;
      if (src != null && src.CompositionTarget != null) {
        double m11 = src.CompositionTarget.TransformToDevice.M11;
        // M11 is the horizontal device scale, e.g. 1.5 at 150%; before the HWND exists this
        // returns 1.0.
        if (m11 > 0) return m11;
      }
    } catch { }
    return 1.0;
  }
  double CornerRadiusNow() {
    // Acrylic 8, bar/taskbar 14, side rail 22, widget 24.
    if (AcrylicActive())          return 8;
    if (IsBar() || IsTaskbarWidget()) return 14;
    if (IsSide())                 return 22;
    return 24;
  }
  void ApplyLayout() {
    // While settings are open the panel size governs, so the form size is not applied.
    if (!settingsOpen) { Width = CurrentWidth(); Height = CurrentHeight(); }
    UpdateClip();
    PositionForForm();
    StartSheen();
    ForceFirstPaint();
  }
  void OnSizeChanged() { UpdateClip(); UpdateSheenGeometry(); UpdateChart(); }
  // ---------- sleep/resume, display and DWM changes ----------

  void InstallPowerHook() {
    try {
      HwndSource src = PresentationSource.FromVisual(this) as HwndSource;
      if (src != null) src.AddHook(new HwndSourceHook(WndProcHook));
    } catch (Exception ex) { Log("power hook err " + ex.Message); }
  }
  IntPtr WndProcHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) {
    try {
      if (msg == WM_POWERBROADCAST) {
        int pbt = wParam.ToInt32();
        if (pbt == PBT_APMRESUMEAUTOMATIC || pbt == PBT_APMRESUMESUSPEND) ScheduleResume("power");
      } else if (msg == WM_DISPLAYCHANGE) {
        ScheduleResume("display");
      } else if (msg == WM_DWMCOMPOSITIONCHANGED
              || msg == WM_DWMCOLORIZATIONCOLORCHANGED) {
        // DWM restarted / toggled transparency / accent: re-apply + repaint.
        ScheduleResume("dwm");
      }
    } catch { }
    // The message is never marked handled, so WPF still processes it normally.
    return IntPtr.Zero;
  }
  // One recovery, 700ms after the last wake message, so a burst only runs it once.
  void ScheduleResume(string why) {
    pendingResumeWhy = why;
    if (resumeTimer == null) {
      resumeTimer = new DispatcherTimer();
      resumeTimer.Interval = TimeSpan.FromMilliseconds(700);
      // The timer is created once and reused for every later wake message.
      resumeTimer.Tick += delegate { resumeTimer.Stop(); OnResume(); };
    }
    // Stop then Start restarts the 700 ms countdown, and the last reason recorded wins.
    resumeTimer.Stop();
    resumeTimer.Start();
  }
  void OnResume() {
    try {
      Log("resume (" + pendingResumeWhy + ") - reinitialising presentation");
      CheckGameHide();
      // While hidden for a game, presentation is not reinitialised.
      if (hiddenByGame) return;
      InitDwm();
      UpdateClip();
      ForceFirstPaint();
      RepaintSoon();
      RequestSettle();
      RefreshNow(); // immediate sample + redraw instead of waiting for the next timer tick
    } catch (Exception ex) { Log("resume err " + ex.Message); }
  }

  // Clip the layers to the rounded outline; skipped while the size is still 0.
  void UpdateClip() {
    // Before the first layout ActualWidth/Height are 0, so fall back to the requested size.
    double aw = (ActualWidth  > 0) ? ActualWidth  : Width;
    double ah = (ActualHeight > 0) ? ActualHeight : Height;
    if (aw <= 0 || ah <= 0) return;
    double r = CornerRadiusNow();
    if (layers != null) layers.Clip = new RectangleGeometry(new Rect(0, 0, aw, ah), r, r);
    if (card != null)   card.CornerRadius = new CornerRadius(r);

    if (rimOuter != null) rimOuter.CornerRadius = new CornerRadius(r);
    // The inner rim sits 1.5 DIP inside the outer one, never below a radius of 3.
    if (rimInner != null) rimInner.CornerRadius = new CornerRadius(Math.Max(3, r - 1.5));
    // window rgn = rounded rect shape (not rectangle)
    ApplyWindowRegion(aw, ah, r);
  }
  // ---------- window region ----------
  // Re-applies the rounded window region after size changes; cached so repeated
  // calls with the same geometry stay cheap.
  void ApplyWindowRegion(double w, double h, double r) {
    if (layeredWindow) return;   // the layered path has no window region
    // Skip when width, height and radius are all within 0.5 DIP of the last region that was set.
    if (System.Math.Abs(w - lastRgnW) < 0.5 && System.Math.Abs(h - lastRgnH) < 0.5 && System.Math.Abs(r - lastRgnR) < 0.5) return;
    System.IntPtr hw = HandleNow();
    if (hw == System.IntPtr.Zero) return;
    try {
      double s = DpiScale();
      // Example: 300 DIP wide at scale 1.5 is 450 px; radius 24 gives a 72 px ellipse diameter.
      int pw = (int)System.Math.Ceiling(w * s), ph = (int)System.Math.Ceiling(h * s);
      int dia = (int)System.Math.Round(r * s * 2);
      if (dia < 2) dia = 2;
      // +1px on right/bottom so region pixel extent matches ActualWidth/Height, not truncates a row
      System.IntPtr rgn = Native.CreateRoundRectRgn(0, 0, pw + 1, ph + 1, dia, dia);
      if (rgn == System.IntPtr.Zero) { Log("winrgn CreateRoundRectRgn=0"); return; }
      int ok = Native.SetWindowRgn(hw, rgn, true);   // the system owns rgn on success
      Log("winrgn w=" + w.ToString("0") + " h=" + h.ToString("0")
          + " r=" + r.ToString("0") + " dpx=" + dia + " ret=" + ok);
      // The cache is updated only on success, so a failed call is retried on the next clip update.
      if (ok != 0) { lastRgnW = w; lastRgnH = h; lastRgnR = r; }
    } catch { }
  }
  // ---------- DWM backdrop ----------
  IntPtr HandleNow() {
    // A zero handle is not kept as a result, so calls made before the HWND exists retry later.
    if (hwndCache != IntPtr.Zero) return hwndCache;
    try {
      var interop = new System.Windows.Interop.WindowInteropHelper(this);
      hwndCache = interop.Handle;   // stable for the process lifetime once created
    } catch { hwndCache = IntPtr.Zero; }
    return hwndCache;
  }
  void InitDwm() {
    try {
      IntPtr h = HandleNow();
      if (h == IntPtr.Zero) return;
      ApplyDarkTitleBar();
      if (AcrylicActive()) {
        int roundDefault = 2;   // round corners
        Native.DwmSetWindowAttribute(h, Native.DWMWA_WINDOW_CORNER_PREFERENCE, ref roundDefault, sizeof(int));
        int ncPolicy = 1;       // non-client rendering disabled
        Native.DwmSetWindowAttribute(h, Native.DWMWA_NCRENDERING_POLICY, ref ncPolicy, sizeof(int));
        // extend DWM frame into the whole client area so the backdrop material shows through
        Native.MARGINS m;
        // Margins of -1 extend the frame over the entire client area.
        m.cxLeftWidth = -1; m.cxRightWidth = -1; m.cyTopHeight = -1; m.cyBottomHeight = -1;
        int rc = 0;
        if (!noFrameExtend) rc = Native.DwmExtendFrameIntoClientArea(h, ref m);
        HwndSource src = PresentationSource.FromVisual(this) as HwndSource;
        if (src != null && src.CompositionTarget != null)
          src.CompositionTarget.BackgroundColor = System.Windows.Media.Colors.Transparent;
        int bd = 3;             // acrylic (transient window) backdrop
        int brc = Native.DwmSetWindowAttribute(h, Native.DWMWA_SYSTEMBACKDROP_TYPE, ref bd, sizeof(int));
        Log("dwm frosted frame=" + rc + " backdrop=" + brc);
      } else {
        // no rounding and no material in the solid path
        int rect = 1;           // do not round
        Native.DwmSetWindowAttribute(h, Native.DWMWA_WINDOW_CORNER_PREFERENCE, ref rect, sizeof(int));
        int none = 1;           // no backdrop
        Native.DwmSetWindowAttribute(h, Native.DWMWA_SYSTEMBACKDROP_TYPE, ref none, sizeof(int));
        Log("dwm clear (layered window)");
      }
      // The corner radius depends on AcrylicActive, so the clip is rebuilt after the mode is
      // applied.
      UpdateClip();
    } catch (Exception ex) { Log("dwm err " + ex.Message); }
  }
  // ---------- sheen ----------
  void UpdateSheenGeometry() {
    if (sheen == null) return;
    double aw = (ActualWidth  > 0) ? ActualWidth  : Width;
    double ah = (ActualHeight > 0) ? ActualHeight : Height;
    if (aw <= 0 || ah <= 0) return;
    double sw = Math.Max(80.0, aw * 0.45);
    sheen.Width  = sw;
    sheen.Height = ah * 2.2;
    // The sheen starts parked fully off the left edge and is vertically centred. Example: height
    // 288 gives a 634 DIP tall sheen with a top margin of -173.
    sheen.Margin = new Thickness(-sw, (ah - ah * 2.2) / 2.0, 0, 0);
  }

  // ---------- first-paint kick ----------
  // Invalidate, then a +1 width change restored on the next background pass,
  // so the window really repaints instead of staying blank.
  void ForceFirstPaint() {
    this.InvalidateVisual();
    if (layers != null) layers.InvalidateVisual();
    // UpdateLayout first so ActualWidth/Height are current before the clip and chart are rebuilt.
    UpdateLayout();
    UpdateClip();
    UpdateChart();
    double w = Width, h = Height;
    Width = w + 1;
    // Unlike HardNudge, the restore here is unconditional.
    Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)delegate {
      Width = w; Height = h;
      UpdateClip();
      if (layers != null) layers.InvalidateVisual();
      UpdateChart();
    });
  }

  // ---------- positioning ----------
  void PositionForForm() {
    Rect wa = SystemParameters.WorkArea;
    double width = CurrentWidth(), height = CurrentHeight();
    if (IsBar()) {
      Left = wa.Left + (wa.Width  - width) / 2;
      Top  = wa.Top;
    } else if (IsTaskbarWidget()) {
      Rect r = TaskbarDockRect(width, height);
      Left = r.Left; Top = r.Top;
    } else if (IsSide()) {
      double sy = cfg.sideY;
      // A negative sideY means centre vertically. The bottom check runs last, so a rail taller
      // than the work area ends up aligned to the bottom.
      if (sy < 0) sy = wa.Top + (wa.Height - height) / 2;
      if (sy < wa.Top + 4) sy = wa.Top + 4;
      if (sy + height > wa.Bottom - 4) sy = wa.Bottom - 4 - height;
      Left = (cfg.sideEdge == "left") ? wa.Left : (wa.Right - width);
      Top  = sy;
    } else {
      // Both saved coordinates must be non-negative; otherwise the default bottom-right spot, 18
      // DIP inside the work area, is used.
      if (cfg.widgetX >= 0 && cfg.widgetY >= 0) {
        Left = cfg.widgetX; Top = cfg.widgetY;
      } else {
        Left = wa.Right  - width  - 18;
        Top  = wa.Bottom - height - 18;
      }
    }
    ClampToWorkArea();
  }
  void ClampToWorkArea() {
    try {
      Rect wa = SystemParameters.WorkArea;
      double aw = (ActualWidth > 0) ? ActualWidth : Width;
      double ah = (ActualHeight > 0) ? ActualHeight : Height;
      if (IsBar()) { Left = wa.Left + (wa.Width - aw)/2; Top = wa.Top; return; }
      if (IsTaskbarWidget()) { Rect tb = TaskbarDockRect(aw, ah); Left = tb.Left; Top = tb.Top; return; }
      if (IsSide()) {
        Left = (cfg.sideEdge == "left") ? wa.Left : (wa.Right - aw);
        if (Top < wa.Top) Top = wa.Top;
        if (Top + ah > wa.Bottom) Top = wa.Bottom - ah;
        return;
      }
      // Right and bottom clamps run after left and top, so a window larger than the work area ends
      // up aligned to the right or bottom edge.
      if (Left < wa.Left) Left = wa.Left;
      if (Top  < wa.Top)  Top  = wa.Top;
      if (Left + aw > wa.Right)  Left = wa.Right  - aw;
      if (Top  + ah > wa.Bottom) Top  = wa.Bottom - ah;
    } catch { }
  }
  // Resize in place keeping the nearer screen edge on each axis, so a widget
  // resting closer to the right/bottom stays pinned at its distance from that edge.
  void AnchorRect(double nw, double nh, out double nl, out double nt) {
    Rect wa = SystemParameters.WorkArea;
    double aw = (ActualWidth > 0) ? ActualWidth : Width, ah = (ActualHeight > 0) ? ActualHeight : Height;
    // The window's centre compared with the work-area centre decides which edge stays pinned on
    // each axis.
    bool nearR = (Left + aw/2) > (wa.Left + wa.Width/2);
    bool nearB = (Top  + ah/2) > (wa.Top  + wa.Height/2);
    nl = nearR ? (Left + (aw - nw)) : Left;
    nt = nearB ? (Top  + (ah - nh)) : Top;
    // A 6 DIP margin is kept from every work-area edge; the right and bottom clamps run last and
    // win.
    if (nl < wa.Left + 6) nl = wa.Left + 6;
    if (nt < wa.Top  + 6) nt = wa.Top  + 6;
    if (nl + nw > wa.Right  - 6) nl = wa.Right  - 6 - nw;
    if (nt + nh > wa.Bottom - 6) nt = wa.Bottom - 6 - nh;
  }

  Rect TaskbarDockRect(double width, double height) {
    Rect wa = SystemParameters.WorkArea;
    double left = wa.Right - width - 14;
    double top  = wa.Bottom - height;
    try {
      IntPtr tray = Native.FindWindow("Shell_TrayWnd", null);
      Native.RECT tr;
      if (tray != IntPtr.Zero && Native.GetWindowRect(tray, out tr)) {
        double scale = DpiScale();
        // GetWindowRect returns device pixels; dividing by this window's scale converts them to
        // DIPs to compare with the work area.
        Rect taskbar = new Rect(tr.Left / scale, tr.Top / scale,
                                (tr.Right - tr.Left) / scale, (tr.Bottom - tr.Top) / scale);
        Rect screen = new Rect(0, 0, SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight);
        bool horizontal = taskbar.Width >= taskbar.Height;
        if (horizontal) {
          left = wa.Right - width - 14;
          // A horizontal taskbar in the lower half of the screen means dock at the bottom,
          // otherwise at the top.
          top = (taskbar.Top > screen.Height * 0.5) ? (wa.Bottom - height) : wa.Top;
        } else {
          bool leftBar = taskbar.Left < screen.Width * 0.5;
          left = leftBar ? wa.Left : (wa.Right - width);
          top = wa.Bottom - height - 14;
        }
      }
    } catch { }
    // Final clamp into the work area; it also covers a failed or missing taskbar lookup.
    if (left < wa.Left) left = wa.Left;
    if (left + width > wa.Right) left = wa.Right - width;
    if (top < wa.Top) top = wa.Top;
    if (top + height > wa.Bottom) top = wa.Bottom - height;
    return new Rect(left, top, width, height);
  }

  // Toggle DWM backdrop without touching card glows/shape.
  void SetBackdropLive(bool on) {
    if (!AcrylicActive()) return;
    try {
      IntPtr h = HandleNow(); if (h == IntPtr.Zero) return;
      int b = on ? 3 : 1;   // acrylic or no backdrop
      Native.DwmSetWindowAttribute(h, Native.DWMWA_SYSTEMBACKDROP_TYPE, ref b, sizeof(int));
    } catch { }
  }
  // Corner preference (non-layered only) and backdrop type for the current mode.
  void ApplyDwmBackdrop() {
    try {
      IntPtr h = HandleNow(); if (h == IntPtr.Zero) return;
      // Corner preference is set only for non-layered windows; the backdrop type is set in both
      // cases.
      if (!layeredWindow) {
        int corner = AcrylicActive() ? 2 : 1;   // round or do not round
        Native.DwmSetWindowAttribute(h, Native.DWMWA_WINDOW_CORNER_PREFERENCE, ref corner, sizeof(int));
      }
      int bd = AcrylicActive() ? 3 : 1;         // acrylic or no backdrop
      Native.DwmSetWindowAttribute(h, Native.DWMWA_SYSTEMBACKDROP_TYPE, ref bd, sizeof(int));
    } catch { }
  }

  // CompositionTarget-driven rect animation (see RectAnimTick).
  void AnimateRectTo(double nl, double nt, double nw, double nh, double ms, bool spring) {
    raOl = this.Left; raOt = this.Top;
    // The start size comes from the rendered size when there is one, so a retarget begins where
    // the window actually is.
    raOw = (this.ActualWidth > 0) ? this.ActualWidth : this.Width;
    raOh = (this.ActualHeight > 0) ? this.ActualHeight : this.Height;
    Log("rectAnim " + (int)raOw + "x" + (int)raOh + " -> " + (int)nw + "x" + (int)nh + " ms=" + (int)ms);
    raNl = nl; raNt = nt; raNw = nw; raNh = nh; raMs = ms; raSpring = spring;
    raStart = DateTime.Now; rectClock.Restart();
    // Subscribe only once; a call during a running animation just retargets it from the current
    // rect.
    if (!rectAnimOn) { rectAnimOn = true; CompositionTarget.Rendering += RectAnimTick; }
  }
}
