/*
 * Runs the shell of the desktop widget: the constructor loads and sanitizes config, loads the
 * spend history, then builds the chrome, tray and layout, and starts the refresh, game, watchdog
 * and update timers. A tray icon and a separate FluxAppWindow sit beside the widget; opening one
 * hides the other with opacity fades, and closingFlux stops that handoff during shutdown. The many
 * App* members are the read and command surface the app window uses to reach this window's config,
 * stats and reports. Credentials are stored DPAPI-encrypted with a prefix, and real spend is
 * derived from a falling account balance kept per day in spend.json.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Net;
using System.Security.Cryptography;
using System.Text;

internal partial class GlassWindow : Window
{
    public GlassWindow()
    {
        // Order matters here: cfg must be loaded and sanitized before anything below reads it, and
        // the credential migration save runs only when a plaintext credential was found and no
        // encrypted one failed to decrypt, so an undecryptable config is never rewritten.
        LoadConfig();
        SanitizeConfig();
        if (credentialMigrationPending && !credentialReadError) SaveConfig();
        LoadSpend();
        LoadProviderSpend();
        ParseArgs();
        ApplyEfficiencyMode();
        HookSizeDebug();
        try
        {
            // Forces TLS 1.2 and turns off the 100-continue handshake for ServicePointManager web
            // requests; any failure here is ignored so startup continues.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.Expect100Continue = false;
        }
        catch { }
        Log("start form=" + cfg.form + " density=" + cfg.density + " theme=" + cfg.theme
            + " spend=" + cfg.period + ":" + FmtRealSpend());

        Title = "Gather Flux";
        LoadAppIcon();
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        // The widget shows in the taskbar only when started with the inspect argument.
        ShowInTaskbar = argInspect;
        Topmost = cfg.topmost;
        // Transparency has to be fixed before the window is first shown; it is on only when the
        // acrylic backdrop is not, and layeredWindow keeps that choice for later code.
        AllowsTransparency = !AcrylicActive();
        layeredWindow = AllowsTransparency;
        WindowStartupLocation = WindowStartupLocation.Manual;
        SnapsToDevicePixels = true;
        UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

        BuildChrome();
        InitFluxShell();
        ApplyTheme();
        Rebuild();
        ApplyLayout();

        // SourceInitialized fires once the native handle exists, which the render mode, the DWM
        // setup and the power hook all need.
        SourceInitialized += delegate {
            HwndSource source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            if (source != null && source.CompositionTarget != null)
                source.CompositionTarget.RenderMode = RenderMode.SoftwareOnly;
            InitDwm();
            InstallPowerHook();
        };
        Loaded += delegate {
            // On Loaded the window paints, plays its intro, fetches data once, then checks for
            // updates and refreshes the autostart entry.
            ForceFirstPaint();
            StartupIntro();
            RepaintSoon();
            ReapplyBackdrop();
            StartupRepaint();
            RefreshNow();
            ShowUpdatedNoticeIfAny();
            AutoCheckUpdates();
            EnsureAutostart();
            StartFrameProbe();
        };
        SizeChanged += delegate { OnSizeChanged(); };
        Closing += delegate { SaveConfig(); };

        // ResetTimer sets this timer up; the constructor itself never calls Start on it.
        refreshTimer = new DispatcherTimer();
        refreshTimer.Tick += delegate { RefreshNow(); };
        ResetTimer();

        // Polls every 3 seconds so CheckGameHide can react while the app runs.
        gameTimer = new DispatcherTimer();
        gameTimer.Interval = TimeSpan.FromSeconds(3);
        gameTimer.Tick += delegate { CheckGameHide(); };
        gameTimer.Start();

        watchTimer = new DispatcherTimer();
        watchTimer.Interval = TimeSpan.FromSeconds(2);
        watchTimer.Tick += delegate { WatchdogTick(); };
        watchTimer.Start();

        // Update checks run once on Loaded and then again on every tick of this timer.
        updateCheckTimer = new DispatcherTimer();
        updateCheckTimer.Interval = TimeSpan.FromSeconds(UPDATE_EVERY_SEC);
        updateCheckTimer.Tick += delegate { AutoCheckUpdates(); };
        updateCheckTimer.Start();
        Log("update check timer started: every " + (long)UPDATE_EVERY_SEC + "s, card re-shows until updated");

        if (argTouched) { Rebuild(); ApplyLayout(); }
        // One-shot timer: it stops itself on its first tick, so settings open once, 1.2 seconds
        // after construction.
        if (argAutoSettings)
        {
            var autoTimer = new DispatcherTimer();
            autoTimer.Interval = TimeSpan.FromMilliseconds(1200);
            autoTimer.Tick += delegate {
                autoTimer.Stop();
                SetSettings(true);
                Log("auto settings");
            };
            autoTimer.Start();
        }
    }

    // ---------- shell integration ----------
    void InitFluxShell()
    {
        // Tray menu handlers run on the WinForms side; each posts its action to the WPF dispatcher
        // with BeginInvoke so the window is touched from its own queue after the menu has
        // finished.
        trayIcon = new System.Windows.Forms.NotifyIcon();
        trayIcon.Icon = ShellIcon();
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("打开 Gather Flux / Open app", null, delegate {
            Dispatcher.BeginInvoke(new Action(OpenAppWindow));
        });
        menu.Items.Add("显示 / 隐藏小组件 / Toggle widget", null, delegate {
            Dispatcher.BeginInvoke(new Action(ToggleWidget));
        });
        menu.Items.Add("设置 / Settings", null, delegate {
            Dispatcher.BeginInvoke(new Action(OpenSettingsFromTray));
        });
        menu.Items.Add("退出 / Quit", null, delegate {
            Dispatcher.BeginInvoke(new Action(delegate { Close(); }));
        });
        trayIcon.ContextMenuStrip = menu;
        trayIcon.MouseClick += delegate(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // A left click opens the app; the context menu appears on right click.
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
                Dispatcher.BeginInvoke(new Action(OpenAppWindow));
        };
        trayIcon.Visible = true;
        UpdateTrayText();

        Closing += delegate {
            // closingFlux is set first so OpenAppWindow, AppWindowClosed and
            // AppWindowMinimizedToWidget all see shutdown in progress; AllowClose lets the app
            // window actually close, and the field is cleared here.
            closingFlux = true; StopRectAnim(); tip.IsOpen = false;
            if (appWindow != null)
            {
                appWindow.AllowClose();
                appWindow.Close();
                appWindow = null;
            }
            if (trayIcon != null)
            {
                // The icon is hidden before disposal so it leaves the notification area, and its
                // Icon is taken first so it can be disposed separately after the NotifyIcon.
                trayIcon.Visible = false;
                System.Drawing.Icon icon = trayIcon.Icon;
                trayIcon.Dispose();
                if (icon != null) icon.Dispose();
            }
            menu.Dispose();
        };
        Loaded += delegate {
            // At load, either the widget stays visible or the app window opens and the widget is
            // hidden at once, depending on the saved showWidget flag.
            if (cfg.showWidget) { Show(); ApplyLayout(); }
            else { OpenAppWindow(); Hide(); }
        };
    }

    // The program's folder, without a trailing separator: a quoted "C:\X\" argument would end
    // in an escaped quote.
    string AppDir() { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/'); }
    string LauncherPath() { return Path.Combine(AppDir(), "TokenGlass.ps1"); }

    // stats.py as WSL sees it: C:\Apps\X\stats.py becomes /mnt/c/Apps/X/stats.py.
    string StatsScriptPath()
    {
        string path = Path.Combine(AppDir(), "stats.py");
        // A drive-letter path is rewritten to the WSL mount: "C:\Apps\X\stats.py" has ':' at index
        // 1, becomes "/mnt/c\Apps\X\stats.py", and the replace gives "/mnt/c/Apps/X/stats.py". A
        // path without a drive letter only gets its slashes flipped.
        if (path.Length > 1 && path[1] == ':') path = "/mnt/" + char.ToLowerInvariant(path[0]) + path.Substring(2);
        return path.Replace('\\', '/');
    }

    // Installed WSL distributions from `wsl.exe -l -q` (UTF-16LE), read once; empty when wsl.exe
    // is missing or fails, so ReadStats falls back to the default distribution.
    List<string> WslDistros()
    {
        // The list is cached on first call, even when empty or after a failure, so wsl.exe is run
        // at most once per process.
        if (wslDistros != null) return wslDistros;
        wslDistros = new List<string>();
        try
        {
            ProcessStartInfo psi = new ProcessStartInfo("wsl.exe", "-l -q");
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.StandardOutputEncoding = Encoding.Unicode;
            using (Process p = Process.Start(psi))
            {
                string outp = p.StandardOutput.ReadToEnd();
                // Output is read to the end before waiting; a run that exceeds 5 seconds or exits
                // non-zero leaves the cached list empty. NUL characters are stripped and blank
                // lines dropped.
                if (!p.WaitForExit(5000) || p.ExitCode != 0) return wslDistros;
                foreach (string line in outp.Replace("\0", "").Split('\r', '\n'))
                    if (line.Trim().Length > 0) wslDistros.Add(line.Trim());
            }
        }
        catch (Exception ex) { Log("wsl list err " + ex.Message); }
        return wslDistros;
    }

    // "Start with Windows": a Run value that starts the running exe, removed when turned off.
    void SetAutostart(bool on)
    {
        try
        {
            using (Microsoft.Win32.RegistryKey run = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run"))
            {
                // The exe path is quoted so a folder with spaces still starts; DeleteValue with
                // false does not throw when the value is absent.
                if (on) run.SetValue("TokenGlass", "\"" + Process.GetCurrentProcess().MainModule.FileName + "\"");
                else run.DeleteValue("TokenGlass", false);
            }
        }
        catch (Exception ex) { Log("autostart " + ex.Message); }
    }

    // Registers again on every start, so a moved program still starts.
    void EnsureAutostart() { if (cfg.autostart) SetAutostart(true); }

    // TokenGlass.ico beside the exe when it exists, else the exe's own icon: the tray's and the
    // windows' icon.
    System.Drawing.Icon ShellIcon()
    {
        string iconPath = Path.Combine(AppDir(), "TokenGlass.ico");
        // The caller owns the returned icon and must dispose it.
        return File.Exists(iconPath) ? new System.Drawing.Icon(iconPath)
            : System.Drawing.Icon.ExtractAssociatedIcon(Process.GetCurrentProcess().MainModule.FileName);
    }

    void LoadAppIcon()
    {
        try
        {
            // The drawing icon is only needed for the conversion and is disposed right after;
            // failures are logged and the window keeps no icon.
            using (System.Drawing.Icon icon = ShellIcon())
                Icon = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
        }
        catch (Exception ex) { Log("icon " + ex.Message); }
    }

    void RefreshThemedAppIcon() { if (appWindow != null) appWindow.Icon = Icon; }

    void OpenAppWindow()
    {
        if (closingFlux) return;
        // The morph starts from the widget's bounds only when the widget is on screen; otherwise
        // the app window gets null and has no origin to grow from.
        Rect? morphOrigin = this.IsVisible ? (Rect?)AppWidgetMorphBounds() : null;
        // Three cases: create and show a new app window, restore a minimized or hidden one from
        // the widget, or just activate a visible one.
        if (appWindow == null)
        {
            appWindow = new FluxAppWindow(this);
            appWindow.SetWidgetMorphOrigin(morphOrigin);
            appWindow.Show();
        }
        else if (appWindow.WindowState == WindowState.Minimized || !appWindow.IsVisible)
        {
            appWindow.RestoreFromWidget(morphOrigin);
        }
        else
            appWindow.Activate();
        // The widget fades out over 520 ms scaled by AppAnimationDuration, which is 0 when the
        // system turns off client-area animations.
        if (this.IsVisible) HideWidgetAnimated(AppAnimationDuration(520.0));
        appWindow.Activate();
    }

    internal Rect AppWidgetMorphBounds()
    {
        // Before the first layout ActualWidth and ActualHeight are 0 and Left and Top may be NaN,
        // so the current size and 0,0 are used instead, and the size is kept at least 1 by 1.
        double w = ActualWidth > 0 ? ActualWidth : CurrentWidth();
        double h = ActualHeight > 0 ? ActualHeight : CurrentHeight();
        double left = double.IsNaN(Left) || double.IsInfinity(Left) ? 0 : Left;
        double top = double.IsNaN(Top) || double.IsInfinity(Top) ? 0 : Top;
        return new Rect(left, top, Math.Max(1, w), Math.Max(1, h));
    }

    void HideWidgetAnimated(double durationMs)
    {
        if (!IsVisible) return;
        // Clearing any running opacity animation first makes the fade start from the value shown
        // now; on completion the widget is hidden and opacity reset to 1 so the next Show is not
        // invisible.
        BeginAnimation(OpacityProperty, null);
        var fade = new DoubleAnimation(Opacity, 0, TimeSpan.FromMilliseconds(durationMs));
        fade.EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut };
        fade.Completed += delegate {
            Hide();
            BeginAnimation(OpacityProperty, null);
            Opacity = 1;
        };
        BeginAnimation(OpacityProperty, fade);
    }

    internal void ActivateMainApp() { OpenAppWindow(); }

    void ToggleWidget()
    {
        // The new state is the opposite of visibility right now, and it is saved so the choice
        // survives a restart.
        cfg.showWidget = !IsVisible;
        SaveConfigDebounced();
        if (cfg.showWidget) { Show(); ApplyLayout(); Activate(); }
        else Hide();
    }

    // ---------- complete settings inside the app shell ----------
    internal void OpenFullSettings(FluxAppWindow from) { if (from != null) from.SelectPage("settings"); }
    void OpenSettingsFromTray() { OpenAppWindow(); if (appWindow != null) appWindow.SelectPage("settings"); }
    /// <summary>
    /// During shutdown the field is left as is, because the Closing handler clears it itself.
    /// </summary>
    internal void AppWindowClosed() { if (!closingFlux) appWindow = null; }
    internal Rect AppWindowMinimizedToWidget(double morphDurationMs)
    {
        // While closing, the widget is not shown; the app window just gets the current bounds as
        // its target.
        if (closingFlux) return AppWidgetMorphBounds();
        appSettingsMode = false; settingsOpen = false;
        cfg.showWidget = true; SaveConfig();
        BeginAnimation(OpacityProperty, null);
        // Opacity is set to 0 before Show so the widget does not flash at full opacity. The content
        // is rebuilt from the current settings, and bounds are read after ApplyLayout so they match
        // its final placement.
        Opacity = 0;
        // The returned rectangle is the widget's final placement, which the app window uses as its
        // morph target while this fade runs.
        Show(); Rebuild(); ApplyLayout(); Rect origin = AppWidgetMorphBounds();
        var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(morphDurationMs));
        fade.EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut };
        fade.Completed += delegate { BeginAnimation(OpacityProperty, null); Opacity = 1; };
        BeginAnimation(OpacityProperty, fade);
        return origin;
    }

    internal StatsData AppStats { get { return stats; } }
    internal System.Windows.Media.ImageSource AppIcon { get { return Icon; } }
    internal bool AppUsesLightTheme()
    {
        return EffectiveTheme() == "light";
    }
    internal string AppVisualStyle() { return cfg.appStyle; }
    internal string AppBackgroundImagePath() { return cfg.appBackgroundPath; }
    internal double AppBackgroundImageOpacity() { return cfg.appBackgroundOpacity / 100.0; }
    internal Color AppAccentColor()
    {
        return ParseColor(cfg.accent);
    }
    internal double AppAnimationDuration(double milliseconds) {
        return SystemParameters.ClientAreaAnimation ? AnimMs(milliseconds) : 0; }
    internal void AppApplyPersonalization(bool recompose)
    {
        if (appWindow != null) appWindow.ApplyPersonalization(recompose);
    }
    internal UsageData AppUsage() { return ActiveUsage(); }
    internal bool AppHasUsage() { return AppUsageAvailable(); }
    internal List<HourBucket> AppBuckets() { return ActiveBuckets(); }
    internal string AppNumber(long value) { return FmtNum(value); }
    internal string AppCount(long value) { return AppUsageAvailable() ? FmtNum(value) : "—"; }
    /// <summary>
    /// Provider sources always show their reported spend; otherwise spend is shown only once a
    /// balance has been seen, since spendLast stays at -1 until then.
    /// </summary>
    internal string AppSpend() { return IsProviderUsageSource() ? DisplaySpend() : (!(spendLast < 0) ? DisplaySpend() : "—"); }
    internal string AppSpendForModel(double value)
    {
        return MoneyText("USD", value);
    }
    internal string AppCacheHitRate()
    {
        if (!AppUsageAvailable()) return "—";
        UsageData u = AppUsage();
        // Hit rate is cache reads over input plus cache reads: input 300 and cacheRead 700 give
        // 100*700/1000 = "70.0%"; a zero denominator gives a dash.
        long denominator = u.input + u.cacheRead;
        return denominator > 0
            ? (100.0 * u.cacheRead / denominator).ToString("0.0", CultureInfo.InvariantCulture) + "%" : "—";
    }
    internal void AppRefreshNow() { RefreshNow(); }

    internal System.Windows.UIElement AppSettingsView()
    {
        // The settings panel is built with stagger animations suppressed, and the finally clause
        // clears the flag even if building throws.
        appSettingsMode = true;
        settingsOpen = true;
        suppressStagger = true;
        try { BuildSettingsPanel(); } finally { suppressStagger = false; }
        // The panel is detached from the widget's layers because a WPF element can have only one
        // parent, and the app window hosts it next.
        if (settingsPanel != null && layers.Children.Contains(settingsPanel))
            layers.Children.Remove(settingsPanel);
        StyleAppSettingsPanel();
        return settingsPanel;
    }

    void StyleAppSettingsPanel()
    {
        if (settingsPanel == null) return;
        settingsPanel.Visibility = Visibility.Visible;
        settingsPanel.Margin = new Thickness(0);
        settingsPanel.Padding = new Thickness(0);
        settingsPanel.Background = Brushes.Transparent;
        settingsPanel.BorderBrush = Brushes.Transparent;
        settingsPanel.BorderThickness = new Thickness(0);
        // NaN width and height make the panel size to its host instead of the widget's fixed size.
        settingsPanel.Width = double.NaN;
        settingsPanel.Height = double.NaN;
        settingsPanel.HorizontalAlignment = HorizontalAlignment.Stretch;
        settingsPanel.VerticalAlignment = VerticalAlignment.Stretch;
    }

    internal void RefreshAppSettings(System.Windows.UIElement content)
    {
        if (appWindow != null) appWindow.SetAppSettingsContent(content);
    }

    internal void AppSettingsClosed()
    {
        appSettingsMode = false; settingsOpen = false;
    }

    internal string AppStatus() {
        // The "openclaw" source reports on the local stats; provider sources report on the active
        // billing report, with its error text when usage or cost failed; any other source has no
        // usage API.
        if (cfg.usageSource == "openclaw") return offline || stats == null || !stats.ok
            ? T("OpenClaw 本地数据未连接", "OpenClaw local data unavailable")
            : T("OpenClaw 本地统计已更新", "OpenClaw local usage updated");
        if (IsProviderUsageSource()) {
            ProviderReport report = ActiveReport();
            if (report == null) return ReportStatus();
            if (!report.usageOk) return report.error;
            if (!report.costOk) return T("组织 Token 用量已更新；费用接口暂不可用：", "Organization token usage updated; cost endpoint unavailable: ") + report.error;
            return T("组织报表已更新 · 费用可能延迟", "Organization report updated · billing may be delayed");
        }
        return T("当前服务商未提供组织 Token 用量 API", "This provider has no organization Token usage API");
    }
    internal string AppCostLabel() {
        return IsProviderUsageSource() ? T("组织费用", "Organization cost") : T("余额扣减", "Balance spent");
    }
    internal string AppPeriodKey() { return cfg.period; }
    internal bool AppHasModelBreakdown() {
        if (IsProviderUsageSource()) return ActiveReport() != null && ActiveReport().models.Count > 0;
        return cfg.usageSource == "openclaw" && AppUsageAvailable() && stats.models != null && stats.models.Count > 0;
    }
    internal List<ModelStat> AppModels() {
        if (IsProviderUsageSource()) return ActiveReport() == null ? new List<ModelStat>() : ActiveReport().models;
        return cfg.usageSource == "openclaw" && stats != null && stats.models != null ? stats.models : new List<ModelStat>();
    }
    internal bool AppIsBilling() { return IsProviderUsageSource(); }
    internal bool AppCostAvailable() { return IsProviderUsageSource() && ActiveReport() != null && ActiveReport().costOk; }
    internal bool AppHasTokenBreakdown() {
        ProviderCfg provider = CurrentProvider();
        // Token breakdown is missing only for an "openrouter" provider when the source is not
        // "openclaw"; with no provider it counts as available.
        return cfg.usageSource == "openclaw" || provider == null || provider.kind != "openrouter";
    }
    internal double AppMonthlyBudgetUsd() {
        ProviderCfg provider = CurrentProvider();
        // A missing provider or a negative budget both yield 0.
        return provider == null ? 0.0 : Math.Max(0.0, provider.monthlyBudgetUsd);
    }
    internal string AppModelBreakdownNote() {
        if (IsProviderUsageSource() && CurrentProvider().kind == "openrouter")
            return T("OpenRouter Analytics 提供总 Token、请求数和费用；该报表不返回输入/输出拆分。",
                     "OpenRouter Analytics returns total tokens, requests, and spend; this report does not include input/output splits.");
        return IsProviderUsageSource()
            ? T("按模型拆分组织 Token 用量；账单金额仍显示组织总额。", "Token usage is grouped by model; billed cost remains the organization total.")
            : T("模型费用为本地价格估算；余额扣减只反映程序观察到的变化。", "Model cost is a local estimate; balance spent reflects observed balance changes.");
    }
    internal string AppPeriodCaption() { return PeriodCaption(); }
    internal string AppDataScope() {
        if (cfg.usageSource == "openclaw") return T("OpenClaw 本地 · 全部服务商", "OpenClaw local · all providers");
        if (!IsProviderUsageSource()) return T("当前服务商暂无 Token API", "No Token API for selected provider");
        return T("官方 API · 日汇总", "Official API · daily totals");
    }
    internal string AppBucketLabel(long timestamp) {
        // Bucket timestamps are Unix seconds turned into local time; local data for "today" is
        // labeled by hour ("HH"), everything else by month and day ("MM-dd").
        DateTime time = new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddSeconds(timestamp).ToLocalTime();
        return cfg.period == "today" && !IsProviderUsageSource() ? time.ToString("HH") : time.ToString("MM-dd");
    }
    internal List<string> AppProviderNames() {
        var names = new List<string>();
        if (cfg.providers != null) foreach (ProviderCfg provider in cfg.providers) if (provider != null) names.Add(provider.name);
        return names;
    }
    internal string AppCurrentProviderName() {
        ProviderCfg provider = CurrentProvider();
        return provider == null ? "" : provider.name;
    }
    internal void AppSelectProviderByName(string name) {
        if (cfg.providers == null) return;
        // Names are compared exactly and the first match wins, so with duplicate names only the
        // first provider can be picked here.
        foreach (ProviderCfg provider in cfg.providers)
            if (provider != null && provider.name == name) { SelectProvider(provider.id); UpdateAppWindow(); break; }
    }
    internal void AppSetPeriod(string period) {
        // Any value other than "week" or "month" becomes "today"; an unchanged period returns
        // early, so reports are restarted only on a real change.
        if (period != "week" && period != "month") period = "today";
        if (cfg.period == period) return;
        cfg.period = period; BeginAllBillingReports(); SaveConfigDebounced();
        UpdateUI(); UpdateChart(); UpdateAppWindow();
    }
    void UpdateAppWindow() { if (appWindow != null && appWindow.IsVisible) appWindow.RefreshSnapshot(); }


    // Tray tooltip is limited to 63 chars, so show only the important numbers.
    void UpdateTrayText()
    {
        if (trayIcon == null) return;
        // Builds the tooltip from spend and token count and also refreshes the app window, so each
        // tray update keeps both views in step.
        string text = "Gather Flux · " + DisplaySpend() + " · " + DetailCount(ActiveUsage().tokens) + " tokens";
        trayIcon.Text = text.Length > 63 ? text.Substring(0, 63) : text;
        UpdateAppWindow();
    }

    string DetailCount(long value)
    {
        // For provider sources the count shows as a dash until a report has loaded usage
        // successfully.
        return IsProviderUsageSource() && (ActiveReport() == null || !ActiveReport().usageOk)
            ? "—" : FmtNum(value);
    }

    // Append-mode error log (for diagnosis; captures background-thread errors too)
    public static void Log(string msg)
    {
        // Static so any thread can log; the folder is resolved the same way as ConfigDir, and
        // every failure is swallowed so logging never throws into the caller.
        try
        {
            string dir = Environment.GetEnvironmentVariable("GATHER_FLUX_CONFIG_DIR");
            if (string.IsNullOrEmpty(dir))
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".glass-widget");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "app.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + msg + Environment.NewLine);
        }
        catch { }
    }

    // Config: dir + path
    string ConfigDir()
    {
        string overrideDir = Environment.GetEnvironmentVariable("GATHER_FLUX_CONFIG_DIR");
        // GetFullPath turns a relative override into an absolute path against the current
        // directory.
        if (!string.IsNullOrEmpty(overrideDir)) return Path.GetFullPath(overrideDir);
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".glass-widget");
    }
    string ConfigPath() { return Path.Combine(ConfigDir(), "config.json"); }

    string ReadCredential(string value)
    {
        // Empty gives "". A value without the prefix is plaintext: it is returned as is and
        // flagged so the constructor re-saves it encrypted. A prefixed value is Base64-decoded and
        // unprotected for the current user; any failure returns "" and sets credentialReadError,
        // which blocks that re-save.
        if (string.IsNullOrEmpty(value)) return "";
        if (!value.StartsWith(CredentialPrefix, StringComparison.Ordinal))
        {
            credentialMigrationPending = true;
            return value;
        }
        try
        {
            byte[] protectedBytes = Convert.FromBase64String(value.Substring(CredentialPrefix.Length));
            byte[] clear = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(clear);
        }
        catch { credentialReadError = true; return ""; }
    }

    string WriteCredential(string value)
    {
        // Inverse of ReadCredential: UTF-8 bytes are protected for the current Windows user and
        // stored as prefix plus Base64; errors from Protect are not caught here.
        if (string.IsNullOrEmpty(value)) return "";
        byte[] clear = Encoding.UTF8.GetBytes(value);
        byte[] protectedBytes = ProtectedData.Protect(clear, null, DataProtectionScope.CurrentUser);
        return CredentialPrefix + Convert.ToBase64String(protectedBytes);
    }

    // ---------- real spend (declining balance) ----------
    string SpendPath() { return Path.Combine(ConfigDir(), "spend.json"); }

    void LoadSpend()
    {
        try
        {
            if (!File.Exists(SpendPath())) return;
            // Any parse or cast failure lands in the empty catch and leaves the spend state as it
            // was.
            var d = (Dictionary<string, object>)js.DeserializeObject(File.ReadAllText(SpendPath()));
            if (d == null) return;
            // -1 marks that no balance has been seen yet; a missing or empty currency defaults to
            // "CNY".
            spendLast = d.ContainsKey("last") ? ToDbl(d["last"]) : -1;
            lastBalCur = d.ContainsKey("cur") && !string.IsNullOrEmpty(ToStr(d["cur"])) ? ToStr(d["cur"]) : "CNY";
            spendDays.Clear();
            // Days are keyed by "yyyy-MM-dd"; a file with only the single date and spend fields is
            // turned into one day entry.
            if (d.ContainsKey("days") && d["days"] is Dictionary<string, object>)
            {
                var dv = (Dictionary<string, object>)d["days"];
                foreach (var kv in dv) spendDays[kv.Key] = ToDbl(kv.Value);
            }
            else if (d.ContainsKey("date"))
            {
                // old format migration
                string day = ToStr(d["date"]);
                if (!string.IsNullOrEmpty(day))
                    spendDays[day] = d.ContainsKey("spend") ? ToDbl(d["spend"]) : 0;
            }
        }
        catch { }
    }

    void SaveSpend()
    {
        try
        {
            var d = new Dictionary<string, object>();
            // The whole state is rewritten on each save; write errors are ignored, so the
            // in-memory totals stay correct for this run either way.
            d["last"] = spendLast;
            d["cur"] = lastBalCur;
            d["days"] = spendDays;
            File.WriteAllText(SpendPath(), js.Serialize(d));
        }
        catch { }
    }

    // declining-only balance tracking: bill only decreases, refill doesn't subtract
    void TrackRealSpend(double v, string cur)
    {
        if (!String.IsNullOrEmpty(cur)) lastBalCur = cur;
        // The first balance seen is only recorded, since there is nothing yet to compare it with.
        if (spendLast < 0) { spendLast = v; SaveSpend(); return; }
        double dec = spendLast - v;
        // Only drops count as spend: 50.00 to 47.25 adds 2.75 to today's entry, while a refill
        // from 47.25 to 100 adds nothing and just resets the baseline to 100. The 0.0001 threshold
        // skips floating-point noise.
        if (dec > 0.0001)
        {
            string key = DateTime.Now.ToString("yyyy-MM-dd");
            double t = 0; spendDays.TryGetValue(key, out t);
            spendDays[key] = t + dec;
        }
        spendLast = v;
        SaveSpend();
    }

    double PeriodSpend()
    {
        DateTime now = DateTime.Now;
        // "today" reads one day, "week" sums today and the six days before it, and any other
        // period sums the month from the 1st through today, so on the 3rd that is days 1, 2 and 3.
        if (cfg.period == "today")
        {
            double t = 0; spendDays.TryGetValue(now.ToString("yyyy-MM-dd"), out t);
            return t;
        }
        if (cfg.period == "week")
        {
            double sum = 0;
            for (int i = 0; i < 7; i++)
            {
                double v = 0;
                spendDays.TryGetValue(now.AddDays(-i).ToString("yyyy-MM-dd"), out v);
                sum += v;
            }
            return sum;
        }
        // month: 1st~today
        double m = 0;
        for (int i = 1; i <= now.Day; i++)
        {
            double v = 0;
            spendDays.TryGetValue(new DateTime(now.Year, now.Month, i).ToString("yyyy-MM-dd"), out v);
            m += v;
        }
        return m;
    }

    string FmtRealSpend()
    {
        return MoneyText(lastBalCur, PeriodSpend());
    }

    static double ToDbl(object o)
    {
        if (o == null) return 0;
        // These converters never throw: null or unconvertible input gives 0, "" or false, and the
        // invariant culture keeps "1.5" readable on any locale.
        try { return Convert.ToDouble(o, CultureInfo.InvariantCulture); } catch { return 0; }
    }
    static long ToLong(object o)
    {
        if (o == null) return 0;
        try { return Convert.ToInt64(o, CultureInfo.InvariantCulture); } catch { return 0; }
    }
    static string ToStr(object o) { return o == null ? "" : o.ToString(); }
    static bool ToBool(object o)
    {
        if (o == null) return false;
        // A real bool is returned directly; strings such as "true" go through Convert, and
        // anything else counts as false.
        if (o is bool) return (bool)o;
        try { return Convert.ToBoolean(o); } catch { return false; }
    }
}
