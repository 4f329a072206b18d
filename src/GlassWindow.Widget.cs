/*
 * Builds the usage widget's contents and keeps its balance display current. BeginFetch reads a
 * provider's balance on a background thread and posts the result back to the UI thread, where it
 * fills a BalInfo and calls UpdateCurrentBalance, which sets the balance fields and can raise a
 * low-balance notice. Rebuild clears the references to the old layout, picks a builder from the
 * current form, then reapplies theme, values and chart. The segmented controls change config
 * entries and trigger rebuilds, refetches or animations, and ActiveUsage and ActiveBuckets choose
 * whether figures come from a provider report or from local stats.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using TokenGlass;

internal partial class GlassWindow : Window {
    /// <summary>
    /// When the cached balance is offline or not numeric, the text is cleared and offline is
    /// flagged. Otherwise the amount is converted to the display currency ("original" keeps its own
    /// currency) and compared with the threshold. balanceWarned latches, so the notice appears once
    /// per drop below the threshold and re-arms only after a check at or above it. For example,
    /// with a threshold of 5, readings of 4, 3 and 6 show the notice once and then reset.
    /// </summary>
    void UpdateCurrentBalance() { ProviderCfg p = CurrentProvider(); string bal = RowBalText(p); BalInfo bi = p == null ? new BalInfo() : Bal(p.id); bool ok = !bi.offline && !double.IsNaN(bi.num); balanceNum = double.NaN; balanceCur = ""; if (!ok) { balanceOffline = true; balanceText = ""; } else { balanceOffline = false; balanceText = T("余额 ", "Balance ") + bal; double n = bi.num; balanceNum = n; balanceCur = bi.cur;
        if (cfg.warnBalance && !double.IsNaN(n)) { bool low = CurrencyDisplay.Convert(n, bi.cur, cfg.displayCurrency == "original" ? bi.cur : cfg.displayCurrency, cfg.usdCnyRate) < cfg.warnBalanceAmount; if (low) { if (!balanceWarned) { balanceWarned = true; ShowBalanceNotice(); } } else { balanceWarned = false; } }
    } UpdateUI(); }

    /// <summary>
    /// Billing-API kinds are handed off to BeginReport. No-API providers and providers with an
    /// empty key are marked loaded and offline without any request. The fetching set stops a second
    /// request for the same id while one is in flight. Provider fields are copied into locals so
    /// the thread never touches the config object.
    /// </summary>
    void BeginFetch(ProviderCfg p) { if (p == null) return; if (BillingApi.Supports(p.kind)) { BeginReport(p); return; } BalInfo bif = Bal(p.id); if (IsNoApi(p)) { bif.loaded = true; bif.noApi = true; bif.offline = true; bif.text = ""; UpdateCurrentBalance(); return; } bif.noApi = false; if (string.IsNullOrEmpty(p.key)) { bif.loaded = true; bif.offline = true; bif.text = ""; UpdateCurrentBalance(); return; } if (fetching.Contains(p.id)) return; fetching.Add(p.id); string pid = p.id, key = p.key, url = BalanceUrl(p), kind = p.kind;
        // The worker only parses and logs, and every BalInfo update runs back on the dispatcher.
        // The id is removed from fetching before the staleness check so a new fetch can start. A
        // result is dropped if the provider has gone or its key, URL or kind changed meanwhile.
        // Empty parsed text means offline with NaN; only a numeric online value feeds
        // TrackProviderSpend. An open settings editor for the same id is refreshed too.
        var th = new Thread(() => { string text = null; double rawValue = double.NaN; string rawCurrency = ""; try { string json = BillingApi.Get(url, key, "bearer"); lock (bals) { text = ParseBalance(kind, json); rawValue = ParseMoneyNum(text, out rawCurrency); rawCurrency = CurrencyDisplay.Normalize(rawCurrency); } } catch (Exception e) { Log("balance " + pid + " " + BillingApi.Error(e)); } this.Dispatcher.BeginInvoke(new Action(() => { fetching.Remove(pid); ProviderCfg p2 = ProviderById(pid); if (p2 == null || p2.key != key || BalanceUrl(p2) != url || p2.kind != kind) return; BalInfo bi = Bal(pid); bi.loaded = true; bi.num = string.IsNullOrEmpty(text) ? double.NaN : rawValue; bi.cur = rawCurrency; if (!string.IsNullOrEmpty(text)) { bi.text = text; bi.offline = false; } else { bi.text = ""; bi.offline = true; } Log("balance " + pid + " " + (bi.offline ? "fail" : "ok " + bi.text)); if (!bi.offline && !double.IsNaN(rawValue)) TrackProviderSpend(pid, rawValue, rawCurrency); UpdateCurrentBalance(); UpdateAppWindow(); if (settingsOpen && tEditBal != null && tEditBalId == pid) { ProviderCfg pp = ProviderById(pid); tEditBal.Text = T("余额 ", "Balance ") + RowBalText(pp); Log("editbal upd id=" + pid + " txt=" + tEditBal.Text); } })); }) { IsBackground = true }; th.Start(); }

    /// <summary>
    /// Each BeginFetch returns quickly because the network work runs on background threads.
    /// </summary>
    void BeginFetchAll() { if (cfg.providers == null) return; for (int i = 0; i < cfg.providers.Count; i++) BeginFetch(cfg.providers[i]); BuildProviderRows(); }

    /// <summary>
    /// Known ids, compared in lower case, map to fixed abbreviations. Any other provider shows the
    /// first four characters of its name, for example "Anthropic" becomes "Anth". A null provider
    /// or an empty name gives "?".
    /// </summary>
    string ShortName(ProviderCfg p) { if (p == null) return "?"; string id = (p.id ?? "").ToLower(); if (id == "deepseek") return "DS"; if (id == "moonshot") return "Kimi"; if (id == "siliconflow") return "硅基"; if (id == "openrouter") return "OR"; if (id == "glm" || id == "zhipu" || id == "bigmodel") return "GLM"; string n = p.name ?? ""; if (n.Length == 0) return "?"; return n.Length > 4 ? n.Substring(0, 4) : n; }

    /// <summary>
    /// Scales the font by the overflow ratio, with a floor at minSize. For example, base 38,
    /// measured width 200 and maxW 150 give 38 × 0.75 = 28.5. Widths of 10 or less are ignored, and
    /// measurement errors leave the base size in place.
    /// </summary>
    void FitText(TextBlock tb, double maxW, double baseSize, double minSize) { if (tb == null || maxW <= 10) return; try { tb.FontSize = baseSize; tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity)); double w = tb.DesiredSize.Width; if (w > maxW && w > 0) { double needed = baseSize * (maxW / w); tb.FontSize = Math.Max(minSize, needed); } } catch { } }

    /// <summary>
    /// Values of a thousand or more use one decimal and a K, M or B suffix in invariant culture, so
    /// 1,500 gives "1.5K" and 2,340,000,000 gives "2.3B". Smaller values, negatives included, use
    /// the current culture's digit grouping.
    /// </summary>
    string FmtNum(long n) { if (n >= 1000000000L) { double v = n / 1e9; return v.ToString("0.0", CultureInfo.InvariantCulture) + "B"; } if (n >= 1000000L) { double v = n / 1e6; return v.ToString("0.0", CultureInfo.InvariantCulture) + "M"; } if (n >= 1000L) return (n / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + "K"; return n.ToString("N0"); }
    /// <summary>
    /// Costs are always formatted as USD, whatever the display currency.
    /// </summary>
    string FmtCost(double c) { return MoneyText("USD", c); }

    /// <summary>
    /// Every text block gets its own shadow, built from haloIsLight as it stands at creation time.
    /// </summary>
    TextBlock TB(string text, double size, Brush fg) { return new TextBlock { Text = text, FontSize = size, Foreground = fg, FontFamily = new FontFamily(UIFONT), Effect = MakeTextShadow() }; }

    public static Effect MakeTextShadow() {
        // ShadowDepth 0 centres the shadow, so it reads as a halo around the glyphs. Light themes
        // get a tight, strong white halo, and dark themes get a softer, wider dark one.
        return new DropShadowEffect { Color = haloIsLight ? Color.FromRgb(255, 255, 255) : Color.FromRgb(6, 10, 22), BlurRadius = haloIsLight ? 7 : 9, ShadowDepth = 0, Opacity = haloIsLight ? 0.90 : 0.5 };
    }

    /// <summary>
    /// Same centred-halo approach as the text shadow, with a larger blur for accent glow.
    /// </summary>
    public static Effect MakeAccentGlow(System.Windows.Media.Color c) { return new DropShadowEffect { Color = c, BlurRadius = 15, ShadowDepth = 0, Opacity = 0.55 }; }

    /// <summary>
    /// Swaps in the glyph font and centres the glyph, keeping TB's size, colour and shadow.
    /// </summary>
    TextBlock GlyphBlock(string glyph, double size, Brush fg) { TextBlock g = TB(glyph, size, fg); g.FontFamily = new FontFamily(GLYPHFONT); g.TextAlignment = TextAlignment.Center; return g; }

    /// <summary>
    /// The button is padded around the glyph, so size 14 gives a 34 × 32 hit area.
    /// </summary>
    Button IconButton(string glyph, double size, string tip) { Button b = new Button(); b.Width = size + 20; b.Height = size + 18; b.Background = Brushes.Transparent; b.BorderThickness = new Thickness(0); b.Padding = new Thickness(0); b.Cursor = Cursors.Hand; b.ToolTip = tip; b.VerticalAlignment = VerticalAlignment.Center; b.Content = GlyphBlock(glyph, size, brushSecondary); StyleIconButton(b);
        // Hover enlarges to 1.14, pressing shrinks to 0.86, and releasing returns to 1.14 because
        // the pointer is still over the button.
        b.MouseEnter += delegate { ScaleEl(b, 1.14, 110); };
        b.MouseLeave += delegate { ScaleEl(b, 1.0, 150); };
        b.PreviewMouseLeftButtonDown += delegate { ScaleEl(b, 0.86, 70); };
        b.PreviewMouseLeftButtonUp += delegate { ScaleEl(b, 1.14, 110); };
        return b; }
    void StyleIconButton(Button b) {
        // Keep the original content-sized transparent button; only add icon hover/press feedback.
        string xaml = "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'>" +
            "<Border x:Name='bd' Background='Transparent' CornerRadius='8'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border>" +
            "<ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='bd' Property='Background' Value='#22FFFFFF'/></Trigger><Trigger Property='IsPressed' Value='True'><Setter TargetName='bd' Property='Background' Value='#3AFFFFFF'/></Trigger></ControlTemplate.Triggers></ControlTemplate>";
        // If parsing fails, the failure is logged and the button keeps its default template.
        try { b.Template = (ControlTemplate)XamlReader.Parse(xaml); } catch (Exception ex) { Log("btnstyle " + ex.Message); }
    }
    /// <summary>
    /// PasswordBox needs the ScrollViewer named PART_ContentHost to host its editable text, so that
    /// name must stay.
    /// </summary>
    void StylePasswordBox(PasswordBox pb) {
        string xaml = "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='PasswordBox'>" +
                      "<Border CornerRadius='8' Background='#26FFFFFF' BorderBrush='#3DFFFFFF' BorderThickness='1' Padding='8,4'><ScrollViewer x:Name='PART_ContentHost' Focusable='False' HorizontalScrollBarVisibility='Hidden' VerticalScrollBarVisibility='Hidden'/></Border></ControlTemplate>";
        try { pb.Template = (ControlTemplate)XamlReader.Parse(xaml); } catch (Exception ex) { Log("pwstyle " + ex.Message); }
    }
    /// <summary>
    /// An existing ScaleTransform is reused, and any other render transform is replaced. Each
    /// animation sets only a target value, so it starts from the current animated scale, and an
    /// interrupted hover blends smoothly.
    /// </summary>
    void ScaleEl(UIElement el, double s, double ms) { if (el == null) return; ScaleTransform st = el.RenderTransform as ScaleTransform; if (st == null) { st = new ScaleTransform(1, 1); el.RenderTransform = st; el.RenderTransformOrigin = new Point(0.5, 0.5); } st.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(s, TimeSpan.FromMilliseconds(ms))); st.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(s, TimeSpan.FromMilliseconds(ms))); }

    /// <summary>
    /// Glyph code points come from the glyph font, and the tooltip follows the UI language.
    /// </summary>
    Button MakeRefreshButton() { Button b = IconButton("\uE72C", 14, T("立刻刷新", "Refresh now")); b.Click += delegate { RefreshNow(); }; return b; }
    /// <summary>
    /// Toggles the settings panel open or closed.
    /// </summary>
    Button MakeSettingsButton() { Button b = IconButton("\uE713", 14, T("设置", "Settings")); b.Click += delegate { SetSettings(!settingsOpen); }; return b; }
    void BuildProviderRows() { }

    /// <summary>
    /// The refresh button is always placed before the settings button.
    /// </summary>
    StackPanel MakeButtonRow(bool horizontal) { StackPanel p = new StackPanel { Orientation = horizontal ? Orientation.Horizontal : Orientation.Vertical, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center }; p.Children.Add(MakeRefreshButton()); p.Children.Add(MakeSettingsButton()); return p; }

    /// <summary>
    /// Reselecting the current provider does nothing. The balance is first shown from cached
    /// BalInfo, the layout is rebuilt, and then a fresh fetch starts. The log records only whether
    /// a credential exists, never its value.
    /// </summary>
    void SelectProvider(string id) { if (cfg.provider == id) return; cfg.provider = id; ActivateProviderSpend(); SaveConfig(); UpdateCurrentBalance(); Rebuild(); if (settingsOpen) QueuePanelRefresh(); else ApplyLayout(); BeginFetch(ProviderById(id)); ProviderCfg np = ProviderById(id); Log("provider -> " + id + " credential=" + (np != null && !string.IsNullOrEmpty(np.key) ? "configured" : "empty")); }

    /// <summary>
    /// Compact labels are single characters. An unknown form selects index 0, the floating widget.
    /// </summary>
    UIElement MakeFormSeg(bool full, bool vertical) { string[] keys = new string[] { "widget", "bar", "side", "taskbar" }; string[] labels = full ? new string[] { T("浮动", "Floating"), T("顶部条", "Top bar"), T("侧边条", "Side bar"), T("任务栏", "Taskbar") } : new string[] { T("件", "W"), T("条", "B"), T("侧", "S"), T("栏", "T") }; int sel = cfg.form == "bar" ? 1 : cfg.form == "side" ? 2 : cfg.form == "taskbar" ? 3 : 0; SegmentedControl s = new SegmentedControl(labels, sel, brushPrimary, brushSecondary, delegate(int i) { SetForm(keys[i], true); }, vertical); s.Compact(); return s; }

    /// <summary>
    /// An unknown density selects "normal". Any pick is saved through the debounced config save.
    /// </summary>
    UIElement MakeDensitySeg(bool full, bool vertical) { string[] keys = new string[] { "simple", "normal", "detailed" }; int sel = cfg.density == "simple" ? 0 : cfg.density == "detailed" ? 2 : 1; string[] labels = full ? new string[] { T("简单", "Simple"), T("正常", "Normal"), T("详细", "Detailed") } : new string[] { T("简", "S"), T("常", "N"), T("详", "D") }; SegmentedControl s = new SegmentedControl(labels, sel, brushPrimary, brushSecondary, delegate(int i) { cfg.density = keys[i]; SaveConfigDebounced();
        // With settings open, the rebuild waits 330 ms on a one-shot timer, which stops on its
        // first tick, so the panel refresh can run first.
        if (settingsOpen) { DispatcherTimer dt = new DispatcherTimer(); dt.Interval = TimeSpan.FromMilliseconds(330); dt.Tick += delegate { dt.Stop(); Rebuild(); }; dt.Start(); QueuePanelRefresh(); return; }
        // The rebuild is paired with a cross-fade. Bar, taskbar and side forms animate their
        // width, and the floating widget animates its whole rectangle.
        Rebuild(); BeginContentCrossFade(320);
        if (IsBar() || IsTaskbarWidget() || IsSide()) { AnimateBarWidth(); }
        else AnimateRectAlways(320);
    }, vertical); s.Compact(); return s; }

    /// <summary>
    /// Reselecting the current period returns early. Otherwise billing reports are reloaded for the
    /// new range before the UI and chart redraw.
    /// </summary>
    UIElement MakePeriodSeg(bool full, bool vertical) { string[] keys = new string[] { "today", "week", "month" }; int sel = cfg.period == "week" ? 1 : cfg.period == "month" ? 2 : 0; string[] labels = full ? new string[] { T("今日", "Today"), T("本周", "Week"), T("本月", "Month") } : new string[] { T("日", "D"), T("周", "W"), T("月", "M") }; SegmentedControl s = new SegmentedControl(labels, sel, brushPrimary, brushSecondary, delegate(int i) { if (cfg.period == keys[i]) return; cfg.period = keys[i]; BeginAllBillingReports(); SaveConfigDebounced(); Log("period -> " + cfg.period + " buckets=" + ActiveBuckets().Count); UpdateUI(); UpdateChart(); }, vertical); s.Compact(); return s; }

    /// <summary>
    /// In "auto" mode only a provider report with usageOk counts, and anything else gives empty
    /// usage. Other sources read local stats by period, where an unknown period means today.
    /// </summary>
    UsageData ActiveUsage() { if (cfg.usageSource == "auto") { ProviderReport r = IsProviderUsageSource() ? ActiveReport() : null; if (r == null || !r.usageOk) return new UsageData(); return r.usage; } if (stats == null) return new UsageData(); if (cfg.period == "week") return stats.week; if (cfg.period == "month") return stats.month; return stats.today; }
    /// <summary>
    /// Week and month fall back to the base bucket list when their own list is null or empty.
    /// </summary>
    List<HourBucket> ActiveBuckets() { if (cfg.usageSource == "auto") { ProviderReport r = IsProviderUsageSource() ? ActiveReport() : null; if (r == null || !r.usageOk) return new List<HourBucket>(); return r.buckets; } if (stats == null) return new List<HourBucket>(); if (cfg.period == "week") return (stats.bucketsWeek != null && stats.bucketsWeek.Count > 0) ? stats.bucketsWeek : stats.buckets; if (cfg.period == "month") return (stats.bucketsMonth != null && stats.bucketsMonth.Count > 0) ? stats.bucketsMonth : stats.buckets; return stats.buckets; }
    /// <summary>
    /// A Monday week mode reads "This week", and otherwise the caption is a rolling "Last 7 days".
    /// In English the side form drops the suffix entirely.
    /// </summary>
    string PeriodCaption() { string p = cfg.period == "week" ? (cfg.weekMode == "monday" ? T("本周", "This week") : T("最近7天", "Last 7 days")) : cfg.period == "month" ? T("本月", "This month") : T("今日", "Today"); return IsSide() ? p + T("用量", "") : p + T(" Tokens 用量", " Tokens"); }

    /// <summary>
    /// A fixed 8-pixel reddish dot, offset 7 pixels from the caption.
    /// </summary>
    Ellipse MakeOfflineDot() { return new Ellipse { Width = 8, Height = 8, Fill = new SolidColorBrush(Color.FromArgb(220, 250, 120, 90)), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(7, 0, 0, 0) }; }

    /// <summary>
    /// Stops the roll timer and nulls every reference into the previous layout, so nothing still
    /// points at discarded elements.
    /// </summary>
    void ClearDynamic() { if (rollTimer != null) rollTimer.Stop(); activeRolls.Clear(); tCaption = tNumber = tCost = tBalance = tMsgs = tInput = tOutput = tCacheRead = tCacheWrite = tModels = null; pInput = pOutput = pCacheRead = pCacheWrite = null; offlineDot = null; chart = null; }

    /// <summary>
    /// Order matters here. Content is built first, then theme, values and chart are applied to the
    /// new elements. animateContentAfterRebuild is a one-shot flag and is cleared before use.
    /// </summary>
    void Rebuild() {
        ClearDynamic();
        // Without a content grid, only the cleanup above runs.
        if (contentGrid == null) return;
        contentGrid.Children.Clear(); contentGrid.RowDefinitions.Clear(); contentGrid.ColumnDefinitions.Clear();
        // Side layout in simple density uses an even 7-pixel margin, while other side densities
        // widen the horizontal margin to 16.
        if (IsSide()) contentGrid.Margin = cfg.density == "simple" ? new Thickness(7, 7, 7, 7) : new Thickness(16, 7, 16, 7);
        else if (IsBar() || IsTaskbarWidget()) contentGrid.Margin = new Thickness(14, 6, 14, 6);
        else contentGrid.Margin = new Thickness(18, 16, 18, 16);
        contentGrid.LayoutTransform = null;
        // Bar and taskbar share one builder, side has its own, and anything else is the floating
        // widget.
        if (IsBar() || IsTaskbarWidget()) BuildBar();
        else if (IsSide()) BuildSide(); else BuildWidget(); ApplyTheme(); UpdateUI(); UpdateChart(); RequestSettle(); if (animateContentAfterRebuild) { animateContentAfterRebuild = false; AnimateContentIn(); }
    }

    // ---- floating widget layout (3 densities share one code path, differing by row count) ----
    void BuildWidget() {
        // The number of rows depends on density. Simple has 2 plus the picker row, so the pickers
        // land in row 2. Normal adds a chart row and puts them in row 3. Detailed adds a detail
        // row and puts them in row 4.
        Grid g = contentGrid; bool simple = cfg.density == "simple", detailed = cfg.density == "detailed";
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Outside simple mode the number row takes the star height, absorbing spare space above
        // the chart.
        g.RowDefinitions.Add(new RowDefinition { Height = simple ? GridLength.Auto : new GridLength(1, GridUnitType.Star) });
        if (!simple) g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        if (detailed) g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        Grid row1 = new Grid(); row1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row1.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        StackPanel tl = new StackPanel(); tl.Orientation = Orientation.Horizontal; tl.VerticalAlignment = VerticalAlignment.Center;
        tCaption = TB(T("今日 Tokens 用量", "Today Tokens"), 13, brushSecondary); tl.Children.Add(tCaption);
        offlineDot = MakeOfflineDot(); tl.Children.Add(offlineDot);
        Grid.SetColumn(tl, 0); row1.Children.Add(tl);
        StackPanel buttons = MakeButtonRow(true); Grid.SetColumn(buttons, 1); row1.Children.Add(buttons);
        Grid.SetRow(row1, 0); g.Children.Add(row1);

        StackPanel main = new StackPanel(); main.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetRow(main, 1);
        // The base number size is kept in a field, and simple mode gets the larger figure because
        // it has less content.
        numBaseSize = simple ? 42 : 38;
        tNumber = TB(FmtNum(ActiveUsage().tokens), numBaseSize, accentBrush); tNumber.FontWeight = FontWeights.SemiBold; main.Children.Add(tNumber);
        if (simple) { tBalance = TB(T("余额 ", "Balance ") + "—", 13, brushSecondary); tBalance.Margin = new Thickness(1, 4, 0, 0); main.Children.Add(tBalance); }
        else { tCost = TB("$0.00", 14, brushSecondary); tCost.Margin = new Thickness(1, 4, 0, 0); main.Children.Add(tCost);
            tBalance = TB(T("余额 ", "Balance ") + "—", 12.5, brushSecondary); tBalance.Margin = new Thickness(0, 5, 0, 0); main.Children.Add(tBalance); }
        g.Children.Add(main);

        // The chart is taller in detailed mode, and hovering bars raises OnBarEnter and
        // OnBarLeave.
        if (!simple) { chart = new HourChart { Height = detailed ? 54 : 42 }; chart.Margin = new Thickness(0, 8, 0, 0); chart.BarEnter += OnBarEnter; chart.BarLeave += OnBarLeave; Grid.SetRow(chart, 2); g.Children.Add(chart); }
        // Each detail row returns its value text and bar through out parameters into the fields
        // that later updates write.
        if (detailed) { StackPanel detail = new StackPanel(); detail.Margin = new Thickness(0, 8, 0, 0);
            detail.Children.Add(DetailRow(T("输入", "Input"), out tInput, out pInput));
            detail.Children.Add(DetailRow(T("输出", "Output"), out tOutput, out pOutput));
            detail.Children.Add(DetailRow(T("缓存读", "Cache read"), out tCacheRead, out pCacheRead));
            detail.Children.Add(DetailRow(T("缓存写", "Cache write"), out tCacheWrite, out pCacheWrite));
            tMsgs = TB("", 11.5, brushSecondary); tMsgs.Margin = new Thickness(0, 5, 0, 0); detail.Children.Add(tMsgs);
            Grid.SetRow(detail, 3); g.Children.Add(detail); }

        // The picker row is always appended last, after whatever density-dependent rows came
        // before it.
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid pRow = new Grid(); pRow.Margin = new Thickness(0, 9, 0, 0);
        pRow.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); pRow.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        pRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); pRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The picker grid is 2 × 2. Form always sits top-left.
        FrameworkElement formSeg = (FrameworkElement)MakeFormSeg(false, false); formSeg.Margin = new Thickness(0, 0, 4, 0); Grid.SetColumn(formSeg, 0); Grid.SetRow(formSeg, 0); pRow.Children.Add(formSeg);
        if (!simple) { FrameworkElement densitySeg = (FrameworkElement)MakeDensitySeg(false, false); densitySeg.Margin = new Thickness(4, 0, 0, 0); Grid.SetColumn(densitySeg, 1); Grid.SetRow(densitySeg, 0); pRow.Children.Add(densitySeg); }
        FrameworkElement periodSeg = (FrameworkElement)MakePeriodSeg(false, false);
        // Simple mode puts the period picker beside the form picker. Other densities give it its
        // own 150-wide centred row beneath both.
        if (simple) { periodSeg.Margin = new Thickness(4, 0, 0, 0); Grid.SetColumn(periodSeg, 1); Grid.SetRow(periodSeg, 0); pRow.Children.Add(periodSeg); }
        else { Grid periodRow = new Grid(); periodRow.Margin = new Thickness(0, 8, 0, 0);
            periodRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); periodRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            periodSeg.HorizontalAlignment = HorizontalAlignment.Center; periodSeg.Width = 150; Grid.SetColumn(periodSeg, 0); Grid.SetColumnSpan(periodSeg, 2); periodRow.Children.Add(periodSeg);
            Grid.SetRow(periodRow, 1); Grid.SetColumnSpan(periodRow, 2); pRow.Children.Add(periodRow); }
        // Placement uses the final row count, so the picker row stays at the bottom whatever the
        // density.
        Grid.SetRow(pRow, g.RowDefinitions.Count - 1); g.Children.Add(pRow);
    }

    /// <summary>
    /// Fixed 52-wide label column and 74-wide value column, with the bar filling the
    /// rest. The bar's Maximum of 100 means callers set a percentage.
    /// </summary>
    UIElement DetailRow(string label, out TextBlock val, out ProgressBar bar) {
        // Every detail row has the same fixed 20-pixel height, so the rows stack evenly.
        Grid row = new Grid(); row.Height = 20;
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(74) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        TextBlock lb = TB(label, 11.5, brushSecondary); lb.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(lb, 0); row.Children.Add(lb);
        val = TB("0", 11.5, brushPrimary); val.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(val, 1); row.Children.Add(val);
        // A thin 5-pixel bar on a faint translucent track, coloured with the accent brush as it
        // was when the row was built.
        bar = new ProgressBar { Height = 5, Maximum = 100, Value = 0, BorderThickness = new Thickness(0), Background = new SolidColorBrush(Color.FromArgb(30, 255, 255, 255)), Foreground = accentBrush, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        Grid.SetColumn(bar, 2); row.Children.Add(bar);
        return row;
    }
}
