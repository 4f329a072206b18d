/*
 * Loads and saves the window's JSON settings file, and themes and builds the glass card that the
 * rest of the window draws into. LoadConfig copies each key into the shared cfg object and falls
 * back to a default when the key is missing. SaveConfig writes the same keys back through a temp
 * file that then replaces the real file. ApplyTheme reads cfg and the system theme to paint the
 * visual tree that BuildChrome creates, so its null-checked parts only take effect after
 * BuildChrome has run. Several DispatcherTimers are each created on first use and reused:
 * background blob drift, debounced saving, the update-notice auto-hide and repeated render nudges.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;

internal partial class GlassWindow : Window {
  /// <summary>
  /// A missing file leaves cfg as it was. Any exception is logged and ends the load early, so
  /// fields assigned before the failure keep their new values and later fields keep their old ones.
  /// </summary>
  void LoadConfig() {
    try {
      string p = ConfigPath();
      if (File.Exists(p)) {
        string json = File.ReadAllText(p, Encoding.UTF8);
        // The cast needs the top-level JSON to be an object. An array or plain value throws here
        // and is caught below.
        Dictionary<string, object> d = (Dictionary<string, object>)js.DeserializeObject(json);
        cfg.displayCurrency = GetStr(d, "displayCurrency", "original");
        cfg.usdCnyRate = GetDbl(d, "usdCnyRate", 7.1);
        // The offset is clamped to the range -1200 to 1200, so a stored 5000 becomes 1200 and
        // -3000 becomes -1200.
        cfg.taskbarOffset = Math.Max(-1200, Math.Min(1200, GetInt(d, "taskbarOffset", 0)));
        cfg.theme = GetStr(d, "theme", "dark");
        cfg.accent = GetStr(d, "accent", "#7CC7FF");
        cfg.appStyle = GetStr(d, "appStyle", "liquid");
        cfg.appBackgroundPath = GetStr(d, "appBackgroundPath", "");
        cfg.appBackgroundOpacity = GetInt(d, "appBackgroundOpacity", 68);
        cfg.glass = GetDbl(d, "glass", 1.0);
        cfg.refreshSec = GetInt(d, "refreshSec", 15);
        cfg.form = GetStr(d, "form", "widget");
        cfg.density = GetStr(d, "density", "normal");
        cfg.period = GetStr(d, "period", "today");
        cfg.weekMode = GetStr(d, "weekMode", "rolling");
        cfg.topmost = GetBool(d, "topmost", true);
        cfg.autoHideGames = GetBool(d, "autoHideGames", true);
        cfg.showWidget = GetBool(d, "showWidget", false);
        cfg.liquidFlow = GetBool(d, "liquidFlow", true);
        cfg.ecoFirst = GetBool(d, "ecoFirst", false);
        cfg.perfMode = GetStr(d, "perfMode", "auto");
        cfg.animFps = GetInt(d, "animFps", 30);
        cfg.autostart = GetBool(d, "autostart", true);
        // The stored text goes through ReadCredential before it is used, mirroring WriteCredential
        // in SaveConfig.
        cfg.key = ReadCredential(GetStr(d, "key", ""));
        cfg.provider = GetStr(d, "provider", "deepseek");
        cfg.usageSource = GetStr(d, "usageSource", "auto");
        // The list is replaced on every load that gets this far, so a file with no "providers"
        // array gives an empty list rather than the previous one.
        cfg.providers = new List<ProviderCfg>();
        if (d.ContainsKey("providers") && d["providers"] is object[]) {
          foreach (object po in (object[])d["providers"]) {
            Dictionary<string, object> pd = po as Dictionary<string, object>;
            if (pd != null) {
              ProviderCfg pc = new ProviderCfg();
              pc.id = GetStr(pd, "id", "");
              // Name and kind both default to the entry's id when absent.
              pc.name = GetStr(pd, "name", pc.id);
              pc.key = ReadCredential(GetStr(pd, "key", ""));
              pc.baseUrl = GetStr(pd, "baseUrl", "");
              pc.balancePath = GetStr(pd, "balancePath", "");
              pc.kind = GetStr(pd, "kind", pc.id);
              // Negative budgets are raised to 0.
              pc.monthlyBudgetUsd = Math.Max(0.0, GetDbl(pd, "monthlyBudgetUsd", 0.0));
              // Entries with no id are dropped, so the next SaveConfig rewrites the file without
              // them.
              if (!string.IsNullOrEmpty(pc.id)) cfg.providers.Add(pc);
            }
          }
        }
        cfg.widgetX = GetDbl(d, "widgetX", -1);
        cfg.widgetY = GetDbl(d, "widgetY", -1);
        cfg.barX = GetDbl(d, "barX", -1);
        cfg.barY = GetDbl(d, "barY", -1);
        cfg.frost = GetInt(d, "frost", 70);
        cfg.sideEdge = GetStr(d, "sideEdge", "right");
        cfg.sideY = GetDbl(d, "sideY", -1);
        cfg.lang = GetStr(d, "lang", "zh");
        cfg.animSpeed = GetStr(d, "animSpeed", "normal");
        cfg.colorDepth = GetInt(d, "colorDepth", 2);
        cfg.checkUpdates = GetBool(d, "checkUpdates", true);
        cfg.lastUpdateCheck = GetDbl(d, "lastUpdateCheck", 0);
        cfg.dismissedUpdate = GetStr(d, "dismissedUpdate", "");
        cfg.updateDoneSeen = GetStr(d, "updateDoneSeen", "");
        // Balance notification (default off).
        cfg.warnBalance = GetBool(d, "warnBalance", false);
        cfg.warnBalanceAmount = GetDbl(d, "warnBalanceAmount", 20.0);
      }
    } catch (Exception ex) {
      Log("loadcfg " + ex.Message);
    }
  }

  /// <summary>
  /// Builds a dictionary with the same keys LoadConfig reads, so a save followed by a load
  /// round-trips each field. Serialization or IO errors are logged and never thrown to the caller.
  /// </summary>
  void SaveConfig() {
    try {
      Dictionary<string, object> d = new Dictionary<string, object>();
      d["displayCurrency"] = cfg.displayCurrency;
      d["usdCnyRate"] = cfg.usdCnyRate;
      d["taskbarOffset"] = cfg.taskbarOffset;
      d["theme"] = cfg.theme;
      d["accent"] = cfg.accent;
      d["appStyle"] = cfg.appStyle;
      d["appBackgroundPath"] = cfg.appBackgroundPath;
      d["appBackgroundOpacity"] = cfg.appBackgroundOpacity;
      d["glass"] = cfg.glass;
      d["refreshSec"] = cfg.refreshSec;
      d["form"] = cfg.form;
      d["density"] = cfg.density;
      d["period"] = cfg.period;
      d["weekMode"] = cfg.weekMode;
      d["topmost"] = cfg.topmost;
      d["autoHideGames"] = cfg.autoHideGames;
      d["showWidget"] = cfg.showWidget;
      d["liquidFlow"] = cfg.liquidFlow;
      d["ecoFirst"] = cfg.ecoFirst;
      d["perfMode"] = cfg.perfMode;
      d["animFps"] = cfg.animFps;
      d["autostart"] = cfg.autostart;
      d["key"] = WriteCredential(cfg.key);
      d["provider"] = cfg.provider;
      d["usageSource"] = cfg.usageSource;
      List<object> pl = new List<object>();
      // A null provider list is saved as an empty array.
      if (cfg.providers != null) {
        foreach (ProviderCfg pc in cfg.providers) {
          Dictionary<string, object> pd = new Dictionary<string, object>();
          pd["id"] = pc.id;
          pd["name"] = pc.name;
          pd["key"] = WriteCredential(pc.key);
          pd["baseUrl"] = pc.baseUrl;
          pd["balancePath"] = pc.balancePath;
          pd["kind"] = pc.kind;
          pd["monthlyBudgetUsd"] = pc.monthlyBudgetUsd;
          pl.Add(pd);
        }
      }
      d["providers"] = pl;
      d["widgetX"] = cfg.widgetX;
      d["widgetY"] = cfg.widgetY;
      d["barX"] = cfg.barX;
      d["barY"] = cfg.barY;
      d["frost"] = cfg.frost;
      d["sideEdge"] = cfg.sideEdge;
      d["sideY"] = cfg.sideY;
      d["lang"] = cfg.lang;
      d["animSpeed"] = cfg.animSpeed;
      d["colorDepth"] = cfg.colorDepth;
      d["checkUpdates"] = cfg.checkUpdates;
      d["lastUpdateCheck"] = cfg.lastUpdateCheck;
      d["dismissedUpdate"] = cfg.dismissedUpdate;
      d["updateDoneSeen"] = cfg.updateDoneSeen;
      d["warnBalance"] = cfg.warnBalance;
      d["warnBalanceAmount"] = cfg.warnBalanceAmount;
      string json = js.Serialize(d);
      // CreateDirectory does nothing if the folder already exists.
      string dir = ConfigDir(); Directory.CreateDirectory(dir);
      string p = ConfigPath();
      // The process id in the temp name keeps two running instances from writing into the same
      // temp file.
      string tmp = p + "." + Process.GetCurrentProcess().Id + ".tmp";
      try {
        using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        using (StreamWriter sw = new StreamWriter(fs, new UTF8Encoding(false))) {
          sw.Write(json);
          sw.Flush();
          // Flush(true) pushes the bytes to disk before the swap below, so the renamed file is not
          // empty.
          fs.Flush(true);
        }
        // File.Replace needs an existing destination and File.Move fails if one exists, hence the
        // branch.
        if (File.Exists(p)) File.Replace(tmp, p, null); else File.Move(tmp, p);
      } finally {
        // After a successful replace or move the temp file is gone. This only removes a leftover
        // when writing or swapping failed.
        if (File.Exists(tmp)) File.Delete(tmp);
      }
      Log("config saved");
    } catch (Exception ex) {
      Log("savecfg " + ex.Message);
    }
  }

  /// <summary>
  /// A null value also falls back to the default. Other value types are turned into text with
  /// ToString.
  /// </summary>
  string GetStr(Dictionary<string, object> d, string k, string def) {
    return d.ContainsKey(k) && d[k] != null ? d[k].ToString() : def;
  }
  /// <summary>
  /// Unlike GetStr, the three helpers below do not test for null and pass whatever value is stored
  /// to ToBool, ToDbl or ToLong.
  /// </summary>
  bool GetBool(Dictionary<string, object> d, string k, bool def) {
    return d.ContainsKey(k) ? ToBool(d[k]) : def;
  }
  double GetDbl(Dictionary<string, object> d, string k, double def) {
    return d.ContainsKey(k) ? ToDbl(d[k]) : def;
  }
  /// <summary>
  /// The long from ToLong is narrowed to int by a cast.
  /// </summary>
  int GetInt(Dictionary<string, object> d, string k, int def) {
    return d.ContainsKey(k) ? (int)ToLong(d[k]) : def;
  }

  /// <summary>
  /// Strips one leading '#' and reads the first six hex digits as red, green and blue. Extra
  /// characters such as a trailing alpha pair are ignored, so "#7CC7FFAA" gives 7C, C7, FF. Null,
  /// too-short or non-hex input falls through to 124, 199, 255, which is the default accent
  /// "#7CC7FF".
  /// </summary>
  Color ParseColor(string hex) {
    try {
      if (hex.StartsWith("#")) hex = hex.Substring(1);
      if (hex.Length >= 6) {
        byte r = Convert.ToByte(hex.Substring(0, 2), 16);
        byte g = Convert.ToByte(hex.Substring(2, 2), 16);
        byte b = Convert.ToByte(hex.Substring(4, 2), 16);
        return Color.FromRgb(r, g, b);
      }
    } catch { }
    return Color.FromRgb(124, 199, 255);
  }

  /// <summary>
  /// For "system", Registry.GetValue returns the default 1 when the value name is missing (light)
  /// and null when the key is missing. Convert.ToInt32(null) is 0, which gives dark. Any other
  /// stored theme string is returned as is.
  /// </summary>
  string EffectiveTheme() {
    if (cfg.theme == "system") {
      try {
        object v = Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize", "AppsUseLightTheme", 1);
        int light = Convert.ToInt32(v);
        return light == 1 ? "light" : "dark";
      } catch { return "dark"; }
    }
    return cfg.theme;
  }

  /// <summary>
  /// Scales a 0–1 alpha by factor k into a byte, clamped to 0–255 and truncated. For example,
  /// a=0.8, k=0.74 gives 150.96 and then 150.
  /// </summary>
  static byte AlphaByte(double a, double k) { double v = a * k * 255.0; if (v < 0) v = 0; if (v > 255) v = 255; return (byte)v; }
  // Lighter tint of the accent's own hue.
  Color MixUp(Color c) {
    // Each channel is raised by a fixed amount and capped. The fallback accent 124,199,255 becomes
    // 186,243,255.
    return Color.FromRgb((byte)Math.Min(255, c.R + 62), (byte)Math.Min(255, c.G + 44), (byte)Math.Min(255, c.B + 72));
  }

  /// <summary>
  /// Any effective theme other than exactly "light" gets the dark palette here. Colors and brushes
  /// are computed even when the chrome is not built yet; only element assignments are skipped.
  /// </summary>
  void ApplyTheme() {
    string e = EffectiveTheme();
    bool light = e == "light";
    haloIsLight = light;
    accentColor = ParseColor(cfg.accent);
    lavenderColor = MixUp(accentColor);
    accentBrush = AccentGradient();
    RefreshThemedAppIcon();
    if (light) {
      brushPrimary = new SolidColorBrush(Color.FromArgb(246, 16, 18, 24));
      brushSecondary = new SolidColorBrush(Color.FromArgb(172, 58, 62, 72));
    } else {
      brushPrimary = new SolidColorBrush(Color.FromArgb(250, 255, 255, 255));
      brushSecondary = new SolidColorBrush(Color.FromArgb(178, 224, 232, 248));
    }
    // The far stop uses 74% of FilmAlpha's opacity, so the film fades along the top-left to
    // bottom-right diagonal.
    double fa = FilmAlpha();
    Color c0, c1;
    if (light) {
      c0 = Color.FromArgb(AlphaByte(fa, 1.00), 250, 251, 255);
      c1 = Color.FromArgb(AlphaByte(fa, 0.74), 230, 236, 250);
    } else {
      c0 = Color.FromArgb(AlphaByte(fa, 1.00), 30, 36, 54);
      c1 = Color.FromArgb(AlphaByte(fa, 0.74), 12, 16, 28);
    }
    var bg = new LinearGradientBrush();
    bg.StartPoint = new Point(0, 0);
    bg.EndPoint = new Point(1, 1);
    bg.GradientStops.Add(new GradientStop(c0, 0));
    bg.GradientStops.Add(new GradientStop(c1, 1));
    if (layers != null) layers.Background = bg;
    if (rimOuter != null) {
      LinearGradientBrush rim = new LinearGradientBrush();
      rim.StartPoint = new Point(0, 0);
      rim.EndPoint = new Point(1, 1);
      // The outer rim is bright at the top-left corner, fully clear at the midpoint and faint at
      // the bottom-right, with stronger values in the light theme.
      rim.GradientStops.Add(new GradientStop(Color.FromArgb(light ? (byte)190 : (byte)150, 255, 255, 255), 0));
      rim.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 255, 255), 0.5));
      rim.GradientStops.Add(new GradientStop(Color.FromArgb(light ? (byte)56 : (byte)78, 255, 255, 255), 1));
      rimOuter.BorderBrush = rim;
    }
    if (rimInner != null) {
      rimInner.BorderBrush = new SolidColorBrush(Color.FromArgb(light ? (byte)34 : (byte)52, 0, 0, 0));
    }
    if (blobA != null) blobA.Opacity = light ? 0.30 : 0.20;
    if (blobB != null) blobB.Opacity = light ? 0.22 : 0.14;
    if (card != null) card.CornerRadius = new CornerRadius(CornerRadiusNow());
    if (rimOuter != null) rimOuter.CornerRadius = new CornerRadius(CornerRadiusNow());
    // The inner rim sits inside a 1-pixel margin, so its radius is 1.5 smaller than the card's but
    // never below 3.
    if (rimInner != null) rimInner.CornerRadius = new CornerRadius(Math.Max(3, CornerRadiusNow() - 1.5));
    // One shadow instance is shared by every secondary label. The big number instead gets its own
    // glow built from the accent.
    Effect txtShadow = MakeTextShadow();
    if (tNumber != null) { tNumber.Foreground = accentBrush; tNumber.Effect = MakeAccentGlow(accentColor); }
    if (tCaption != null) { tCaption.Foreground = brushSecondary; tCaption.Effect = txtShadow; }
    if (tCost != null) { tCost.Foreground = brushSecondary; tCost.Effect = txtShadow; }
    if (tBalance != null) { tBalance.Foreground = brushSecondary; tBalance.Effect = txtShadow; }
    if (tMsgs != null) { tMsgs.Foreground = brushSecondary; tMsgs.Effect = txtShadow; }
    if (tModels != null) { tModels.Foreground = brushSecondary; tModels.Effect = txtShadow; }
    if (tInput != null) tInput.Effect = txtShadow;
    if (tOutput != null) tOutput.Effect = txtShadow;
    if (tCacheRead != null) tCacheRead.Effect = txtShadow;
    if (tCacheWrite != null) tCacheWrite.Effect = txtShadow;
    // A transparent window background leaves the card's own brushes as the only fill.
    this.Background = Brushes.Transparent;
    ApplyDarkTitleBar();
  }

  /// <summary>
  /// Does nothing until HandleNow returns a handle. Only an effective theme of exactly "dark" sets
  /// the flag, and 4 is the byte size of the int passed by reference. Failures are swallowed.
  /// </summary>
  void ApplyDarkTitleBar() {
    try {
      IntPtr h = HandleNow();
      if (h == IntPtr.Zero) return;
      int dark = (EffectiveTheme() == "dark") ? 1 : 0;
      Native.DwmSetWindowAttribute(h, Native.DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, 4);
    } catch { }
  }

  /// <summary>
  /// The white radial fill fades from alpha 30 at the center to 0 at the edge. BitmapCache at 0.75
  /// scale lets WPF move a cached bitmap during drift instead of re-rendering the gradient each
  /// frame.
  /// </summary>
  Ellipse MakeBlob(double w, double h) {
    Ellipse e = new Ellipse();
    e.Width = w; e.Height = h;
    e.IsHitTestVisible = false;
    RadialGradientBrush rb = new RadialGradientBrush();
    rb.GradientStops.Add(new GradientStop(Color.FromArgb(30, 255, 255, 255), 0));
    rb.GradientStops.Add(new GradientStop(Color.FromArgb(8, 255, 255, 255), 0.5));
    rb.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 255, 255), 1));
    e.Fill = rb;
    e.CacheMode = new BitmapCache { RenderAtScale = 0.75 };
    return e;
  }

  /// <summary>
  /// Child order sets z-order. The rims overlay the card in root, and inside the clipped layers
  /// grid the two blobs and the sheen sit beneath contentGrid. Colors and corner radii are mostly
  /// left for ApplyTheme.
  /// </summary>
  void BuildChrome() {
    card = new Border();
    card.BorderThickness = new Thickness(1);
    card.BorderBrush = Brushes.Transparent;
    layers = new Grid();
    layers.ClipToBounds = true;
    blobA = MakeBlob(460, 460);
    blobA.HorizontalAlignment = HorizontalAlignment.Left;
    blobA.VerticalAlignment = VerticalAlignment.Top;
    // The negative margins push most of each blob past the card's corner, and ClipToBounds cuts
    // off the overflow.
    blobA.Margin = new Thickness(-210, -230, 0, 0);
    blobAT = new TranslateTransform();
    blobA.RenderTransform = blobAT;
    layers.Children.Add(blobA);
    blobB = MakeBlob(520, 520);
    blobB.HorizontalAlignment = HorizontalAlignment.Right;
    blobB.VerticalAlignment = VerticalAlignment.Bottom;
    blobB.Margin = new Thickness(0, 0, -240, -260);
    blobBT = new TranslateTransform();
    blobB.RenderTransform = blobBT;
    layers.Children.Add(blobB);
    sheen = new Rectangle();
    sheen.IsHitTestVisible = false;
    sheen.VerticalAlignment = VerticalAlignment.Center;
    sheen.HorizontalAlignment = HorizontalAlignment.Left;
    LinearGradientBrush sg = new LinearGradientBrush();
    sg.StartPoint = new Point(0, 0); sg.EndPoint = new Point(1, 0);
    // All three stops are fully transparent, so as built the sheen paints nothing.
    sg.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 255, 255), 0));
    sg.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 255, 255), 0.5));
    sg.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 255, 255), 1));
    sheen.Fill = sg;
    TransformGroup tg = new TransformGroup();
    tg.Children.Add(new RotateTransform(18));
    TranslateTransform tt = new TranslateTransform();
    tg.Children.Add(tt);
    sheen.RenderTransform = tg;
    layers.Children.Add(sheen);
    contentGrid = new Grid();
    layers.Children.Add(contentGrid);
    card.Child = layers;
    rimInner = new Border();
    rimInner.BorderThickness = new Thickness(1);
    rimInner.Margin = new Thickness(1);
    rimInner.IsHitTestVisible = false;
    rimOuter = new Border();
    rimOuter.BorderThickness = new Thickness(1);
    rimOuter.IsHitTestVisible = false;
    root = new Grid();
    root.Children.Add(card);
    root.Children.Add(rimInner);
    root.Children.Add(rimOuter);
    this.Content = root;

    tip = new Popup();
    tip.AllowsTransparency = true;
    tip.Placement = PlacementMode.Top;
    // StaysOpen true keeps this popup shown until code closes it.
    tip.StaysOpen = true;
    tip.IsHitTestVisible = false;
    tipBorder = new Border();
    tipBorder.IsHitTestVisible = false;
    tipBorder.Background = new SolidColorBrush(Color.FromArgb(238, 22, 26, 36));
    tipBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(64, 255, 255, 255));
    tipBorder.BorderThickness = new Thickness(1);
    tipBorder.CornerRadius = new CornerRadius(10);
    tipBorder.Padding = new Thickness(12, 9, 12, 9);
    tipStack = new StackPanel();
    tipBorder.Child = tipStack;
    tip.Child = tipBorder;
    // Update notice bubble anchored to the main card.
    updateTip = new Popup();
    updateTip.AllowsTransparency = true;
    updateTip.Placement = PlacementMode.Top;
    updateTip.PlacementTarget = card;
    // StaysOpen false lets a click outside close the bubble.
    updateTip.StaysOpen = false;
    updateTipBorder = new Border();
    updateTipBorder.BorderThickness = new Thickness(1);
    updateTipBorder.CornerRadius = new CornerRadius(10);
    updateTipBorder.Padding = new Thickness(13, 10, 13, 10);
    // The origin is at the bottom center, so a scale on the bubble, which sits above the card,
    // grows from the edge next to the card.
    updateTipBorder.RenderTransformOrigin = new Point(0.5, 1);
    updateTipStack = new StackPanel();
    updateTipBorder.Child = updateTipStack;
    updateTip.Child = updateTipBorder;
    updateTipTimer = new DispatcherTimer();
    updateTipTimer.Interval = TimeSpan.FromSeconds(15);
    // The tick stops the timer first, so each Start gives a single hide 15 seconds later.
    updateTipTimer.Tick += delegate { updateTipTimer.Stop(); HideUpdateNotice(); };
  }

  void StartSheen() {
    if (sheen == null) return;
    // The sheen is collapsed here and stays hidden. Only the geometry update and blob drift
    // follow.
    sheen.Visibility = Visibility.Collapsed;
    UpdateSheenGeometry();
    StartBlobDrift();
  }

  void StartBlobDrift() {
    if (blobTimer == null) {
      blobTimer = new DispatcherTimer();
      // The interval is set when the timer is created; ApplyAnimFps carries a later frame-rate
      // change to the existing timer.
      blobTimer.Interval = TimeSpan.FromMilliseconds(1000.0 / AnimFpsClamped());
      blobTimer.Tick += delegate { BlobTick(); };
    }
    // Resetting the timestamp stops the first tick from counting the time since drift last ran.
    blobLast = DateTime.UtcNow;
    // Smooth-performance mode keeps drift stopped even if liquid flow is on.
    if (perfSmooth) { blobTimer.Stop(); return; }
    if (cfg.liquidFlow && !blobTimer.IsEnabled) { blobTimer.Start(); }
  }

  /// <summary>
  /// The timer stops itself when flow is off or perfSmooth is set, so turning either back needs
  /// another StartBlobDrift. While the window is hidden the tick returns before blobLast is
  /// updated, and the guard below handles the resulting long gap.
  /// </summary>
  void BlobTick() {
    if (!cfg.liquidFlow || perfSmooth) { blobTimer.Stop(); return; }
    if (!IsVisible || hiddenByGame) return;
    DateTime now = DateTime.UtcNow;
    double dt = (now - blobLast).TotalSeconds;
    blobLast = now;
    // A 5-second pause yields dt=5, which is replaced by 0.1 so the blobs do not jump. A backward
    // clock yields dt≤0, which is treated the same way.
    if (dt <= 0 || dt > 1.0) dt = 0.1;  // suspend/resume — discard
    blobPhase += dt;
    if (blobAT != null) {
      // Blob A circles an ellipse 16 by 12 pixels every 11 seconds; blob B uses 18 by 14 with
      // negated offsets every 13 seconds. At blobPhase 2.75, u is π/2 and blob A sits at X=16,
      // Y=0.
      double u = 2 * Math.PI * blobPhase / 11;
      blobAT.X = 16 * Math.Sin(u); blobAT.Y = 12 * Math.Cos(u);
    }
    if (blobBT != null) {
      double u = 2 * Math.PI * blobPhase / 13;
      blobBT.X = -18 * Math.Sin(u); blobBT.Y = -14 * Math.Cos(u);
    }
  }

  /// <summary>
  /// Priority and power throttling each sit in their own try, so a failure in one does not skip the
  /// other. ControlMask claims control of execution-speed throttling, and a StateMask of 0
  /// explicitly turns it off rather than leaving it to the system.
  /// </summary>
  void ApplyEfficiencyMode() {
    try { Process.GetCurrentProcess().PriorityClass = cfg.ecoFirst ? ProcessPriorityClass.BelowNormal : ProcessPriorityClass.Normal; } catch (Exception ex) { Log("eco prio " + ex.Message); }
    try {
      Native.PROCESS_POWER_THROTTLING_STATE st = new Native.PROCESS_POWER_THROTTLING_STATE();
      st.Version = Native.PROCESS_POWER_THROTTLING_CURRENT_VERSION;
      st.ControlMask = Native.PROCESS_POWER_THROTTLING_EXECUTION_SPEED;
      st.StateMask = cfg.ecoFirst ? Native.PROCESS_POWER_THROTTLING_EXECUTION_SPEED : 0U;
      bool ok = Native.SetProcessInformation(Process.GetCurrentProcess().Handle, Native.ProcessPowerThrottling, ref st, (uint)Marshal.SizeOf(st));
      // The SetProcessInformation result is only logged.
      Log("eco qos=" + (cfg.ecoFirst ? "on" : "off") + " prio=" + Process.GetCurrentProcess().PriorityClass + " ret=" + ok);
    } catch (Exception ex) { Log("eco qos " + ex.Message); }
  }

  void DriftBlob(Ellipse blob, double dx, double dy, double sec) {
  }

  /// <summary>
  /// Each call restarts the 400 ms wait, so calls at 0, 200 and 500 ms give one save at about 900
  /// ms.
  /// </summary>
  void SaveConfigDebounced() {
    if (saveTimer == null) {
      saveTimer = new DispatcherTimer();
      saveTimer.Interval = TimeSpan.FromMilliseconds(400);
      saveTimer.Tick += delegate { saveTimer.Stop(); SaveConfig(); };
    }
    saveTimer.Stop();
    saveTimer.Start();
  }

  /// <summary>
  /// Watches every Width and Height change on this window for diagnostic logging. Hooking failures
  /// are ignored.
  /// </summary>
  void HookSizeDebug() {
    try {
      System.ComponentModel.DependencyPropertyDescriptor dpd = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(WidthProperty, typeof(Window));
      if (dpd != null) dpd.AddValueChanged(this, delegate { CheckSizeWrite("W", Width); });
      System.ComponentModel.DependencyPropertyDescriptor dph = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(HeightProperty, typeof(Window));
      if (dph != null) dph.AddValueChanged(this, delegate { CheckSizeWrite("H", Height); });
    } catch { }
  }

  void CheckSizeWrite(string which, double val) {
    // Changes are ignored before the chrome exists and while rect animation, dragging or
    // restarting is active.
    if (layers == null || rectAnimOn || dragging || restarting) return;
    double want = settingsOpen ? PanelSize().Height : CurrentHeight();
    if (which == "W") want = settingsOpen ? PanelSize().Width : CurrentWidth();
    // Within 3 pixels counts as expected: with want=300, a value of 302 is ignored and 304 is
    // logged.
    if (Math.Abs(val - want) <= 3) return;
    Log("SIZE WRITE " + which + "=" + (int)val + " want=" + (int)want + " panel=" + (settingsOpen ? 1 : 0));
    string[] st = Environment.StackTrace.Split('\n');
    StringBuilder sb = new StringBuilder();
    // Only frames mentioning this window or timers are kept. The 640-character limit is checked
    // before each append, so the text can run slightly past it.
    for (int i = 0; i < st.Length && sb.Length < 640; i++) {
      string fr = st[i];
      if (fr.IndexOf("GlassWindow") < 0 && fr.IndexOf("DispatcherTimer") < 0 && fr.IndexOf("Timer.") < 0 && fr.IndexOf(".Tick") < 0) continue;
      sb.Append(fr.Trim()); sb.Append(" | ");
    }
    Log("STACK " + sb.ToString());
  }

  string GlassLabel(int v) {
    // A value of 49 gets the first label and 50 the second, each followed by the number and a
    // percent sign.
    if (v < 50) return T("通透 ", "Clear ") + v + "%";
    return T("磨砂 ", "Frosted ") + v + "%";
  }

  /// <summary>
  /// Calls NudgeRender every 110 ms for 6 ticks, about 660 ms in total. A new call resets the
  /// count, so repeated calls extend the run.
  /// </summary>
  void RepaintSoon() {
    if (repaintTimer == null) {
      repaintTimer = new DispatcherTimer();
      repaintTimer.Interval = TimeSpan.FromMilliseconds(110);
      repaintTimer.Tick += delegate {
        repaintTicks++;
        NudgeRender();
        if (repaintTicks >= 6) { repaintTimer.Stop(); repaintTicks = 0; }
      };
    }
    repaintTicks = 0;
    repaintTimer.Stop();
    repaintTimer.Start();
  }

}
